using System.IO.Compression;
using RennoRex.Machine.Roms;

namespace TestKit;

/// <summary>
/// Makes a ROM set for a test: a zip named after the game holding files of the names and sizes a
/// game definition expects, each filled with a byte, carrying the given code bytes at the given
/// offsets, and with four bytes set so that its CRC-32 equals the one the definition expects.
/// </summary>
/// <example>
/// <code>
/// var files = def.Regions.SelectMany(r => r.Files).Select(f => (f.Name, f.ExpectedFileSize, f.Crc));
/// string zip = RomMaker.Build(dir, def.Name, files, name => name == "main.bin" ? [(0, program)] : []);
/// </code>
/// </example>
public static class RomMaker
{
    private static readonly uint[] Table = BuildTable();
    /// <summary>Index of the table entry by its top byte; the top bytes are all different.</summary>
    private static readonly byte[] ByTop = BuildByTop();

    /// <summary>
    /// Writes <c>game.zip</c> into <paramref name="directory" /> holding one file per distinct name
    /// of <paramref name="files" />. <paramref name="code" /> gives each file's code bytes by name
    /// (none when null or empty).
    /// </summary>
    /// <returns>The path of the zip.</returns>
    public static string Build(string directory, string game, IEnumerable<(string Name, int Size, uint Crc)> files,
        Func<string, (int Offset, byte[] Bytes)[]>? code = null, byte fill = 0)
    {
        var images = new List<(string, byte[])>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (name, size, crc) in files)
            if (seen.Add(name))
                images.Add((name, Image(size, crc, code?.Invoke(name) ?? [], fill)));
        return Zip(directory, game, images);
    }

    /// <summary>
    /// Writes the game's zip into <paramref name="directory" />: every file of the definition, each
    /// piece of code placed at its offset in its region, the CRC-32s forged to match.
    /// </summary>
    /// <returns>The path of the zip.</returns>
    public static string ForGame(GameDefinition def, string directory, params (string Region, int Offset, byte[] Bytes)[] code)
        => Build(directory, def.Name, def.Regions.SelectMany(r => r.Files).Select(f => (f.Name, f.ExpectedFileSize, f.Crc)), name =>
            [.. from r in def.Regions
                from f in r.Files
                where f.Name == name
                from c in code
                where c.Region == r.Name && c.Offset >= f.Offset && c.Offset < f.Offset + f.Size
                select (c.Offset - f.Offset, c.Bytes)]);

    /// <summary>Writes <c>game.zip</c> into <paramref name="directory" /> holding the given files as they are.</summary>
    /// <returns>The path of the zip.</returns>
    public static string Zip(string directory, string game, IEnumerable<(string Name, byte[] Data)> files)
    {
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, game + ".zip");
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in files)
        {
            using var s = zip.CreateEntry(name, CompressionLevel.Fastest).Open();
            s.Write(data);
        }
        return path;
    }

    /// <summary>
    /// A file of <paramref name="size" /> bytes of <paramref name="fill" /> with <paramref name="code" />
    /// written in, whose CRC-32 is <paramref name="crc" />. The four bytes that set the CRC are the
    /// last four that no code covers.
    /// </summary>
    public static byte[] Image(int size, uint crc, (int Offset, byte[] Bytes)[] code, byte fill = 0)
    {
        var data = new byte[size];
        Array.Fill(data, fill);
        var used = new bool[size];
        foreach (var (offset, bytes) in code)
        {
            bytes.CopyTo(data, offset);
            Array.Fill(used, true, offset, bytes.Length);
        }
        int at = size - 4;
        while (at >= 0 && (used[at] || used[at + 1] || used[at + 2] || used[at + 3])) at--;
        if (at < 0) throw new ArgumentException("no four free bytes left to set the CRC", nameof(code));
        SetCrc(data, at, crc);
        return data;
    }

    /// <summary>Sets <c>data[at..at+4]</c> so that the CRC-32 of <paramref name="data" /> is <paramref name="crc" />.</summary>
    public static void SetCrc(byte[] data, int at, uint crc)
    {
        // The register before the four bytes, run forward.
        uint before = 0xFFFFFFFF;
        for (int i = 0; i < at; i++) before = Table[(before ^ data[i]) & 0xFF] ^ (before >> 8);
        // The register wanted after them, run backward from the end.
        uint after = ~crc;
        for (int i = data.Length - 1; i >= at + 4; i--) after = Back(after, data[i]);
        // Four bytes fold into the register whole: after = Z(before ^ w), where Z runs four zero bytes.
        uint w = after;
        for (int i = 0; i < 4; i++) w = Back(w, 0);
        w ^= before;
        for (int i = 0; i < 4; i++) data[at + i] = (byte)(w >> (8 * i));
    }

    public static uint Crc(ReadOnlySpan<byte> data)
    {
        uint r = 0xFFFFFFFF;
        foreach (byte b in data) r = Table[(r ^ b) & 0xFF] ^ (r >> 8);
        return ~r;
    }

    /// <summary>Undoes one step <c>r' = T[(r ^ b) &amp; 0xFF] ^ (r &gt;&gt; 8)</c>.</summary>
    private static uint Back(uint next, byte b)
    {
        byte i = ByTop[next >> 24];
        return ((next ^ Table[i]) << 8) | (uint)(i ^ b);
    }

    private static uint[] BuildTable()
    {
        var t = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            t[i] = c;
        }
        return t;
    }

    private static byte[] BuildByTop()
    {
        var b = new byte[256];
        for (int i = 0; i < 256; i++) b[Table[i] >> 24] = (byte)i;
        return b;
    }
}
