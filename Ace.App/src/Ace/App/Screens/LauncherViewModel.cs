namespace Ace.App.Screens;

using System.Collections.ObjectModel;
using System.Windows.Media;
using Ace.App.Art;
using Ace.Core.Catalog;
using Ace.Core.Library;
using Ace.Core.Settings;

/// <summary>
/// The launcher — a pure view of <see cref="LauncherModel"/>.
///
/// Every view that a developer could write for this model is a derived
/// property below, and every interaction is a method in here.  Because the
/// rules live in the model rather than in the view:
/// - the preview pane is a <i>render</i> of the selection, so moving the
///   highlight can never disagree with what Enter is about to launch;
/// - the couch carousel is a <i>render</i> too — the sleeve ring, its
///   spotlight and the game metadata all read the same model, so they
///   cannot disagree, and switching between couch and list mode is just
///   flipping <c>Settings.View</c>.
///
/// This class is deliberately free of WPF controls.  It holds view
/// <i>state</i> — strings, bools, and the pictures resolved for the selection.
/// </summary>
public sealed class LauncherViewModel : ViewModelBase
{
    // Per-item view-models are kept in these maps and MUTATED in place.
    // Replacing them wholesale on every Sync re-tells the platform list that
    // every item is gone and a fresh one added, which re-runs each item's
    // binding machinery — the cost scales with the number of rows.
    private readonly Dictionary<string, GameRowViewModel> _rows =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Sleeves are keyed case-insensitively, like rows. The Unsupported tile lives in this map too,
    /// under its own key. Entries are never removed, so a game that leaves the shelf and comes back
    /// gets its old sleeve object.
    /// </summary>
    private readonly Dictionary<string, SleeveViewModel> _sleeves =
        new(StringComparer.OrdinalIgnoreCase);

    // view state
    private string _previewTitle = "";
    private string _previewInfo = "";
    private string _previewTag = "";
    private string _previewNote = "";
    private string _unsupportedText = "";
    private bool _hasUnsupported;
    private bool _unsupportedFocused;
    /// <summary>
    /// Null means no banner. HasBanner tests for null rather than empty, so an empty message still
    /// shows the banner.
    /// </summary>
    private string _bannerText = null;
    private bool _bannerIsProblem;
    private string _unsupportedHeading = "";
    private string _emptyText = "";
    private bool _crt;
    private bool _isCouch;
    private string _couchInfo = "";
    private int _shelfIndex = -1;
    private string _versionLabel = "";

    // whether the preview's still is on its way or on screen now, or
    // we chose not to show it: that distinction IS the feature.
    private bool _snapShowing;
    private bool _hasVersionPicker;
    private bool _hasVersionChoice;
    private bool _canVersionPrev;
    private bool _canVersionNext;
    private ImageSource _previewPicture;
    private ImageSource _previewLogo;

    public LauncherViewModel(LauncherModel model, AceSettings settings, GameInfo info, Func<string, GameArtImages> art)
    {
        this.Model = model;
        this.Settings = settings;
        this._info = info;
        this._art = art;
    }

    public LauncherModel Model { get; }
    public AceSettings Settings { get; }

    // Observable state of this.Model, ready for binding.
    public ObservableCollection<ChipViewModel> Chips { get; } = new();
    public ObservableCollection<GameRowViewModel> Rows { get; } = new();
    public ObservableCollection<SleeveViewModel> Shelf { get; } = new();

    // which shelf tile is highlighted: -1 = none.
    public int ShelfIndex { get => this._shelfIndex; private set => this.Set(ref this._shelfIndex, value); }

    /// <summary>The view the user last asked for.</summary>
    public bool IsCouch { get => this._isCouch; private set { if (this.Set(ref this._isCouch, value)) { this.Raise(nameof(IsList)); this.Raise(nameof(ScreenScanlines)); } } }
    public bool IsList => !this.IsCouch;

    /// <summary>Scanlines belong to the <i>list</i>.  The couch is screensaver:
    /// it is drawn softly on purpose, and filtering it flattens it.</summary>
    public bool ScreenScanlines => this.Crt && !this.IsCouch;
    public string CouchInfo { get => this._couchInfo; private set => this.Set(ref this._couchInfo, value); }
    public string VersionLabel { get => this._versionLabel; private set => this.Set(ref this._versionLabel, value); }

    // --- the version picker in the couch (◂ ▸ / [ ] cycles it): a picker only when there IS a set.

