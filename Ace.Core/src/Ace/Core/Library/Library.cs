using System.Collections.Concurrent;
using Ace.Core.Catalog;
using Ace.Core.Play;
using Ace.Core.Scanning;

namespace Ace.Core.Library;

/// <summary>
/// Holds the scanned games as one list, rebuilt whole on each rescan, and tells listeners through
/// Changed only when what it shows has changed.
/// </summary>
public sealed class Library : IDisposable
{
    private readonly Ace.Core.Scanning.GameScanner _scanner;
    private readonly Func<IReadOnlyCollection<string>> _removed;
    private readonly Func<string, CatalogGame, string?> _title;
    private readonly Func<ScanFinding, string?> _label;

    // Maps a scanned game id to the id its versions are grouped under; the id itself by default.
    public Func<string, string> SameGame { get; init; } = id => id;

    private readonly object _gate = new();
    private readonly object _scanning = new();
    private readonly ConcurrentDictionary<string, string> _warnings =
        new(StringComparer.OrdinalIgnoreCase);
    // The folders as the user gave them.
    private IReadOnlyList<string> _folders = [];
    private Ace.Core.Scanning.FolderWatcher? _watcher;
    private Timer? _debounce;
    private Timer? _lookAgain;
    private int _watchedCount;
    /// <summary>
    /// Always swapped for a new list, never changed in place, so readers get the old or the new
    /// list without a lock.
    /// </summary>
    private volatile IReadOnlyList<LibraryEntry> _entries = [];

    public Library(
        AceCatalog catalog,
        Func<IReadOnlyCollection<string>> removed,
        Func<string, CatalogGame, string?>? title = null,
        Func<ScanFinding, string?>? label = null,
        Func<string, ProbeMatch?>? identify = null,
        Func<string, string, bool?>? singeKnown = null)
    {
        _scanner = new Ace.Core.Scanning.GameScanner(catalog, identify, singeKnown);
        _removed = removed;
        _title = title ?? ((_, _) => null);
        _label = label ?? (_ => null);
    }

    public IReadOnlyList<LibraryEntry> Entries => _entries;
    public event Action? Changed;

    public void SetFolders(IEnumerable<string> folders) => _folders = [.. folders];

    public void SetWarning(string versionKey, string? warning)
    {
        if (warning is null) _warnings.TryRemove(versionKey, out _);
        else _warnings[versionKey] = warning;
        // Warnings appear only through a rescan. Changed fires because Warning is part of the
        // version comparison.
        Rescan();
    }

    public void Start()
    {
        Rescan();
        lock (_gate)
        {
            // The timers carry their work - and the wait - between them: a second burst of
            // changes sets the same wait again rather than adding one.
            _debounce ??= new Timer(_ => SafeRescan(), null, Timeout.Infinite, Timeout.Infinite);
            _lookAgain ??= new Timer(_ => WatchAgainIfNeeded(), null, LookAgain, LookAgain);
            RestartWatcher();
        }
    }

    // A watcher is bound to the folders that existed when it was made. A folder that did not exist
    // (a library drive that is unplugged) leaves nothing to watch until the watcher is made again.
    private void RestartWatcher()
    {
        _watcher?.Dispose();
        _watcher = new Ace.Core.Scanning.FolderWatcher(_folders, () => _debounce?.Change(Debounce, Timeout.InfiniteTimeSpan));
        // WatchAgainIfNeeded compares only this count of existing folders.
        _watchedCount = _folders.Count(Directory.Exists);
    }

    private void WatchAgainIfNeeded()
    {
        lock (_gate)
            if (_folders.Count(Directory.Exists) == _watchedCount) return;
            else RestartWatcher();
        SafeRescan(); // rebinding saw what was already there; the changes, if any, came after
    }

