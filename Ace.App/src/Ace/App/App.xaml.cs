using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Ace.Core.Catalog;
using Ace.Core.Library;
using Ace.Core.Settings;

namespace Ace.App;

public partial class App : Application
{
    private SingleInstance? _instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Last-ditch net: anything that somehow escapes the app's own try/catch
        // boundaries (event handlers are the classic gap) still gets a message box.
        DispatcherUnhandledException += (_, x) =>
        {
            MessageBox.Show(x.Exception.Message, "ACE", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the app running after the message box instead of
            // letting WPF terminate it.
            x.Handled = true;
        };

        StartArgs args = StartArgs.Parse(e.Args);

        // The main window doesn't exist yet when the first launch registers,
        // so a second launch's callback finds nothing and does nothing — fine,
        // because a first launch always has a window by the time anything can
        // plausibly call this.
        MainWindow? window = null;
        // BeginInvoke queues BringForward on the UI dispatcher whatever thread runs the callback.
        // The lambda reads the captured window variable when it runs, not when it is created.
        _instance = new SingleInstance(args.Instance, () => Dispatcher.BeginInvoke(() => window?.BringForward()));
        if (!_instance.IsFirst)
        {
            // Handed off to the running instance; don't build up a second UI.
            Shutdown();
            return;
        }

        window = new MainWindow(AppServices.Create(args));
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _instance?.Dispose();
        base.OnExit(e);
    }
}

/// <summary>Command line: --instance NAME --folder PATH.</summary>
public sealed record StartArgs(string? Instance, string? Emulator, string? Folder)
{
    public static StartArgs Parse(string[] args) => new(
        Instance: Arg(args, "--instance"),
        Emulator: null,
        Folder: Arg(args, "--folder"));

    private static string? Arg(string[] args, string name)
    {
        int index = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        // The value is the argument after the first match of the flag, compared ignoring case. A
        // flag that is missing or comes last gives null: ["--folder", "D:\Games"] gives
        // "D:\Games", and ["--folder"] gives null.
        return index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
    }
}

/// <summary>Everything the UI needs, gathered once at start.</summary>
public sealed class AppServices
{
    /// <summary>
    /// Used when the emulator can't be run or its game list can't be read: a
    /// catalog with no games, so nothing is ever shown as playable.
    /// </summary>
    private static readonly AceCatalog Empty = new(1, "", Array.Empty<CatalogGame>());

    private AppServices(StartArgs args, string appDir, AppPaths paths, SettingsStore store,
        Core.Settings.AceSettings settings, GameInfo info, Core.Emulator.EmulatorLocation emulator)
    {
        Args = args;
        AppDir = appDir;
        Paths = paths;
        Store = store;
        Settings = settings;
        Info = info;
        Emulator = emulator;
    }

    public StartArgs Args { get; }
    public string AppDir { get; }
    public AppPaths Paths { get; }
    public SettingsStore Store { get; }
    public Core.Settings.AceSettings Settings { get; }
    public GameInfo Info { get; }
    public Core.Emulator.EmulatorLocation Emulator { get; }

    public static AppServices Create(StartArgs args)
    {
        string appDir = AppContext.BaseDirectory;
        AppPaths paths = new(appDir, args.Instance);
        SettingsStore store = new(paths.SettingsFile);
        Core.Settings.AceSettings settings = store.Load();
        // --folder is a one-shot "open this now": add it if it's new.
        if (args.Folder is not null && !settings.Folders.Contains(args.Folder, StringComparer.OrdinalIgnoreCase))
            settings.Folders.Add(args.Folder);
        GameInfo info = GameInfo.Load(Path.Combine(appDir, "Data", "games.json"));
        Core.Emulator.EmulatorLocation emulator = Core.Emulator.EmulatorLocator.Find(appDir, settings.DevEmulator);
        return new AppServices(args, appDir, paths, store, settings, info, emulator);
    }

    /// <summary>The always-scanned Games folder plus whatever the user added.</summary>
    public string[] ScanFolders() =>
        new[] { Path.Combine(AppDir, "Games") }.Concat(Settings.Folders).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>
    /// Loads the emulator's catalog of games. Degrades to an empty catalog
    /// with a warning when the emulator can't be run or its list can't be read.
    /// </summary>
    public async Task<(AceCatalog Catalog, string? Warning)> LoadCatalogAsync()
    {
        if (!Emulator.CanRun)
            return (Empty,
                "ACE can't find its emulator (emulator\\ace.exe). Games can't start until it's back: reinstall ACE.");
        try
        {
            return (await CatalogLoader.LoadAsync(Emulator, Paths.Cache), null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception or ArgumentException or InvalidCastException)
        {
            return (Empty, $"ACE couldn't read the emulator's game list: {ex.Message}");
        }
    }
}