    public bool HasVersionPicker { get => this._hasVersionPicker; private set => this.Set(ref this._hasVersionPicker, value); }
    public bool HasVersionChoice { get => this._hasVersionChoice; private set => this.Set(ref this._hasVersionChoice, value); }
    public bool CanVersionPrev { get => this._canVersionPrev; private set => this.Set(ref this._canVersionPrev, value); }
    public bool CanVersionNext { get => this._canVersionNext; private set => this.Set(ref this._canVersionNext, value); }

    // preview pane (derived from the selection)
    public string PreviewTitle { get => this._previewTitle; private set => this.Set(ref this._previewTitle, value); }

    /// <summary>The logo waiting for this game (null = none).</summary>
    public ImageSource PreviewLogo { get => this._previewLogo; private set { if (this.Set(ref this._previewLogo, value)) { this.Raise(nameof(HasPreviewLogo)); this.Raise(nameof(ShowPreviewTitleText)); } } }
    public bool HasPreviewLogo => this.PreviewLogo is not null;

    // The logo STANDS FOR the title, and says it better — so when it is
    // there the words go.
    public bool ShowPreviewTitleText => this.PreviewLogo is null;
    public string PreviewInfo { get => this._previewInfo; private set => this.Set(ref this._previewInfo, value); }
    public string PreviewNote { get => this._previewNote; private set => this.Set(ref this._previewNote, value); }
    public string PreviewTag { get => this._previewTag; private set => this.Set(ref this._previewTag, value); }

    public bool HasSelection { get => this._hasSelection; private set => this.Set(ref this._hasSelection, value); }

    /// <summary>
    /// The selection's still, or null when there is none.  Lives here
    /// so nothing in the view has to stat a file or watch a directory, and
    /// a missing picture just collapses back to the placeholder text.
    /// </summary>
    public ImageSource PreviewPicture
    {
        get => this._previewPicture;
        private set
        {
            if (this.Set(ref this._previewPicture, value))
            {
                this.RaisePreview();
            }
        }
    }

    /// <summary>
    /// True while something else is showing in the preview, so that neither
    /// the still nor the placeholder is drawn over it.
    /// </summary>
    public bool SnapShowing
    {
        get => this._snapShowing;
        // This only hides the still or placeholder and never clears PreviewPicture, so turning it
        // off brings back whatever the selection already had.
        set { if (this.Set(ref this._snapShowing, value)) { this.RaisePreview(); } }
    }

    /// <summary>
    /// While SnapShowing is true, both flags are false. Otherwise exactly one of them is true.
    /// </summary>
    public bool ShowPreviewPicture => this.PreviewPicture is not null && !this.SnapShowing;
    public bool ShowPreviewPlaceholder => this.PreviewPicture is null && !this.SnapShowing;

    // Both derived flags must move together, and a move that misses one
    // leaves the preview half-updated.  One helper keeps them whole.
    private void RaisePreview()
    {
        this.Raise(nameof(ShowPreviewPicture));
        this.Raise(nameof(ShowPreviewPlaceholder));
    }
    public bool CanPlay { get => this._canPlay; private set => this.Set(ref this._canPlay, value); }

    // footer / banner
    public string UnsupportedText { get => this._unsupportedText; private set => this.Set(ref this._unsupportedText, value); }
    public bool HasUnsupported { get => this._hasUnsupported; private set => this.Set(ref this._hasUnsupported, value); }
    public bool UnsupportedFocused { get => this._unsupportedFocused; private set => this.Set(ref this._unsupportedFocused, value); }
    public string UnsupportedHeading { get => this._unsupportedHeading; private set => this.Set(ref this._unsupportedHeading, value); }
    public string BannerText { get => this._bannerText; private set { if (this.Set(ref this._bannerText, value)) this.Raise(nameof(this.HasBanner)); } }
    public bool HasBanner => this.BannerText is not null;
    public bool BannerIsProblem { get => this._bannerIsProblem; private set => this.Set(ref this._bannerIsProblem, value); }

    // misc
    public string EmptyText { get => this._emptyText; private set => this.Set(ref this._emptyText, value); }
    public bool Crt { get => this._crt; private set { if (this.Set(ref this._crt, value)) { this.Raise(nameof(ScreenScanlines)); } } }

    // --- interactions (each one mutates the model; nothing else to keep in sync)

