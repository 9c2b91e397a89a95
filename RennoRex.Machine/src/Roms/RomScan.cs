namespace RennoRex.Machine.Roms;

/// <summary>
/// Outcome of inspecting one set against the sets present in a directory.
/// </summary>
public enum RomSetStatus
{
    /// <summary>No archive with that name exists.</summary>
    NotFound,
    /// <summary>The archive exists but files are missing or corrupt.</summary>
    Incomplete,
    /// <summary>Every required file is present and correct.</summary>
    Complete,
}

/// <summary>One set's result inside a <see cref="RomScanReport"/>.</summary>
/// <param name="Name">The set name as requested.</param>
/// <param name="Status">Whether the set is playable.</param>
/// <param name="ZipPath">The archive that satisfied it; <see langword="null"/> if missing.</param>
/// <param name="FilesOk">How many non-optional files were accounted for.</param>
/// <param name="FilesTotal">How many non-optional files the set needs.</param>
/// <param name="Problems">Why the set is not complete; empty when it is.</param>
public sealed record RomScanEntry(
    string Name, RomSetStatus Status, string? ZipPath,
    int FilesOk, int FilesTotal, IReadOnlyList<RomProblem> Problems);

/// <summary>Result of <see cref="RomScanner.Scan"/>.</summary>
public sealed record RomScanReport(IReadOnlyList<RomScanEntry> Entries,
                                   IReadOnlyList<string> UnusedZips)
{
    /// <summary>The sets that scanned <see cref="RomSetStatus.Complete"/>.</summary>
    public IEnumerable<RomScanEntry> Complete => Entries.Where(e => e.Status == RomSetStatus.Complete);
}

/// <summary>
/// Checks a directory of archives against a catalog, without needing a machine.
/// This is what a launcher shows in its "missing ROMs" pane: for each game it knows,
/// whether the set is complete, what to fetch if it is not, and which of the
/// directory's archives nothing recognised.
/// </summary>
public static class RomScanner
{
    /// <summary>
    /// Scans <paramref name="directory"/> for sets described by <paramref name="definitions"/>.
    /// Clones are resolved against the archive of their parent.
    /// </summary>
    public static RomScanReport Scan(string directory, IEnumerable<GameDefinition> definitions)
    {
        // Sorted so the scan order, the first match in Candidate and the order of UnusedZips are
        // the same on every run and platform.
        var zips = Directory.EnumerateFiles(directory, "*.zip")
                            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                            .ToList();
        // Keyed by path, case-insensitive. A null value records an archive that failed to open, so
        // it is not retried for every definition.
        var archives = new Dictionary<string, RomArchive?>(StringComparer.OrdinalIgnoreCase);
        // Holds the archives that satisfied a set or served as the parent of one that was found.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var options = new RomLoadOptions();

        try
        {
            var entries = new List<RomScanEntry>();
            foreach (var def in definitions)
            {
                RomArchive? parent = null;
                // The parent is matched by file name only. If the parent has no archive, the clone
                // is built with a null parent.
                string? parentPath = def.Parent is { } pn ? Candidate(pn) : null;
                if (parentPath != null) parent = Open(parentPath);
                var best = (RomScanEntry?)null;
                var candidates = new List<string>();
                // The archive named after the set is tried first, then every other archive in
                // sorted order.
                string? named = Candidate(def.Name);
                if (named != null) candidates.Add(named);
                candidates.AddRange(zips.Where(z => z != named));
                foreach (var z in candidates)
                {
                    var archive = Open(z);
                    // Unreadable archives are skipped as if absent.
                    if (archive == null) continue;
                    var problems = new List<RomProblem>();
                    var result = RomLoader.Build(def, archive, parent, options, problems);
                    // Counts required files only, so Optional and NoDump entries never affect
                    // FilesOk or FilesTotal.
                    int total = def.Regions.SelectMany(r => r.Files)
                        .Count(f => (f.Flags & (RomFileFlags.Optional | RomFileFlags.NoDump)) == 0);
                    // Only these kinds lower the ok count. Other error problems still appear in
                    // Problems but leave FilesOk unchanged.
                    int errors = problems.Count(p => p.IsError &&
                        p.Kind is RomProblemKind.WrongSize or RomProblemKind.BadCrc
                            or RomProblemKind.BadSha1 or RomProblemKind.Missing);
                    // Clamped because one file can raise several problems: total 5 with 7 errors
                    // gives 0, not -2.
                    int ok = Math.Max(0, total - errors);
                    // A failed build with nothing counted ok is reported as NotFound, even though
                    // the archive exists.
                    var status = result.Success ? RomSetStatus.Complete
                               : ok > 0 ? RomSetStatus.Incomplete
                               : RomSetStatus.NotFound;
                    // NotFound entries carry no path, so they never mark an archive as used.
                    var entry = new RomScanEntry(def.Name, status, status == RomSetStatus.NotFound ? null : z,
                                                 ok, total, result.Success ? Array.Empty<RomProblem>()
                                                          : problems.Where(p => p.IsError).ToList());
                    // An archive not named after the set is credited only if it completes the set.
                    // The named archive's partial result can still be reported.
                    if (z != named && status != RomSetStatus.Complete) continue;
                    // Relies on the declaration order NotFound < Incomplete < Complete. Reordering
                    // RomSetStatus changes which result wins. On a full tie the earlier candidate
                    // stays.
                    if (best is null || entry.Status > best.Status ||
                        (entry.Status == best.Status && entry.FilesOk > best.FilesOk))
                        best = entry;
                    // The named archive is tried first, so it wins whenever it is complete.
                    if (best.Status == RomSetStatus.Complete) break;
                }
                // Reached when no candidate could be opened, including an empty directory.
                best ??= new RomScanEntry(def.Name, RomSetStatus.NotFound, null, 0,
                    def.Regions.SelectMany(r => r.Files)
                        .Count(f => (f.Flags & (RomFileFlags.Optional | RomFileFlags.NoDump)) == 0),
                    Array.Empty<RomProblem>());
                if (best.ZipPath != null) used.Add(best.ZipPath);
                // The parent counts as used only when its clone found something.
                if (best.Status != RomSetStatus.NotFound && parentPath != null) used.Add(parentPath);
                entries.Add(best);
            }
            return new RomScanReport(entries, zips.Where(z => !used.Contains(z)).ToList());
        }
        finally
        {
            // Runs even if Build throws, so every opened archive is closed. Cached failures are
            // null and skipped.
            foreach (var a in archives.Values) a?.Dispose();
        }

        RomArchive? Open(string path)
        {
            if (archives.TryGetValue(path, out var a)) return a;
            // Only these failures mark an archive unreadable. Any other exception propagates out
            // of Scan.
            try { a = RomArchive.Open(path); } catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { a = null; }
            archives[path] = a;
            return a;
        }
        // Matches the file name without its extension, case-insensitively. The first match in
        // sorted order wins.
        string? Candidate(string name) => zips.FirstOrDefault(z =>
            string.Equals(Path.GetFileNameWithoutExtension(z), name, StringComparison.OrdinalIgnoreCase));
    }
}
