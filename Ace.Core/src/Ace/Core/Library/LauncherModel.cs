/*
 * Turns the library's current entry list into what the game list shows: a category tab list, the
 * sorted games under the chosen tab, the unsupported games, and a selection held by game id. Every
 * public read goes through Sync, which rebuilds all derived lists only when the library hands out
 * a new entry list or a setter or toggle has marked the model dirty. Chosen versions and favourite
 * flags are stored in the shared settings per game id, so they outlast each rebuild.
 */
using Ace.Core.Catalog;
using Ace.Core.Play;
using Ace.Core.Settings;
namespace Ace.Core.Library;

// Pure presentation model behind the game list: derives categories, ordering, favourites and
// selection from the Library snapshot. UI never owns grouping or remembered game state.
public sealed class LauncherModel
{
    public const string AllCategory = "All", FavouritesCategory = "★ Favourites";

    public LauncherModel(Library lib, AceSettings settings, GameInfo info)
        => (_lib, _settings, _info) = (lib, settings, info);

    public IReadOnlyList<string> Categories { get { Sync(); return _categories; } }
    /// <summary>
    /// A null value falls back to All; an unknown name is only checked on the next Sync, which
    /// resets it to All.
    /// </summary>
    public string Category { get { Sync(); return _category; } set { _category = value ?? AllCategory; _dirty = true; } }
    public IReadOnlyList<LibraryEntry> Visible { get { Sync(); return _visible; } }
    public IReadOnlyList<LibraryEntry> Unsupported { get { Sync(); return _unsupported; } }

    public LibraryEntry? Selected { get { Sync(); return _selectedId == null ? null : _visible.FirstOrDefault(e => e.GameId == _selectedId); } }
    public int SelectedIndex { get { Sync(); return _selectedId == null ? -1 : _visible.FindIndex(e => e.GameId == _selectedId); } }

    public void Move(int delta)
    {
        Sync();
        if (_visible.Count == 0) return;
        // The step is clamped to the visible range, so with 4 visible games and the selection at
        // 3, Move(+1) stays at 3.
        Select(Math.Max(0, Math.Min(_visible.Count - 1, Math.Max(SelectedIndex, 0) + delta)));
    }

    public void SelectGame(string id)
    {
        Sync();
        // The id matches regardless of case, and an id that is not in the current tab leaves the
        // selection unchanged.
        var i = _visible.FindIndex(e => string.Equals(e.GameId, id, StringComparison.OrdinalIgnoreCase));
        if (i >= 0) Select(i);
    }

    public VersionChoice? SelectedVersion
    {
        get { var e = Selected; return e == null ? null : VersionFor(e); }
    }

    // The remembered version wins while it is still playable; otherwise the first playable one.
    public VersionChoice? VersionFor(LibraryEntry entry)
    {
        var playable = entry.Versions.Where(v => v.Playable).ToList();
        _settings.Games.TryGetValue(entry.GameId, out var gs);
        return playable.FirstOrDefault(v => v.Key == gs?.LastVersion)
            ?? playable.FirstOrDefault();
    }

    public void Remember(LibraryEntry entry, VersionChoice version)
    {
        // This ignores versions that are null, not playable, or not offered by this entry, so
        // LastVersion only ever names a real key.
        if (version == null || !version.Playable || entry.Versions.All(v => v.Key != version.Key)) return;
        SettingsFor(entry.GameId).LastVersion = version.Key;
    }

    public void MoveVersion(int delta)
    {
        var e = Selected;
        var current = e == null ? null : VersionFor(e);
        if (e == null || current == null) return;
        var versions = e.Versions.Where(v => v.Playable).ToList();
        var i = versions.FindIndex(v => v.Key == current.Key);
        // With 3 playable versions, the current one at 2 and a delta of +1, the result is clamped
        // to 2 and nothing is stored.
        var next = Math.Max(0, Math.Min(versions.Count - 1, i + delta));
        if (next != i) Remember(e, versions[next]);
    }