    /// <summary>Swap between the card list and the couch, and remember the answer —
    /// this is a preference the driver is voting with, so it survives restart
    /// rather than being re-asked.</summary>
    public void ToggleView()
    {
        // Any value other than "couch" flips to "couch". Sync then derives IsCouch from this same
        // string.
        this.Settings.View = this.Settings.View == "couch" ? "list" : "couch";
        this.Sync();
    }

    /// <summary>Stepping past the end of the list steps INTO the Unsupported
    /// region rather than wrapping — the region is a real part of the list,
    /// it is just the end of it.
    /// Pressing away comes back to the last real sleeve.</summary>
    public void Move(int delta)
    {
        // Stepping right while on the Unsupported sleeve does nothing: it is the end and does not
        // wrap. Stepping left only drops the focus, and the model's selection was never moved, so
        // the highlight lands back on the sleeve it left.
        if (this.UnsupportedFocused)
        {
            if (delta < 0) { this.UnsupportedFocused = false; }
        }
        else
        {
            // An empty visible list still lets a right step reach Unsupported, so those games stay
            // reachable when a category shows nothing.
            if (delta > 0 && this.HasUnsupported
                && (this.Model.Visible.Count == 0 || this.Model.SelectedIndex == this.Model.Visible.Count - 1))
            {
                this.UnsupportedFocused = true;
            }
            else { this.Model.Move(delta); }
        }
        this.Sync();
    }

    /// <summary>Jump to the Unsupported sleeve — pointing at it is just how it is opened.</summary>
    public void FocusUnsupported()
    {
        // HasUnsupported comes from the last Sync. Without this guard, focus could land on a
        // sleeve that is not on the shelf.
        if (!this.HasUnsupported) { return; }
        this.UnsupportedFocused = true;
        this.Sync();
    }

    /// <summary>◂ ▸ / [ ] on the selected game.  Validation lives in the model,
    /// so an unknown name changes nothing and cannot strand the choice.
    /// A game with one version has nothing to cycle, so the keys do nothing.</summary>
    public void MoveVersion(int delta)
    {
        // Versions belong to a game, so the keys are ignored while the Unsupported sleeve is
        // focused.
        if (this.UnsupportedFocused) { return; }
        this.Model.MoveVersion(delta);
        this.Sync();
    }

    // --- the couch

    public void StepCategory(int delta)
    {
        List<string> all = this.Model.Categories.ToList();
        // The index is clamped, not wrapped. With three categories and the last one current, +1
        // stays on the last. A current category that is not in the list gives IndexOf -1, so +1
        // lands on the first.
        this.Model.Category = all[Math.Max(0, Math.Min(all.Count - 1, all.IndexOf(this.Model.Category) + delta))];
        this.UnsupportedFocused = false;
        this.Sync();
    }

    public void ChooseCategory(string name)
    {
        this.Model.Category = name;
        this.UnsupportedFocused = false;
        this.Sync();
    }

    public void SelectGame(string id)
    {
        this.UnsupportedFocused = false;
        this.Model.SelectGame(id);
        this.Sync();
    }

    public void ChooseVersion(VersionChoice choice)
    {
        LibraryEntry game = this.Model.Selected;
        // With nothing selected, nothing is remembered and this only re-syncs.
        if (game is not null) { this.Model.Remember(game, choice); }
        this.Sync();
    }

    /// <summary>Flag or unflag the highlighted game as a favourite.  Returns
    /// true when the flag really changed — a tap on the Unsupported sleeve or
    /// an empty library changes nothing, and says so by returning false.</summary>
    public bool ToggleFavourite()
    {
        // The same conditions that make the preview show no game also make this a no-op.
        if (this.UnsupportedFocused || this.Model.Selected is null) { return false; }
        this.Model.ToggleFavourite();
        this.Sync();
        return true;
    }

    /// <summary>
    /// The kind is set before the text, so anything reacting to HasBanner flipping already sees the
    /// matching kind.
    /// </summary>
    public void ShowProblem(string message) { this.BannerIsProblem = true; this.BannerText = message; }
    public void ShowNote(string message) { this.BannerIsProblem = false; this.BannerText = message; }
    public void DismissBanner() => this.BannerText = null;

    // ------------------------------------------------------------------ sync

