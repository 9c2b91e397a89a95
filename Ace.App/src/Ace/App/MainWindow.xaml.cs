using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Ace.App.Art;
using Ace.App.Dialogs;
using Ace.App.Input;
using Ace.App.Media;
using Ace.App.Screens;
using Ace.App.Sound;
using Ace.Core.Art;
using Ace.Core.Catalog;
using Ace.Core.Library;
using Ace.Core.Media;
using Ace.Core.Play;
using Ace.Core.Scanning;
using Ace.Core.Settings;
using SysWindow = System.Windows.Window;
using SysScreen = System.Windows.Forms.Screen;

namespace Ace.App;

/// <summary>
/// The launcher's one window: the library with its preview, and the dialog opening over it.
/// Everything visual about this file lives in the XAML; this is the wiring — the library opening,
/// the preview clip playing, the game launching and coming back, and the window the user sees.
/// </summary>
public partial class MainWindow : SysWindow
{
    private const double FallbackClipSeconds = 60.0;             // when a game has no snap points at all
    private const double FallbackClipLength = 30.0;

    private readonly AppServices _services;
    private readonly ClipPlayer _clip;
    private readonly SdlPads _pads;
    private Library? _library;
    private LauncherViewModel? _vm;
    private GameArt? _art;
    private Pages? _pages;
    private DiscProbe? _probe;
    private CancellationTokenSource? _playing;                   // non-null while a game is running; cancelling ends it
    private AceCatalog? _catalog;
    private bool _starting;                                      // between Play and the window proving the game exists
    private CalibrationQueue? _calibration;                      // one builder at a time, nothing at once

    private readonly DispatcherTimer _clipDelay = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _artSync = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private readonly UiSounds _sounds = new();
    /// <summary>
    /// Version keys compare without regard to case.
    /// </summary>
    private readonly HashSet<string> _checked = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The next key anywhere becomes a binding, not a command — one shot.</summary>
    private Action<string>? _keyCapture;
    private string? _clipKey;                                    // the version the surface is showing, so reselecting it is a no-op

    public MainWindow(AppServices services)
    {
        _services = services;
        InitializeComponent();
        _clip = new ClipPlayer(Dispatcher);
        _pads = new SdlPads(
            () => IsActive && !IsPlaying,                        // the console only while this window is the one showing
            key => OnInput(key));

        Dialog.Sounds = _sounds;
        Launcher.SettingsChanged += () => { SaveSettings(); ApplyFullScreen(); };
        Launcher.FullScreenRequested += ToggleFullScreen;
        Launcher.QuitRequested += () => Dialog.Open(_pages!.Quit());
        Launcher.SettingsRequested += () => Dialog.Open(_pages!.SettingsPage());
        Launcher.GameSettingsRequested += OpenGameSettings;
        Launcher.UnsupportedRequested += () =>
        {
            if (_vm is not null) Dialog.Open(_pages!.Unsupported(_vm.Model.Unsupported, _vm.UnsupportedHeading));
        };
        Launcher.PlayRequested += async () =>
        {
            // An exception escaping this async handler would reach the dispatcher unhandled, so
            // every failure ends up as a banner instead.
            try { await PlayAsync(); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _vm?.ShowProblem("ACE couldn't start the game: " + ex.Message);
            }
        };
        Launcher.SelectionChanged += OnSelectionChanged;

        _clipDelay.Tick += (_, _) => { _clipDelay.Stop(); StartClip(); };
        _artSync.Tick += (_, _) => { _artSync.Stop(); _vm?.Sync(); };

        _clip.FirstFrame += () =>                                // a real frame, not black: crossfade
        {
            if (_vm is not null) _vm.SnapShowing = true;         // the jacket gives back to the clip,
            Launcher.SettleCouch();                              // and the couch sinks back into it
        };

        Activated += (_, _) => { if (!IsPlaying) OnSelectionChanged(); };
        Deactivated += (_, _) => StopClip();
        Loaded += async (_, _) => await StartAsync();
    }

    private bool IsPlaying => _starting || _playing is not null;