    public bool ToggleFavourite()
    {
        var e = Selected;
        if (e == null) return false;
        var gs = SettingsFor(e.GameId);
        gs.Favourite = !gs.Favourite;
        // The Favourites tab filters on this flag, so its list must be rebuilt; if the game leaves
        // that tab, Sync selects the neighbour at the same index.
        _dirty = true;
        return gs.Favourite;
    }

    public void Refresh() => _dirty = true;

    public IReadOnlyList<string> CategoriesOf(LibraryEntry e) => _info.For(e.GameId, e.Game).Categories;
    public bool IsFavourite(LibraryEntry e) => _settings.Games.TryGetValue(e.GameId, out var gs) && gs.Favourite;

    // "The Lost Forge" sorts as "Lost Forge".
    public static string SortKey(string title)
        => title.StartsWith("The ", StringComparison.OrdinalIgnoreCase) ? title[4..].TrimStart() : title;

    /// <summary>
    /// The index is kept alongside the id so that Sync can fall back to a nearby position when this
    /// game drops out of view.
    /// </summary>
    private void Select(int index) { _wantedIndex = index; _selectedId = _visible[index].GameId; }

    // Materialise game settings so the id survives snapshot rebuilds.
    private GameSettings SettingsFor(string id)
    {
        if (!_settings.Games.TryGetValue(id, out var gs)) _settings.Games[id] = gs = new GameSettings();
        return gs;
    }

    /// <summary>
    /// Breaking ties by id keeps games with equal titles in a fixed order.
    /// </summary>
    private static IOrderedEnumerable<LibraryEntry> Sorted(IEnumerable<LibraryEntry> entries)
        => entries.OrderBy(e => SortKey(e.Title), StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.GameId, StringComparer.OrdinalIgnoreCase);

    // Rebuild categories/visible/unsupported when the library snapshot or filters changed.
    private void Sync()
    {
        var entries = _lib.Entries;
        // The check compares references only, so a changed list kept in the same object needs
        // Refresh to be seen.
        if (!_dirty && ReferenceEquals(entries, _seen)) return;
        _seen = entries; _dirty = false;

        var playable = entries.Where(e => e.IsPlayable).ToList();
        _unsupported = Sorted(entries.Where(e => !e.IsPlayable)).ToList();
        // Favourites never becomes a normal category: only catalog tags create tabs.
        var cats = playable.SelectMany(CategoriesOf)
            .Where(c => !string.IsNullOrWhiteSpace(c) && c != AllCategory && c != FavouritesCategory)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(c => c, StringComparer.OrdinalIgnoreCase);
        _categories = new[] { AllCategory }.Concat(cats).Concat(new[] { FavouritesCategory }).ToList();
        // Taking the name from the list adopts its casing, so the exact string comparisons in the
        // switch below match.
        _category = _categories.FirstOrDefault(c => string.Equals(c, _category, StringComparison.OrdinalIgnoreCase)) ?? AllCategory;

        IEnumerable<LibraryEntry> filtered = _category switch
        {
            AllCategory => playable,
            FavouritesCategory => playable.Where(IsFavourite),
            _ => playable.Where(e => CategoriesOf(e).Contains(_category, StringComparer.OrdinalIgnoreCase)),
        };
        _visible = Sorted(filtered).ToList();

        // The selected game stays selected if it is still visible; otherwise the last index is
        // clamped, so index 5 with 3 visible games gives 2.
        var i = _selectedId == null ? -1 : _visible.FindIndex(e => e.GameId == _selectedId);
        if (i < 0 && _visible.Count > 0) i = Math.Max(0, Math.Min(_visible.Count - 1, _wantedIndex));
        if (i >= 0) { _wantedIndex = i; _selectedId = _visible[i].GameId; }
        else _selectedId = null;
    }

    private readonly Library _lib;
    private readonly AceSettings _settings;
    private readonly GameInfo _info;
    /// <summary>
    /// This holds the entry list reference seen by the last rebuild.
    /// </summary>
    private IReadOnlyList<LibraryEntry>? _seen;
    private string? _selectedId;
    private int _wantedIndex;
    private bool _dirty = true;
    private string _category = AllCategory;
    private List<string> _categories = new();
    private List<LibraryEntry> _visible = new(), _unsupported = new();
}