    private readonly GameInfo _info;
    private bool _canPlay;
    private bool _hasSelection;
    private readonly Func<string, GameArtImages> _art;
    public void Sync()
    {
        // Everything below is recomputed from Model and Settings, so calling Sync again with
        // nothing changed leaves the same state.
        this.Crt = this.Settings.Crt;
        // follow the view the user asked for.
        this.IsCouch = this.Settings.View == "couch";

        // Chips — mutate in place so the platform list never sees a remove/add pair
        IReadOnlyList<string> chipNames = this.Model.Categories;
        // Chip names are compared case-sensitively and rebuilt only when the list differs. IsOn is
        // then refreshed on every chip every time.
        if (!chipNames.SequenceEqual(this.Chips.Select(c => c.Name)))
        {
            this.Chips.Clear();
            foreach (string name in chipNames) { this.Chips.Add(new ChipViewModel(name)); }
        }
        foreach (ChipViewModel chip in this.Chips) { chip.IsOn = chip.Name == this.Model.Category; }

        // Rows
        IReadOnlyList<LibraryEntry> visible = this.Model.Visible;
        LibraryEntry selected = this.Model.Selected;
        // Populate a game's version list only when required for the highlight.
        VersionChoice version = selected is null ? null : this.Model.VersionFor(selected);

        // Rows are rebuilt only when the ordered id list changes. Otherwise the existing row
        // objects are just updated below.
        if (!visible.Select(e => e.GameId).SequenceEqual(this.Rows.Select(r => r.GameId), StringComparer.OrdinalIgnoreCase))
        {
            this.Rows.Clear();
            foreach (LibraryEntry entry in visible)
            {
                // A row left over from an earlier list is reused, so a game that reappears keeps
                // its view-model.
                if (!this._rows.TryGetValue(entry.GameId, out GameRowViewModel kept))
                {
                    this._rows[entry.GameId] = kept = new GameRowViewModel(entry.GameId);
                }
                this.Rows.Add(kept);
            }
        }
        // Rows and visible line up index for index, because either the ids matched or Rows was
        // just rebuilt from visible.
        for (int i = 0; i < visible.Count; i++)
        {
            LibraryEntry e = visible[i];
            // Only the selected row receives the version. The highlight is withheld while
            // Unsupported has focus, so no row looks selected under it.
            this.Rows[i].Update(e, this._info.For(e.GameId, e.Game), !this.UnsupportedFocused && ReferenceEquals(e, selected),
                ReferenceEquals(e, selected) ? version : null, this.Model.IsFavourite(e), this._art(e.GameId));
        }

        // Footer
        IReadOnlyList<LibraryEntry> unsupported = this.Model.Unsupported;
        this.HasUnsupported = unsupported.Count > 0;
        // This must run before HasSelection and the preview are worked out. If the last
        // unsupported game went away since the focus was set, the preview falls back to the game
        // selection instead of an empty heading.
        if (!this.HasUnsupported) { this.UnsupportedFocused = false; }
        this.UnsupportedText = $"Coming Soon ({unsupported.Count}) ▸";
        this.UnsupportedHeading = "Coming Soon";

        // The empty and filled UIs are always both present, so a missed
        // update shows up as the OTHER state.
        this.HasSelection = selected is not null && !this.UnsupportedFocused || (this.UnsupportedFocused && this.HasUnsupported);

        if (this.UnsupportedFocused && this.HasUnsupported)
        {
            this.PreviewTitle = this.UnsupportedHeading;
            this.PreviewInfo = "Ⓐ / Enter shows why";
            this.PreviewTag = "";
        }
        else if (selected is not null)
        {
            GameMeta meta = this._info.For(selected.GameId, selected.Game);
            this.PreviewTitle = selected.Title;  // name as the library gave it to us
            List<string> line = new();
            // Invariant culture keeps the year's text independent of the user's locale. For
            // example, 1994 with categories Racing and Arcade reads "1994 · Racing, Arcade".
            if (meta.Year is int year) { line.Add(year.ToString(System.Globalization.CultureInfo.InvariantCulture)); }
            if (meta.Categories.Count > 0) { line.Add(string.Join(", ", meta.Categories)); }
            this.PreviewInfo = string.Join(" · ", line);
            // The tag repeats the title, then the same facts, then the studio if there is one:
            // "Title · 1994 · Racing, Arcade · Studio".
            List<string> tag = new() { selected.Title };
            tag.AddRange(line);
            if (!string.IsNullOrWhiteSpace(meta.Studio)) { tag.Add(meta.Studio); }
            this.PreviewTag = string.Join(" · ", tag);
            this.PreviewNote = string.Join(" ", meta.Notes);
        }
        else
        {
            // PreviewNote is not reset here; the step below clears it for this case as well.
            this.PreviewTitle = this.PreviewInfo = this.PreviewTag = "";
        }

        // Covers both the empty selection and the Unsupported preview, whose branch above leaves
        // the note untouched.
        if (selected is null || this.UnsupportedFocused) { this.PreviewNote = ""; }

        // The driver's own launch screen picks the one emulator window
        // — no output is chosen here.
        this.CanPlay = version is not null && !this.UnsupportedFocused;
        // Art and versions are only looked up for a real game under the highlight, never for the
        // Unsupported sleeve.
        bool askMedia = selected is not null && !this.UnsupportedFocused;
        this.PreviewPicture = askMedia ? this._art(selected.GameId)?.Thumb : null;
        this.PreviewLogo = askMedia ? this._art(selected.GameId)?.Logo : null;
        this.SyncShelf(visible, selected, unsupported.Count);

        // --- the version picker (◂ ▸ while Enter is king)
        //
        // Only when there are genuinely two things to pick from: a single
        // version shows nothing — there is nothing to cycle.
        this.HasVersionPicker = askMedia && version is not null;
        List<VersionChoice> playable = askMedia
            ? selected.Versions.Where(v => v.Playable).ToList()
            : new List<VersionChoice>();
        // A remembered version that is not among the playable ones gives -1, which turns both
        // arrows off below.
        int position = version is null ? -1 : playable.FindIndex(v => v.Key == version.Key);
        // HasVersionChoice implies a non-null version, so the Label read below is guarded.
        this.HasVersionChoice = this.HasVersionPicker && playable.Count > 1;
        this.VersionLabel = this.HasVersionChoice ? version.Label : "";
        // With three playable versions, position 0 gives Prev off and Next on, and position 2
        // gives Prev on and Next off.
        this.CanVersionPrev = this.HasVersionChoice && position > 0;
        this.CanVersionNext = this.HasVersionChoice && position >= 0 && position < playable.Count - 1;

        // The couch's line under the title overlay: the facts, then the
        // version only when there is a choice to be made.
        this.CouchInfo = !askMedia
            ? this.PreviewInfo
            : string.Join(" · ", new[] { this.PreviewInfo, this.VersionLabel }.Where(t => t.Length > 0));

        // The favourites message is checked first, then any other named category, and "All" gets
        // the generic text.
        this.EmptyText = visible.Count > 0 ? "" : this.Model.Category == LauncherModel.FavouritesCategory
                ? "No favourites yet. Press F or Ⓧ on a game to add it."
            : this.Model.Category != LauncherModel.AllCategory ? "No games in this category."
            : "No games found yet.";
    }