    private async Task StartAsync()
    {
        ApplySettings();

        Previews.Configure(_services.Emulator.Folder, _services.Paths.Cache);

        SdlLifetime.Start();
        _pads.Begin();                                      // pad input for the launcher, and for capturing bindings

        var (catalog, problem) = await _services.LoadCatalogAsync();  // before the items are built: their titles come from it
        _catalog = catalog;
        // The cache file name carries the catalog version, so a new catalog never reads results
        // made with an old one.
        var probe = new AceProbe(_services.Emulator, Path.Combine(_services.Paths.Cache, $"probe-{catalog.Version}.txt"));
        _library = new Library(
            catalog,
            () => _services.Settings.Removed.ToArray(),
            (id, game) => _services.Info.For(id, game).Title,
            VersionLabel,
            _services.Emulator.CanRun ? probe.Identify : null,                                    // only ACE reads an image's magic
            _services.Emulator.CanRun ? probe.IsKnownSinge : null)  // only ACE knows which engines ship with a bad cache
        { SameGame = _services.Info.SameGame };
        _library.SetFolders(_services.ScanFolders());
        var model = new LauncherModel(_library, _services.Settings, _services.Info);

        _art = new GameArt(
            new ArtResolver(_services.Paths), _services.Info, _services.Settings, _services.Paths,
            previews: true, isBusy: () => IsPlaying);
        _vm = new LauncherViewModel(model, _services.Settings, _services.Info, id => _art.For(id));
        Launcher.DataContext = _vm;
        _probe = new DiscProbe(_services.Emulator, _services.Paths, () => _services.Settings, BindingsFile);
        _pages = new Pages(_services, _art, Dialog, SaveSettings, ApplySettings, () =>
        {
            // Fetched once, at startup: a folder the user had just added would look empty
            // until the next launch. Rescan when the list changes, the way Options reopens.
            _library?.SetFolders(_services.ScanFolders());
            Task.Run(() => _library?.Rescan());
        }, Close);
        _pages.CaptureKey = got => BeginCapture(key: true, got);
        _pages.CapturePad = got => BeginCapture(key: false, got);
        _calibration = new CalibrationQueue(_services.Emulator, () => IsPlaying);
        // Restarting the 300 ms timer folds a burst of art changes into one Sync.
        _art.Changed += _ => Dispatcher.BeginInvoke(() => { _artSync.Stop(); _artSync.Start(); });
        _library.Changed += () => Dispatcher.BeginInvoke(OnLibraryChanged);

        await Task.Run(_library.Start);
        OnLibraryChanged();
        Loading.Visibility = Visibility.Collapsed;

        var last = _services.Settings.LastGame;             // come back to where you were
        if (last is not null)
        {
            model.SelectGame(last);                          // by game, not row — the library re-sorts between runs
            _vm.Sync();
        }

        // Only one thing is shown at startup, in this order: the catalog's problem, missing
        // emulator files, then the first-run dialog.
        if (problem is not null) _vm.ShowProblem(problem);
        else if (_services.Emulator.Missing.Count > 0)
            _vm.ShowProblem("ACE's emulator folder is missing: " + string.Join(", ", _services.Emulator.Missing));
        else if (!_services.Settings.FirstRunDone && _library.Entries.Count == 0)
        {
            // Marked done and saved before the dialog opens, so it appears once even if the
            // launcher is closed from it.
            _services.Settings.FirstRunDone = true;
            SaveSettings();
            Dialog.Open(_pages!.FirstRun());
        }

        OnSelectionChanged();
    }

    private string? VersionLabel(ScanFinding f)
    {
        var v = VideoFacts.Read(f.VideoPath);
        return v is null ? null : _services.Info.VersionLabel(f.GameId, v.Width, v.Height, v.Fps);
    }

    private void OnLibraryChanged()
    {
        if (_library is null || _vm is null) return;
        _art?.CheckAgain();
        _art?.Update(_library.Entries.Where(e => e.IsPlayable));
        _vm.Sync();
        _ = CheckDiscsAsync();
    }

    private async Task CheckDiscsAsync()
    {
        if (_library is null || _probe is null) return;
        var pending = _library.Entries.SelectMany(e => e.Versions)
            .Where(v => v.Target is not null && v.Playable).ToList();  // .ToList(): the awaits below let the library change under us
        foreach (var version in pending)
        {
            // The key is claimed before the await, so a second run started by another library
            // change skips discs that are already being checked.
            if (!_checked.Add(version.Key)) continue;            // once per disc per session
            var report = await _probe.CheckAsync(version.Target!);
            if (report.ShownWarning is { } warning)
            {
                var key = version.Key;
                // Warnings are set off the UI thread, like Start and Rescan.
                await Task.Run(() => _library.SetWarning(key, warning));
            }
            if (report.CalibrateArgs is { } build) _calibration?.Add(build);
        }
    }

