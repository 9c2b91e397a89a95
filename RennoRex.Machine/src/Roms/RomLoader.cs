using System.Security.Cryptography;
using System.Text;

namespace RennoRex.Machine.Roms;

/// <summary>One problem found while loading a set.</summary>
public sealed record RomProblem(
    RomProblemSeverity Severity,
    RomProblemKind Kind,
    string Region,
    string File,
    string Message,
    uint? ExpectedCrc = null,
    uint? ActualCrc = null,
    int? ExpectedSize = null,
    int? ActualSize = null)
{
    /// <summary>True for errors, false for warnings.</summary>
    public bool IsError => Severity == RomProblemSeverity.Error;

    /// <summary>One-line form, "error: ..." or "warning: ...".</summary>
    public override string ToString() =>
        $"{(IsError ? "error" : "warning")}: {Message}";
}

/// <summary>Result of loading. Read regions with GetRegion on Regions.</summary>
public sealed class RomLoadResult
{
    internal RomLoadResult(
        string game,
        Dictionary<string, byte[]> regions,
        List<RomProblem> problems)
    {
        Game = game;
        Regions = regions;
        Problems = problems;
        // Success is fixed at construction. Build creates the result only after every problem has
        // been added.
        Success = !problems.Any(p => p.IsError);
    }

    /// <summary>Game name, as in GameDefinition.</summary>
    public string Game { get; }

    /// <summary>True when there are no errors. Warnings do not reduce success.</summary>
    public bool Success { get; }

    /// <summary>Filled regions.</summary>
    public IReadOnlyDictionary<string, byte[]> Regions { get; }

    /// <summary>All problems, errors and warnings.</summary>
    public IReadOnlyList<RomProblem> Problems { get; }

    /// <summary>Just the errors.</summary>
    public IEnumerable<RomProblem> Errors =>
        Problems.Where(p => p.IsError);

    /// <summary>Just the warnings.</summary>
    public IEnumerable<RomProblem> Warnings =>
        Problems.Where(p => !p.IsError);

    /// <summary>
    /// Returns a region by name. KeyNotFoundException if the definition
    /// does not declare it.
    /// </summary>
    public byte[] GetRegion(string name)
    {
        if (!Regions.TryGetValue(name, out var r))
            throw new KeyNotFoundException(
                $"ROM region '{name}' is not defined.");
        return r;
    }

    /// <summary>Multi-line report for diagnostics.</summary>
    public string FormatReport()
    {
        if (Problems.Count == 0)
            return $"{Game}: OK";
        var sb = new StringBuilder();
        // Problems present without any error means they are all warnings.
        sb.Append(Game).AppendLine(Success ? ": loaded with warnings" : ": FAILED");
        foreach (var p in Problems)
            sb.Append("  ").AppendLine(p.ToString());
        return sb.ToString();
    }

    /// <summary>RomLoadException with the report if there are errors.</summary>
    public void ThrowIfFailed()
    {
        if (!Success)
            throw new RomLoadException(this);
    }
}

/// <summary>Thrown by ThrowIfFailed when loading failed.</summary>
public sealed class RomLoadException : Exception
{
    public RomLoadException(RomLoadResult result)
        : base(result.FormatReport())
    {
        Result = result;
    }

    public RomLoadResult Result { get; }
}

/// <summary>Load options.</summary>
public sealed class RomLoadOptions
{
    /// <summary>
    /// Accepts files whose CRC does not match (downgrades to a warning).
    /// Useful for rewritten dumps or for trying out romsets of variants.
    /// </summary>
    public bool AcceptBadChecksums { get; init; }

    /// <summary>
    /// Leaves the filled area if a file is missing instead of failing
    /// (warning for every missing file).
    /// </summary>
    public bool AllowMissingFiles { get; init; }

    /// <summary>
    /// Checks the SHA-1 in the definition as well as the CRC.
    /// Default: true.
    /// </summary>
    public bool VerifySha1 { get; init; } = true;

    /// <summary>
    /// Also searches the parent set of the merged machine (clones),
    /// as a file path.
    /// </summary>
    public string? ParentZipPath { get; init; }

