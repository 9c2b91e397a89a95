using System.IO.Compression;

namespace RennoRex.Machine.Roms;

/// <summary>
/// A set archive. Members decompress lazily and their CRCs are cached.
///
/// Matching goes by member name (alternates included) first, then by exact
/// size + CRC; failing both, a same-named member is returned as a
/// non-exact match.
/// </summary>
internal sealed class RomArchive : IDisposable
{
    private readonly ZipArchive _zip;
    /// <summary>
    /// Set only when Open(path) created the stream. A caller's stream stays the caller's to
    /// dispose.
    /// </summary>
    private readonly Stream? _ownedStream;
    private readonly List<ZipArchiveEntry> _entries = new();
    private readonly List<byte[]?> _data = new();
    private readonly List<uint?> _crc = new();
    private readonly Dictionary<string, int> _byName = new(StringComparer.OrdinalIgnoreCase);

    private RomArchive(Stream stream, bool owned, string label)
    {
        Label = label;
        _ownedStream = owned ? stream : null;
        _zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: !owned);
        foreach (var e in _zip.Entries)
        {
            // Directory entries have an empty leaf name.
            if (e.Name.Length == 0) continue; // directories
            var i = _entries.Count;
            _entries.Add(e);
            _data.Add(null);
            _crc.Add(null);
            // Names are keyed by leaf, case-insensitively. A later member with the same leaf is
            // found only by the size and CRC scan.
            _byName.TryAdd(e.Name, i); // first occurrence wins
        }
    }

    public string Label { get; }
    public int Count => _entries.Count;
    public string NameOf(int i) => _entries[i].Name;
    /// <summary>
    /// Members over int.MaxValue bytes report int.MaxValue, so they never match a size.
    /// </summary>
    public int LengthOf(int i) => (int)Math.Min(_entries[i].Length, int.MaxValue);

    public static RomArchive Open(string path)
    {
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // If the stream is not a readable zip, nothing else owns it, so it is closed here.
        try { return new RomArchive(stream, owned: true, Path.GetFileName(path)); }
        catch { stream.Dispose(); throw; }
    }

    public static RomArchive Open(Stream stream, string label = "zip") => new(stream, owned: false, label);

    public int IndexOfName(string name)
    {
        // Only the leaf of a path-like name must match.
        var slash = Math.Max(name.LastIndexOf('/'), name.LastIndexOf('\\'));
        if (slash >= 0) name = name[(slash + 1)..];
        return _byName.TryGetValue(name, out var i) ? i : -1;
    }

    /// <summary>Decompressed once, then reused.</summary>
    public byte[] Data(int i) => _data[i] ??= Decompress(_entries[i]);

    /// <summary>Computed once, then reused.</summary>
    public uint Crc(int i) => _crc[i] ??= Crc32.Compute(Data(i));

    private static byte[] Decompress(ZipArchiveEntry e)
    {
        using var s = e.Open();
        var ms = new MemoryStream((int)Math.Min(e.Length, int.MaxValue));
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Size must match first; then the CRC, unless the file is a known bad dump.
    /// </summary>
    public bool IsExact(int i, RomFile f) =>
        LengthOf(i) == f.ExpectedFileSize && ((f.Flags & RomFileFlags.BadDump) != 0 || Crc(i) == f.Crc);

    /// <summary>
    /// Returns -1 with exact false when no member matches. The scan step compares size before CRC,
    /// so only members of the expected size are decompressed.
    /// </summary>
    public int Find(RomFile f, out bool exact)
    {
        // 1. Member name, alternates included; an exact answer wins, and the
        // first named member is remembered as a fallback.
        int placeholder = -1;
        // Index -1 stands for the primary name, and later values for the alternates in order.
        for (int a = -1; a < (f.AltNames?.Count ?? 0); a++)
        {
            var i = IndexOfName(a < 0 ? f.Name : f.AltNames![a]);
            if (i < 0) continue;
            if (IsExact(i, f)) { exact = true; return i; }
            if (placeholder < 0) placeholder = i;
        }

        // 2. Any member whose size and CRC match, regardless of name, unless
        // the file is a known bad dump.
        if ((f.Flags & RomFileFlags.BadDump) == 0)
            for (int i = 0; i < _entries.Count; i++)
                if (i != placeholder && LengthOf(i) == f.ExpectedFileSize && Crc(i) == f.Crc)
                { exact = true; return i; }

        // 3. No exact copy: the named member, if any.
        exact = false;
        // This is -1 when no name matched.
        return placeholder;
    }

    public void Dispose() { _zip.Dispose(); _ownedStream?.Dispose(); }
}