    /// <summary>
    /// The options page's rebinding row. The next key anywhere in the launcher is captured
    /// instead of acted on — one shot, and captured in the window's preview phase so the
    /// arrows that are normally navigating don't navigate instead. Pad buttons likewise,
    /// through the console; it knows which ones exist, so an unplugged pad's button can't
    /// be bound to something that will never happen.
    /// </summary>
    private void BeginCapture(bool key, Action<string> got)
    {
        _vm?.ShowNote(key
            ? "Press the new key. Esc cancels."
            : "Press the new button. Esc cancels.");
        if (key)
        {
            // The capture clears itself before calling got, so got can start another capture.
            _keyCapture = name => { _keyCapture = null; _vm?.DismissBanner(); got(name); };
        }
        else
        {
            // This lambda stays in place until the pad reports a button; only that callback clears
            // it.
            _keyCapture = _ => _pads.CancelCapture();            // a key press cancels a pad capture
            _pads.CaptureNext(name => { _keyCapture = null; _vm?.DismissBanner(); got(name); });
        }
    }

    /// <summary>Which monitor this window is on, in ACE's own numbering.</summary>
    private int MonitorIndex()
    {
        var here = SysScreen.FromHandle(new WindowInteropHelper(this).Handle);
        // Primary first; OrderByDescending is stable, so the other screens keep their AllScreens
        // order.
        var screens = SysScreen.AllScreens.OrderByDescending(s => s.Primary).ToList();  // same list ACE enumerates
        // A screen that isn't found gives -1, which becomes 0, the primary.
        return Math.Max(0, screens.FindIndex(s => s.DeviceName == here.DeviceName));
    }

    /// <summary>Generates this game's bindings file, and returns null when there's no game-specific
    /// file to pass — so ACE keeps its own.</summary>
    private string? BindingsFile(PlayTarget target)
    {
        // One file, rewritten for whichever game is booting. A file per game piles up under
        // user\ with every game ever played, and nothing here knows when one can be thrown away.
        var path = Path.Combine(_services.Paths.User, "bindings.json");
        // The path is passed only when Write reports that it wrote a file.
        return Bindings.Write(path, _services.Settings, target.Game, target.SettingsKey, _catalog?.KeyNames, _catalog?.PadControls) ? path : null;
    }