    /// <summary>
    /// Stream version of ParentZipPath. If the archives are already
    /// open, pass the parent here instead of ParentZipPath.
    /// </summary>
    public Stream? ParentZip { get; init; }

    /// <summary>
    /// Accepts bad checksums and missing files: only definition and
    /// archive problems remain as errors. Convenient for development,
    /// not for decisions.
    /// </summary>
    public static RomLoadOptions Lenient { get; } = new()
    {
        AcceptBadChecksums = true,
        AllowMissingFiles = true,
    };
}

/// <summary>The loader itself.</summary>
public static class RomLoader
{
    /// <summary>Loads zipPath according to game and returns a RomLoadResult.</summary>
    public static RomLoadResult Load(
        GameDefinition game, string zipPath, RomLoadOptions? options = null)
    {
        RomArchive? main = null;
        string? openError = null;
        // Only I/O, zip-format and access errors become problems; any other exception reaches the
        // caller.
        try
        {
            main = RomArchive.Open(zipPath);
        }
        catch (Exception e) when (
            e is IOException or InvalidDataException or
                UnauthorizedAccessException)
        {
            openError = $"cannot open '{Path.GetFileName(zipPath)}': {e.Message}";
        }
        // main is null after a failed open, which using accepts. Build then still runs, and every
        // file without a parent match is reported missing beside the ZipUnreadable error.
        using (main)
            return LoadCore(game, main, openError, options ?? new());
    }

    /// <summary>Stream version.</summary>
    public static RomLoadResult Load(
        GameDefinition game, Stream zip, RomLoadOptions? options = null)
    {
        RomArchive? main = null;
        string? openError = null;
        try
        {
            // Only InvalidDataException is turned into a problem here; other exceptions propagate.
            main = RomArchive.Open(zip, "zip");
        }
        catch (InvalidDataException e)
        {
            openError = $"not a readable zip: {e.Message}";
        }
        using (main)
            return LoadCore(game, main, openError, options ?? new());
    }

    private static RomLoadResult LoadCore(
        GameDefinition game, RomArchive? main, string? openError,
        RomLoadOptions o)
    {
        RomArchive? parent = null;
        var problems = new List<RomProblem>();
        if (openError is not null)
            problems.Add(new RomProblem(
                RomProblemSeverity.Error,
                RomProblemKind.ZipUnreadable,
                "", "", openError));

        try
        {
            // ParentZip takes precedence when both it and ParentZipPath are set.
            if (o.ParentZip is not null)
                parent = RomArchive.Open(o.ParentZip, "parent");
            else if (o.ParentZipPath is not null)
                parent = RomArchive.Open(o.ParentZipPath);
        }
        catch (Exception e) when (
            e is IOException or InvalidDataException or
                UnauthorizedAccessException)
        {
            // An unreadable parent is only a warning. Entries are then searched in main alone.
            problems.Add(new RomProblem(
                RomProblemSeverity.Warning,
                RomProblemKind.ZipUnreadable,
                "", "", $"cannot open parent zip: {e.Message}"));
        }

        try
        {
            return Build(game, main, parent, o, problems);
        }
        finally
        {
            // Only the parent is disposed here; main is disposed by the using block in Load.
            parent?.Dispose();
        }
    }