    /// <summary>The card rail.  Mutate in place (like <see cref="Rows"/>) so the
    /// platform list never sees a remove/add pair.</summary>
    private void SyncShelf(IReadOnlyList<LibraryEntry> visible, LibraryEntry selected, int unsupportedCount)
    {
        List<string> keys = visible.Select(e => e.GameId).ToList();
        // The Unsupported tile is always last, after every game, and exists only while there is at
        // least one unsupported game.
        if (unsupportedCount > 0) { keys.Add("*unsupported*"); }

        // Rebuilt only when the key sequence changes, matched case-insensitively like the row ids.
        if (!keys.SequenceEqual(this.Shelf.Select(s => s.Key), StringComparer.OrdinalIgnoreCase))
        {
            this.Shelf.Clear();
            foreach (string key in keys)
            {
                if (!this._sleeves.TryGetValue(key, out SleeveViewModel kept))
                {
                    this._sleeves[key] = kept = new SleeveViewModel(key);
                }
                this.Shelf.Add(kept);
            }
        }

        int selectedSleeve = -1;
        // The first visible.Count tiles match visible by index; the optional Unsupported tile
        // follows them.
        for (int i = 0; i < visible.Count; i++)
        {
            LibraryEntry e = visible[i];
            if (ReferenceEquals(e, selected)) { selectedSleeve = i; }
            this.Shelf[i].Update(e, !this.UnsupportedFocused && ReferenceEquals(e, selected), this.Model.IsFavourite(e), this._art(e.GameId));
        }
        if (unsupportedCount > 0)
        {
            this.Shelf[this.Shelf.Count - 1].UpdateUnsupported(unsupportedCount, this.UnsupportedFocused);
        }
        // -1 when the selection is not on the shelf, for example when nothing is selected.
        this.ShelfIndex = this.UnsupportedFocused && unsupportedCount > 0
            ? this.Shelf.Count - 1
            : selectedSleeve;
    }
}