    // The timer, the watcher and the library's own reads and writes can all meet;
    // one rescan at a time, or two lists get answered at once.
    private void SafeRescan()
    {
        try { Rescan(); }
        // The files were here, or gone, a moment ago. The next change, or the next rescan,
        // says again - and a crash here is a crash where nobody can catch it.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    public void Rescan()
    {
        lock (_scanning)
        {
            var found = _folders.SelectMany(_scanner.ScanTree)
                // Findings that are the same game share one id.
                .Select(f => f with { GameId = SameGame(f.GameId) })
                .ToList();
            var removed = new HashSet<string>(_removed(), StringComparer.OrdinalIgnoreCase);
            // Duplicates are dropped before the removed filter, so the copy found first, in folder
            // order, is the one kept. Removed names match a grouped game id or a frame file,
            // ignoring case.
            var next = found
                // A frame file found twice counts once.
                .GroupBy(f => f.FrameFile, StringComparer.OrdinalIgnoreCase).Select(g => g.First())
                .Where(f => !removed.Contains(f.GameId) && !removed.Contains(f.FrameFile))
                .GroupBy(f => f.GameId, StringComparer.OrdinalIgnoreCase)
                .Select(BuildEntry)
                .OrderBy(e => e.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var previous = _entries;
            _entries = next;
            // Raised on the rescanning thread, often a timer thread, while the scan lock is held.
            if (!Same(previous, next)) Changed?.Invoke();
        }
    }

    private LibraryEntry BuildEntry(IGrouping<string, ScanFinding> g)
    {
        var first = g.First();
        // Playable versions come first. For an unplayable entry, versions[0] is the first failure
        // by path.
        var versions = g.OrderBy(f => f.Reason is not null).ThenBy(f => f.FrameFile, StringComparer.OrdinalIgnoreCase)
            .Select(Version).ToList();
        // One clash relabels every version, not just the two that clash. Two "Rev A" labels make
        // all labels folder names.
        if (versions.Select(v => v.Label).Distinct(StringComparer.OrdinalIgnoreCase).Count() < versions.Count)
            versions = [.. versions.Select(v => v with { Label = FolderLabel(v.Key) })];
        var playable = versions.Any(v => v.Playable);
        // Title order: the title callback, then the catalog title for non-singe games, then the
        // id.
        var title = _title(first.GameId, first.Game)
            ?? (first.Game is not null && !first.Game.IsSinge ? first.Game.Title : FolderTitle(first));
        return new LibraryEntry(first.GameId, first.Game, title, versions, playable ? null : versions[0].Reason);
    }

    // A singe game's id without its prefix.
    static string FolderTitle(ScanFinding f)
        => f.GameId.StartsWith("singe:", StringComparison.Ordinal)
            ? f.GameId["singe:".Length..] : f.GameId;

    // A version's name when its save folders share one: the folder it sits in - the ROM's name, for
    // a loose file. The library can show two of those at once (a games folder copied into two
    // places); the folder's own name is the only thing left that tells them apart.
    static string FolderLabel(string frameFile) => Path.GetFileName(Path.GetDirectoryName(frameFile)) ?? frameFile;

    private VersionChoice Version(ScanFinding f)
    {
        var target = f.Game is null ? null
            : new PlayTarget(f.Game, f.RomsPath, f.FrameFile, f.Script, f.FrameFile) { GameKey = f.Script is null ? null : f.GameId };
        var label = f.ProbedLabel ?? _label(f) ?? FolderLabel(f.FrameFile);
        // Warnings are keyed by the version key, which is the frame file, ignoring case.
        _warnings.TryGetValue(f.FrameFile, out var warning);
        return new VersionChoice(f.FrameFile, label, target, f.Reason is null, f.Reason, warning, f.VideoPath, f.AudioPath);
    }

    /// <summary>
    /// Game, video and audio paths are not compared, so changing only those raises no Changed.
    /// </summary>
    private static bool Same(IReadOnlyList<LibraryEntry> a, IReadOnlyList<LibraryEntry> b)
        => a.Count == b.Count && a.Zip(b).All(p => p.First.GameId == p.Second.GameId
            && p.First.Title == p.Second.Title && p.First.Versions.SequenceEqual(p.Second.Versions, VersionComparer.Instance));

    private sealed class VersionComparer : IEqualityComparer<VersionChoice>
    {
        public static readonly VersionComparer Instance = new();
        public bool Equals(VersionChoice? x, VersionChoice? y)
            => x?.Key == y?.Key && x?.Playable == y?.Playable && x?.Reason == y?.Reason
                && x?.Label == y?.Label && x?.Warning == y?.Warning;
        /// <summary>
        /// Key alone is enough: equal versions always have equal Keys.
        /// </summary>
        public int GetHashCode(VersionChoice v) => v.Key.GetHashCode();
    }

    static readonly TimeSpan Debounce = TimeSpan.FromSeconds(1), LookAgain = TimeSpan.FromSeconds(30);
    public void Dispose()
    {
        lock (_gate) { _watcher?.Dispose(); _debounce?.Dispose(); _lookAgain?.Dispose(); }
    }
}