    private void SaveSettings()
    {
        try { _services.Store.Save(_services.Settings); }                    // the disk can be full or gone
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _vm?.ShowProblem("ACE couldn't save its settings: " + ex.Message);
        }
    }

    /// <summary>Volumes take effect now, and the art comes or goes with the switch.</summary>
    private void ApplySettings()
    {
        ApplyFullScreen();
        _sounds.Volume = _services.Settings.MenuVolume;
        _sounds.Enabled = _services.Settings.MenuSounds;
        _clip.Volume = _services.Settings.ClipVolume;
        // Art is only checked again when downloading is switched on.
        if (_services.Settings.DownloadArt && _library is not null)
        {
            _art?.CheckAgain();
            _art?.Update(_library.Entries.Where(e => e.IsPlayable));
        }
        _vm?.Sync();
    }

    private void ToggleFullScreen()
    {
        _services.Settings.FullScreen = !_services.Settings.FullScreen;
        ApplyFullScreen();
        SaveSettings();
    }

    /// <summary>The window's style and state, matched to the setting.</summary>
    private void ApplyFullScreen()
    {
        var want = _services.Settings.WantsFullScreen();
        // A WindowStyle of None is the only record that full screen is on; a matching state
        // returns early and leaves the window alone.
        if (want == (WindowStyle == WindowStyle.None)) return;
        if (want)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Assigning Maximized to a window that is already maximised changes nothing, so it
            // goes through Normal to be maximised again with the borderless style.
            WindowState = System.Windows.WindowState.Normal;     // from maximised, skipping windowed
            WindowState = System.Windows.WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = System.Windows.WindowState.Normal;
        }
    }

    /// <summary>This game's settings, for this game — never for an entry without a catalog game,
    /// and never while the unsupported banner has focus.</summary>
    private void OpenGameSettings()
    {
        var entry = _vm?.Model.Selected;
        // A null _vm leaves entry null, so the return happens before _vm is dereferenced.
        if (entry?.Game is null || _vm!.UnsupportedFocused) return;
        Dialog.Open(_pages!.Game(entry, _vm.Model.VersionFor(entry)));
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Checked before key capture, so typing into a text box is never taken as a binding.
        if (Dialog.IsEditing) return;                            // the box gets its own typing and its own Enter
        if (_keyCapture is { } capture)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Esc hands back null, never a key name.
            capture(key == Key.Escape ? null! : Bindings.KeyName(key.ToString()));  // Esc: cancel, stay bound to what it was
            e.Handled = true;
            return;
        }
        if (OnInput(e.Key == Key.System ? e.SystemKey : e.Key)) e.Handled = true;
    }

    /// <summary>Everything the keyboard and the pad both do — one place, so a button and a key can't drift.</summary>
    private bool OnInput(Key key)
    {
        if (IsPlaying)                                       // only Escape means anything: stop the game
        {
            if (key == Key.Escape) _playing?.Cancel();
            return true;
        }
        // An open dialog takes every key, so the launcher behind it never moves.
        if (Dialog.IsOpen) return Dialog.HandleKey(key);

        // The move sound plays whether or not the launcher acts on the key.
        if (key is Key.Left or Key.Up or Key.Right or Key.Down or Key.PageUp or Key.PageDown) _sounds.Play(UiSound.Move);
        return Launcher.HandleKey(key);
    }

    private void OnSelectionChanged()
    {
        // Stopped first, so even a selection that returns early leaves no old clip playing.
        StopClip();                                          // the surface is shared with the game's list row
        var entry = _vm?.Model.Selected;
        if (entry is null || _vm!.UnsupportedFocused) return;   // unsupported titles have no clip: the banner and the art go
        _services.Settings.LastGame = entry.GameId;
        // StopClip has already stopped the delay timer, so each new selection restarts the
        // one-second wait. Scrolling through rows starts no clip until the selection rests.
        if (IsActive && !Dialog.IsOpen) _clipDelay.Start();
    }

    private void StartClip()
    {
        var entry = _vm?.Model.Selected;
        // Checked again because a second has passed since the selection: the window may have lost
        // focus or a game may have started.
        if (entry is null || !IsActive || IsPlaying || _vm!.UnsupportedFocused) return;
        if (_vm.Model.VersionFor(entry) is not { } version) return;  // nothing downloaded that plays this game

        var parts = _services.Info.For(entry.GameId, entry.Game!).ClipParts(FallbackClipSeconds, FallbackClipLength);

        var key = version.Key + string.Join(",", parts);     // the version and the cuts: change either, play again
        // StopClip clears _clipKey, so this only matches when StartClip runs again with no stop in
        // between.
        if (_clipKey == key) return;
        _clipKey = key;

        // The jacket art shows until FirstFrame reports a real frame.
        _vm.SnapShowing = false;
        Launcher.CurrentSnap.Content = _clip.Surface;                   // hand the surface back
        _clip.Play(version.VideoPath, version.AudioPath, parts);
    }

    private void StopClip()
    {
        _clipDelay.Stop();
        _clip.Stop();
        _clipKey = null;
        if (_vm is not null) _vm.SnapShowing = false;
        // A WPF element can have only one parent, so the surface must leave its old host before
        // StartClip can place it in CurrentSnap again.
        if (_clip.Surface.Parent is System.Windows.Controls.ContentControl h) h.Content = null;  // take it out of its host
    }

    private void PlayLog(string line)
    {
        try
        {
            Directory.CreateDirectory(_services.Paths.Logs);
            File.AppendAllText(Path.Combine(_services.Paths.Logs, "play.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }  // a log line that failed to write is not worth losing the launch
    }

    private async Task PlayAsync()
    {
        PlayLog($"Play pressed: playing={IsPlaying} selected={_vm?.Model.Selected?.GameId} banner={_vm?.BannerText}");
        if (IsPlaying || _vm is null || _probe is null) return;
        if (_vm.UnsupportedFocused) return;
        if (_vm.Model.Selected is not { } entry || _vm.Model.VersionFor(entry) is not { Target: { } target }) return;

        // Set before the first await, so a second Play press during the disc check is turned away
        // by IsPlaying.
        _starting = true;
        string? message = null;
        bool sdlStopped = false;                             // SDL's audio subsystem comes down while ACE is hidden behind a game
        var run = new CancellationTokenSource();
        try
        {
            _vm.DismissBanner();
            StopClip();                                      // the surface can't play under a launching game

            var probe = await _probe.CheckAsync(target);
            // Returning inside try still runs finally, which restores the window and shows this
            // message.
            if (!probe.Ok) { message = probe.Stderr.Length > 0 ? probe.Stderr : "ace couldn't start this game."; return; }

            _services.Settings.Games.TryGetValue(target.SettingsKey, out var game);
            var args = CommandBuilder.Build(target, game, _services.Settings, _services.Paths,
                false, false, MonitorIndex(), BindingsFile(target));
            // Saved before launch, so the settings the game ran with are on disk even if the
            // launcher never comes back.
            SaveSettings();                                  // what you launched with is what you now get
            // Until this point, keys are swallowed because IsPlaying is true, but Escape has no
            // run to cancel.
            _playing = run;

            if (probe.CalibrateArgs is { } calibrate)
            {
                // A version without its timing table builds it first, offscreen and with no
                // window timeout; the queue is told to drop it so it isn't built twice.
                _calibration?.Forget(calibrate);
                _vm.ShowNote($"Getting {entry.Title} ready for its first play. This takes about a minute and happens once. Esc stops it.");
                // The build runs offscreen, so there is no window to hide behind and the callback
                // does nothing.
                var readied = await new PlaySession(_services.Emulator) { WindowTimeout = TimeSpan.Zero }
                    .RunAsync(calibrate, () => { }, run.Token);
                PlayLog($"built timing table -> exit {readied.ExitCode} cancelled={readied.Cancelled}");
                // A cancelled build ends the attempt silently: message stays null, so no problem
                // banner appears.
                if (readied.Cancelled) return;
            }

            StopClip();
            // Pads and menu sounds let go of SDL before SDL itself stops. sdlStopped is set only
            // after the stop, so the finally block restarts only what was actually taken down.
            _pads.End();
            _sounds.Release();
            SdlLifetime.Stop();
            sdlStopped = true;
            // -1 lets any process take the foreground, since the game's process isn't known at
            // this point.
            AllowSetForegroundWindow(-1);                    // let the game take the foreground
            _vm.ShowNote("Starting the game. Esc stops it.");
            var result = await new PlaySession(_services.Emulator).RunAsync(args, () =>
            {
                // The session can call back after this run has ended or a newer one has begun;
                // hiding only while _playing is still this run keeps a late callback from hiding a
                // launcher that is already back.
                Dispatcher.BeginInvoke(() => { if (ReferenceEquals(_playing, run)) Hide(); });  // the window goes once there's a real game on screen
            }, run.Token);
            message = result.Message;
            PlayLog($"{ArgvQuote.Join(args)} -> exit {result.ExitCode} cancelled={result.Cancelled} {result.Stderr}");

            // Volume and full-screen choices made in the game's own settings are written back
            // here.
            if (result.Chosen is { } chosenSettings)
            {
                if (chosenSettings.Volume is { } v) _services.Settings.GameVolume = v;
                if (chosenSettings.FullScreen is { } f) _services.Settings.FullScreen = f;
                SaveSettings();
                ApplyFullScreen();                           // and it comes back the way you chose it
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            message = "ACE couldn't start the game: " + ex.Message;
        }
        finally
        {
            // The flags are cleared before Show and Activate, so the Activated handler and
            // OnSelectionChanged see the launcher as idle and can restart the clip.
            _playing = null;
            _starting = false;
            // Disposed only after _playing is null, so an Escape arriving through OnInput can
            // never cancel a disposed source.
            run.Dispose();
            // SDL and the pads come back only if they were taken down.
            if (sdlStopped) { SdlLifetime.Start(); _pads.Begin(); }
            Show();
            Activate();
            ApplySettings();                                 // volumes and art both — the switch may have changed while a game ran
            _vm.DismissBanner();
            _vm.Sync();
            if (message is not null) _vm.ShowProblem(message); // after the sync, so its caption wins the banner
            OnSelectionChanged();
        }
    }

    [DllImport("user32")] private static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// Brings the window back to the front, unless a game has the screen.
    /// </summary>
    public void BringForward()
    {
        if (IsPlaying) return;                               // a game has the screen; the banner can wait
        Show();
        if (WindowState == System.Windows.WindowState.Minimized) WindowState = System.Windows.WindowState.Normal;
        Activate();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The game is cancelled first. Pads and sounds are disposed before SDL stops, and settings
        // are saved last so the last selected game is kept.
        _playing?.Cancel();                                  // don't leave a game running behind us
        _calibration?.Dispose();
        StopClip();                                          // the shared surface must not outlive its decoder
        _pads.Dispose();
        _sounds.Dispose();
        SdlLifetime.Stop();
        _art?.Dispose();
        _library?.Dispose();
        SaveSettings();
        base.OnClosed(e);
    }
}
