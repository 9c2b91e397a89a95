using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ace.App.Screens;

/// <summary>
/// The library on screen: the list with its preview, or the couch, over one
/// <see cref="LauncherViewModel"/>. Keys and clicks become view-model moves here; everything
/// that reaches beyond the screen (playing, the dialogs, full screen, saving) goes out as an
/// event for the window to carry out.
/// </summary>
/// <remarks>
/// The keys are the ones a pad types through SdlPads too: Ⓐ Enter, Ⓑ Esc, Ⓧ F, Ⓨ F2,
/// Start F1, Back Tab, LB/RB PageUp/PageDown, and the d-pad the arrows.
/// </remarks>
public partial class LauncherScreen : UserControl
{
    public LauncherScreen()
    {
        InitializeComponent();
        Couch.SleeveClicked += OnSleeveClicked;
        Couch.VersionStepClicked += delta => Act(vm => vm.MoveVersion(delta));
        Couch.ChipClicked += name => Act(vm => vm.ChooseCategory(name));
        Couch.HintClicked += OnHintClicked;
    }

    /// <summary>A setting the screen changed (the view, a favourite) wants saving.</summary>
    public event Action? SettingsChanged;
    public event Action? FullScreenRequested;
    public event Action? QuitRequested;
    /// <summary>ACE's own settings.</summary>
    public event Action? SettingsRequested;
    /// <summary>The selected game's options.</summary>
    public event Action? GameSettingsRequested;
    /// <summary>The list of games that can't be played yet, and why.</summary>
    public event Action? UnsupportedRequested;
    public event Action? PlayRequested;
    /// <summary>The game, its version, or the view changed: the clip has to follow.</summary>
    public event Action? SelectionChanged;

    private LauncherViewModel? Vm => DataContext as LauncherViewModel;

    /// <summary>Where the clip plays: the couch's snap in the couch, the preview's in the list.</summary>
    public ContentControl CurrentSnap => Vm?.IsCouch == true ? Couch.Snap : SnapHost;

    /// <summary>The clip has a picture: the couch's disc may spin again.</summary>
    public void SettleCouch() => Couch.Settle();

    /// <summary>
    /// One key for the library. Returns false for a key that means nothing here, so the window
    /// can leave it to WPF.
    /// </summary>
    public bool HandleKey(Key key)
    {
        var vm = Vm;
        if (vm is null) return false;
        switch (key)
        {
            case Key.Enter when (Keyboard.Modifiers & ModifierKeys.Alt) != 0:
            case Key.F11:
                FullScreenRequested?.Invoke();
                return true;
            case Key.Enter:
                if (vm.UnsupportedFocused) UnsupportedRequested?.Invoke();
                else if (vm.CanPlay) PlayRequested?.Invoke();
                return true;
            case Key.Escape: QuitRequested?.Invoke(); return true;
            case Key.F1: SettingsRequested?.Invoke(); return true;
            case Key.F2: GameSettingsRequested?.Invoke(); return true;
            case Key.F:
                Act(v => { if (v.ToggleFavourite()) SettingsChanged?.Invoke(); });
                return true;
            case Key.Tab:
                Act(v => v.ToggleView());
                SettingsChanged?.Invoke();
                return true;
            case Key.PageUp: Act(v => v.StepCategory(-1)); return true;
            case Key.PageDown: Act(v => v.StepCategory(1)); return true;
            case Key.OemOpenBrackets: Act(v => v.MoveVersion(-1)); return true;
            case Key.OemCloseBrackets: Act(v => v.MoveVersion(1)); return true;
            // The list runs down and its version picker across; the shelf runs across, and up and
            // down step through the categories.
            case Key.Up: Act(v => { if (v.IsCouch) v.StepCategory(-1); else v.Move(-1); }); return true;
            case Key.Down: Act(v => { if (v.IsCouch) v.StepCategory(1); else v.Move(1); }); return true;
            case Key.Left: Act(v => { if (v.IsCouch) v.Move(-1); else v.MoveVersion(-1); }); return true;
            case Key.Right: Act(v => { if (v.IsCouch) v.Move(1); else v.MoveVersion(1); }); return true;
            default: return false;
        }
    }

    /// <summary>
    /// Runs one view-model move, then tells the window if what is showing changed — the game,
    /// its version, the Unsupported focus or the view — and keeps the selected row in sight.
    /// </summary>
    private void Act(Action<LauncherViewModel> move)
    {
        var vm = Vm;
        if (vm is null) return;
        var before = Showing(vm);
        move(vm);
        if (Showing(vm) != before) SelectionChanged?.Invoke();
        BringSelectedIntoView(vm);
    }

    private static (string? Game, string? Version, bool Unsupported, bool Couch) Showing(LauncherViewModel vm) =>
        (vm.Model.Selected?.GameId, vm.Model.SelectedVersion?.Key, vm.UnsupportedFocused, vm.IsCouch);

    private void BringSelectedIntoView(LauncherViewModel vm)
    {
        var index = vm.Rows.ToList().FindIndex(r => r.IsSelected);
        if (index < 0) return;
        // Deferred to Loaded priority, so the item containers exist after the rows have just
        // changed.
        Dispatcher.BeginInvoke(() =>
        {
            if (RowsList.ItemContainerGenerator.ContainerFromIndex(index) is FrameworkElement fe)
            {
                fe.BringIntoView();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ── mouse ─────────────────────────────────────────────────────────────
    //
    // A click selects, a double click is Ⓐ/Enter — the same moves the keys make.

    private void OnRowClicked(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not GameRowViewModel row) return;
        Act(vm => vm.SelectGame(row.GameId));
        if (e.ClickCount >= 2) HandleKey(Key.Enter);
    }

    private void OnChipClicked(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is ChipViewModel chip) Act(vm => vm.ChooseCategory(chip.Name));
    }

    private void OnVersionPrevClicked(object sender, MouseButtonEventArgs e) => Act(vm => vm.MoveVersion(-1));
    private void OnVersionNextClicked(object sender, MouseButtonEventArgs e) => Act(vm => vm.MoveVersion(1));
    private void OnPlayClicked(object sender, MouseButtonEventArgs e) => HandleKey(Key.Enter);

    /// <summary>The footer's Coming Soon link: focus it and show why at once.</summary>
    private void OnUnsupportedClicked(object sender, MouseButtonEventArgs e)
    {
        Act(vm => vm.FocusUnsupported());
        HandleKey(Key.Enter);
    }

    private void OnBannerClicked(object sender, MouseButtonEventArgs e) => Vm?.DismissBanner();

    /// <summary>
    /// A sleeve: the Unsupported tile is focused by pointing at it, a game is selected; a second
    /// click is Ⓐ/Enter on it. A press on the empty shelf has no sleeve to act on.
    /// </summary>
    private void OnSleeveClicked(string? key, int clicks)
    {
        if (key is null) return;
        if (key == "*unsupported*") Act(vm => vm.FocusUnsupported());
        else Act(vm => vm.SelectGame(key));
        if (clicks >= 2) HandleKey(Key.Enter);
    }

    /// <summary>The couch's footer hints, each the same as its key.</summary>
    private void OnHintClicked(string hint)
    {
        switch (hint)
        {
            case "options": HandleKey(Key.F2); break;    // this game's options
            case "update": HandleKey(Key.F1); break;     // ACE's settings: folders, art downloads
            case "space": HandleKey(Key.Tab); break;     // back to the list
        }
    }
}