    internal static RomLoadResult Build(
        GameDefinition game, RomArchive? main, RomArchive? parent,
        RomLoadOptions o, List<RomProblem> problems)
    {
        var regions = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var region in game.Regions)
        {
            // A region with a negative size is left out of Regions, so GetRegion throws for it
            // later.
            if (region.Size < 0)
            {
                problems.Add(Invalid(region.Name, "",
                    $"region '{region.Name}' has a negative size"));
                continue;
            }
            var buf = new byte[region.Size];
            // A new array is already zero, so filling is only needed for other values.
            if (region.Fill != 0)
                Array.Fill(buf, region.Fill);
            regions[region.Name] = buf;

            foreach (var f in region.Files)
                LoadFile(region, f, buf, main, parent, o, problems);
        }
        return new RomLoadResult(game.Name, regions, problems);
    }

    private static void LoadFile(
        RomRegion region, RomFile f, byte[] buf,
        RomArchive? main, RomArchive? parent, RomLoadOptions o,
        List<RomProblem> problems)
    {
        var where = $"region '{region.Name}' file '{f.Name}'";

        // NoDump returns before ValidateGeometry, so the geometry of such an entry is never
        // checked.
        if ((f.Flags & RomFileFlags.NoDump) != 0)
        {
            problems.Add(new RomProblem(
                RomProblemSeverity.Warning,
                RomProblemKind.NoDump,
                region.Name, f.Name,
                where + ": no dump exists, area left at fill value"));
            return;
        }
        if (!ValidateGeometry(region, f, where, problems))
            return;

        // Pick the set to look in. The entry's own set comes first,
        // then the other one (from a preloaded clone to the parent,
        // from a merged parent to the clone).
        var preferred = (f.Flags & RomFileFlags.Merged) != 0 ? parent : main;
        // With a null preferred set the other one is still tried. A Merged entry without a parent
        // falls back to main, and with no main the search moves on to the parent.
        var other = ReferenceEquals(preferred, main) ? parent : main;

        RomArchive? set = null;
        var entry = -1;
        var keptExact = false;
        foreach (var candidate in new[] { preferred, other })
        {
            if (candidate is null)
                continue;
            var e = candidate.Find(f, out var exact);
            if (e < 0)
                continue;
            // The first hit is kept unless a later candidate reports an exact match and the kept
            // one did not. keptExact holds the exact flag of the kept hit.
            if (set is null || (exact && !keptExact))
            {
                set = candidate;
                entry = e;
                keptExact = exact;
            }
            // An exact hit ends the search, so after one in the preferred set the other set is
            // never searched.
            if (exact)
                break;
        }

        if (set is null)
        {
            var optional = (f.Flags & RomFileFlags.Optional) != 0;
            // A missing Optional file, or any missing file under AllowMissingFiles, is only a
            // warning, and its area keeps the fill value.
            var level = optional || o.AllowMissingFiles
                ? RomProblemSeverity.Warning
                : RomProblemSeverity.Error;
            problems.Add(new RomProblem(
                level,
                RomProblemKind.Missing,
                region.Name, f.Name,
                $"{where}: " +
                (optional ? "optional file missing" : "missing") +
                $" (expected CRC {f.Crc:x8}, {f.ExpectedFileSize} bytes)",
                ExpectedCrc: f.Crc,
                ExpectedSize: f.ExpectedFileSize));
            return;
        }

        var data = set.Data(entry);
        var name = set.NameOf(entry);

        var bad = (f.Flags & RomFileFlags.BadDump) != 0;
        var checksumLevel = bad || o.AcceptBadChecksums
            ? RomProblemSeverity.Warning
            : RomProblemSeverity.Error;

        var checksumBad = false;

        // Size and checksums are checked independently, so one file can yield several problems,
        // all at checksumLevel.
        if (data.Length != f.ExpectedFileSize)
        {
            checksumBad = true;
            problems.Add(new RomProblem(
                checksumLevel,
                RomProblemKind.WrongSize,
                region.Name, f.Name,
                $"{where}: size mismatch in '{name}', expected {f.ExpectedFileSize} bytes, got {data.Length}",
                ExpectedSize: f.ExpectedFileSize,
                ActualSize: data.Length));
        }

        var crc = set.Crc(entry);
        if (crc != f.Crc)
        {
            checksumBad = true;
            problems.Add(new RomProblem(
                checksumLevel,
                RomProblemKind.BadCrc,
                region.Name, f.Name,
                $"{where}: CRC mismatch in '{name}', expected {f.Crc:x8}, got {crc:x8}" +
                    (bad ? " (known bad dump)" : ""),
                ExpectedCrc: f.Crc,
                ActualCrc: crc));
        }
        else if (o.VerifySha1 && f.Sha1 is not null)
        {
            // SHA-1 is checked only when the CRC agrees, as a second
            // line of defense.
            var actual = Convert.ToHexString(SHA1.HashData(data));
            // Convert.ToHexString gives upper-case hex, hence the case-insensitive compare with
            // the definition.
            if (!string.Equals(actual, f.Sha1, StringComparison.OrdinalIgnoreCase))
            {
                checksumBad = true;
                problems.Add(new RomProblem(
                    checksumLevel,
                    RomProblemKind.BadSha1,
                    region.Name, f.Name,
                    $"{where}: SHA-1 mismatch in '{name}', " +
                        $"expected {f.Sha1.ToLowerInvariant()}, got {actual.ToLowerInvariant()}",
                    ExpectedCrc: f.Crc,
                    ActualCrc: crc));
            }
        }

        // A failed size or checksum check leaves the area at the fill value. When the failure was
        // downgraded to a warning (BadDump or AcceptBadChecksums), the data is copied anyway.
        if (checksumBad && checksumLevel == RomProblemSeverity.Error)
            return;

        Copy(f, data, buf);
    }

    private static void Copy(RomFile f, byte[] data, byte[] buf)
    {
        // Only the bytes that actually exist are copied. A file whose
        // checksum failed while AcceptBadChecksums is on may be too short.
        var avail = data.Length - f.SourceOffset;
        // avail is negative when SourceOffset lies past the end of the data; copy is then not
        // positive and nothing is written. Example: 0x600 bytes of data, SourceOffset 0x400 and
        // Size 0x400 copy 0x200 bytes.
        var copy = Math.Min(f.Size, avail);
        if (copy <= 0)
            return;

        var src = data.AsSpan(f.SourceOffset, copy);
        CopyAt(src, buf, f.Offset, f.Stride);

        if (f.Reloads is not null)
        {
            foreach (var o in f.Reloads)
            {
                // Reloads reuse the same, possibly shortened, src. An offset whose full span would
                // not fit buf is skipped.
                if (o < 0 || o + (long)(f.Size - 1) * f.Stride >= buf.Length)
                    continue;
                CopyAt(src, buf, o, f.Stride);
            }
        }
    }

    private static void CopyAt(
        ReadOnlySpan<byte> src, byte[] dst, int offset, int stride)
    {
        if (stride == 1)
        {
            // ValidateGeometry has already checked that offset + size fits the region, so this
            // copy stays inside dst.
            src.CopyTo(dst.AsSpan(offset));
            return;
        }
        // A stride above 1 spreads the bytes out. Offset 1 with stride 2 writes to 1, 3, 5 and so
        // on, leaving the bytes between untouched.
        var p = offset;
        for (var i = 0; i < src.Length; i++, p += stride)
            dst[p] = src[i];
    }

    private static bool ValidateGeometry(
        RomRegion region, RomFile f, string where,
        List<RomProblem> problems)
    {
        // Order matters, because the fit test further down assumes size is positive and stride is
        // at least 1. Only the first failing rule is reported. The fit test runs in long so a
        // large stride cannot overflow int. Offset 0, size 0x1000 and stride 2 reach 0x1FFE, so
        // the region needs at least 0x1FFF bytes.
        var bad = f.Size <= 0
            ? $"{where}: invalid definition, size must be positive"
            : f.Stride < 1
                ? $"{where}: invalid definition, stride must be at least 1"
                : f.Offset < 0 || f.SourceOffset < 0
                    ? $"{where}: invalid definition, offsets must not be negative"
                    : f.ExpectedFileSize < f.SourceOffset + f.Size
                        ? $"{where}: invalid definition, file size is smaller than source offset + size"
                        : f.Offset + (f.Size - 1) * (long)f.Stride >= region.Size
                            ? $"{where}: invalid definition, does not fit region " +
                                $"(offset {f.Offset}, size {f.Size}, stride {f.Stride}, region size {region.Size})"
                            : null;

        // Reload offsets get the same fit test as the main offset, and only once the main geometry
        // has passed.
        if (bad is null && f.Reloads is not null)
        {
            foreach (var o in f.Reloads)
            {
                if (o < 0 || o + (long)(f.Size - 1) * f.Stride >= region.Size)
                {
                    bad = $"{where}: invalid definition, reload offset {o} does not fit region";
                    break;
                }
            }
        }

        if (bad is null)
            return true;

        problems.Add(new RomProblem(
            RomProblemSeverity.Error,
            RomProblemKind.InvalidDefinition,
            region.Name, f.Name, bad));
        return false;
    }

    private static RomProblem Invalid(string region, string file, string message)
        => new(RomProblemSeverity.Error,
            RomProblemKind.InvalidDefinition, region, file, message);
}
