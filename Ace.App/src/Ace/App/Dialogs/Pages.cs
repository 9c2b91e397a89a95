/*
 * Builds the pages for the app's dialogs: app settings, watched folders, removed games, one game's
 * options, key and button bindings, removal, and picking pictures from online databases. Each
 * public method returns a DialogPage whose row function is run again each time the dialog reloads,
 * so values are read fresh on every reload. Rows change the shared settings object, then call the
 * save callback and, where the change affects the running app, the settings, library or quit
 * callbacks passed to the constructor. The picture pages fetch web data in async void local
 * functions and redraw through ReloadIf, so late results only redraw the page they belong to.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Ace.App.Dialogs;

using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Ace.App.Art;
using Microsoft.Win32;

using Ace.Core.Art;
using Ace.Core.Catalog;
using Ace.Core.Library;
using Ace.Core.Play;
using Ace.Core.Settings;

/// <summary>
/// The pages of ACE's dialogs: its settings, one game's, removing a game, its pictures, and the
/// welcome for a fresh install. Each works out what to show and what choosing a row does.
/// </summary>
public sealed class Pages
{
    /// <summary>
    /// Volume change for one ◀ or ▶ press, as a fraction where 1.0 shows as 100%.
    /// </summary>
    private const double VolumeStep = 0.05;

    private readonly AppServices _s;
    private readonly GameArt _art;
    private readonly DialogView _dialog;
    private readonly Action _save;
    private readonly Action _applySettings;
    private readonly Action _libraryChanged;
    private readonly Action _quit;
    /// <summary>
    /// Whether game pages list advanced options; it is held on this object, so it carries over from
    /// one game's page to the next.
    /// </summary>
    private bool _advanced;

    public Pages(AppServices services, GameArt art, DialogView dialog, Action save,
        Action applySettings, Action libraryChanged, Action quit)
    {
        // The callbacks are only stored here and are run later by the rows.
        _s = services; _art = art; _dialog = dialog;
        _save = save; _applySettings = applySettings; _libraryChanged = libraryChanged; _quit = quit;
    }

    private AceSettings Settings => _s.Settings;
    private static string OnOff(bool on) => on ? "On" : "Off";
    /// <summary>
    /// Rounds to a whole percent, so 0.05 shows as "5%" and 1.5 as "150%".
    /// </summary>
    private static string Percent(double v) => ((int)Math.Round(v * 100)).ToString(CultureInfo.InvariantCulture) + "%";

    /// <summary>One volume step, kept inside its range.</summary>
    private static double Step(double v, int delta, double max) =>
        Math.Max(0.0, Math.Min(max, Math.Round(v + delta * VolumeStep, 2)));

    /// <summary>
    /// Choosing the row and pressing ◀ or ▶ both flip the value, so either direction toggles; each
    /// flip is saved and applied at once.
    /// </summary>
    private DialogRow Toggle(string label, Func<bool> get, Action<bool> set, string help = null) =>
        new(label, help, () => OnOff(get()),
            () => { set(!get()); _save(); _applySettings(); },
            _ => { set(!get()); _save(); _applySettings(); });

    /// <summary>
    /// Only ◀ ▶ changes a volume; Step clamps it to 0..max and rounds to two places so repeated
    /// steps don't drift, e.g. 0.95 + 0.05 gives 1.0, and one more step at a max of 1.0 stays 1.0.
    /// </summary>
    private DialogRow Volume(string label, Func<double> get, Action<double> set, double max = 1.0) =>
        new(label, null, () => Percent(get()),
            null, d => { set(Step(get(), d, max)); _save(); _applySettings(); });

    /// <summary>
    /// Game volume may go to 2.0 (200%), the other volumes only to 1.0.
    /// </summary>
    public DialogPage SettingsPage() => new("ACE settings", () =>
    {
        // The rows capture this settings object, so their getters and setters act on it when the
        // row is drawn or chosen.
        var s = Settings;
        return new List<DialogRow>
        {
            DialogRow.Heading("Games"),
            new("Watched folders", "Where ACE looks for games.",
                () => s.Folders.Count.ToString(CultureInfo.InvariantCulture), () => _dialog.Push(Folders())),
            new("Removed games", "Bring back a game or version you removed.",
                () => s.Removed.Count.ToString(CultureInfo.InvariantCulture), () => _dialog.Push(Removed())),

            DialogRow.Heading("Look"),
            new("View", "List or couch.",
                () => s.View == "couch" ? "Couch" : "List",
                () => ToggleView(), _ => ToggleView()),
            Toggle("Full screen", () => s.FullScreen, v => s.FullScreen = v),
            Toggle("CRT look", () => s.Crt, v => s.Crt = v,
                "Scanlines and curved glass on the menus. Games aren't affected."),

            DialogRow.Heading("Sound"),
            Volume("Game volume", () => s.GameVolume, v => s.GameVolume = v, 2.0),
            Volume("Menu volume", () => s.MenuVolume, v => s.MenuVolume = v),
            Volume("Preview clip volume", () => s.ClipVolume, v => s.ClipVolume = v),
            Toggle("Menu sounds", () => s.MenuSounds, v => s.MenuSounds = v),

            DialogRow.Heading("Art"),
            Toggle("Download game art", () => s.DownloadArt, v => s.DownloadArt = v,
                "Logos and flyers from the LaunchBox Games Database. Only a plain request for each picture is sent."),

            DialogRow.Heading(""),
            new("Quit ACE", null, null, _quit),
        };
    }, "Ⓑ / Esc back · Ⓐ / Enter choose · ◀ ▶ change");

    /// <summary>
    /// Any View value other than "couch" counts as the list view, so the first switch from it
    /// always goes to "couch".
    /// </summary>
    private void ToggleView()
    {
        Settings.View = Settings.View == "couch" ? "list" : "couch";
        _save();
        _applySettings();
    }

    /// <summary>
    /// Each watched folder is a row that removes it when chosen; the page then reloads without it.
    /// </summary>
    public DialogPage Folders() => new("Watched folders", () =>
    {
        var rows = new List<DialogRow>
        {
            new("Add a folder...", "ACE looks through it and everything inside.", null, AddFolder),
        };
        // The list is copied first, so the rows are built from a snapshot of the folders at reload
        // time.
        foreach (var folder in Settings.Folders.ToList())
            rows.Add(new DialogRow(folder, "Choose to stop watching it. Its files stay where they are.", null,
                () => { Settings.Folders.Remove(folder); _save(); _libraryChanged(); _dialog.Reload(); }));
        return rows;
    }, "Ⓑ / Esc back · Ⓐ / Enter choose · ◀ ▶ change");

    /// <summary>Ask for a folder and add it to the watched list.</summary>
    public void AddFolder()
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Choose a folder with your games",
            ShowNewFolderButton = false,
        };
        // Cancelling the folder picker returns before anything is saved or reloaded.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        // Paths differing only in letter case count as the same folder, so a duplicate is not
        // added, though the save and reloads still run.
        if (!Settings.Folders.Contains(dialog.SelectedPath, StringComparer.OrdinalIgnoreCase))
            Settings.Folders.Add(dialog.SelectedPath);
        // The library callback runs so the newly watched folder is looked through; the reload
        // refreshes whatever page is open.
        _save(); _libraryChanged(); _dialog.Reload();
    }

    /// <summary>
    /// Each row is a key from the removed list; choosing it takes the key out so the game or
    /// version shows again.
    /// </summary>
    public DialogPage Removed() => new("Removed games", () =>
    {
        // An empty list gets a single note row instead of an empty page.
        if (Settings.Removed.Count == 0) return new[] { DialogRow.Note("Nothing removed.") };
        return Settings.Removed.ToList().Select(key =>
            new DialogRow(key, "Choose to bring it back.", null,
                () => { Settings.Removed.Remove(key); _save(); _libraryChanged(); _dialog.Reload(); }))
            .ToList<DialogRow>();
    }, "Ⓑ / Esc back · Ⓐ / Enter choose · ◀ ▶ change");

    /// <summary>First launch: an empty shelf gets a one-step way to find games.</summary>
    public DialogPage FirstRun() => new("Welcome to ACE", () => new[]
    {
        DialogRow.Note("ACE plays laserdisc arcade games from your own files. Put them in the Games folder next to ACE, or point ACE at a folder you already have."),
        new DialogRow("Add a folder...", null, null, () => { AddFolder(); _dialog.CloseAll(); }),
        new DialogRow("Not now", null, null, _dialog.CloseAll),
    }, "Ⓐ / Enter choose");

    public DialogPage Quit() => new("Quit ACE?", () => new[]
    {
        new DialogRow("Cancel", null, null, _dialog.CloseAll),
        new DialogRow("Quit", null, null, _quit),
    }, "Ⓐ / Enter choose");

    /// <summary>
    /// Shows one note per game, its title followed by the reason it can't be played.
    /// </summary>
    public DialogPage Unsupported(IReadOnlyList<LibraryEntry> games, string heading) =>
        new(heading, () => games.Select(g => DialogRow.Note(g.Title + ": " + g.NotPlayableReason)).ToList<DialogRow>(),
            "Ⓑ / Esc back");

    /// <summary>
    /// The game's options are grouped as OptionEdit arranges them, followed by the fixed actions:
    /// advanced toggle, controls, pictures, reset and removal.
    /// </summary>
    public DialogPage Game(LibraryEntry entry, VersionChoice version) => new(entry.Title, () =>
    {
        var game = entry.Game;
        var settings = SettingsFor(entry.GameId);
        // With no version the key is empty, so reads and writes use that empty key for the
        // version-specific values.
        var versionKey = version?.Key ?? "";
        var rows = new List<DialogRow>();

        // Anything ACE knows about the game that the player should see first.
        foreach (var line in _s.Info.For(entry.GameId, game).Notes)
            rows.Add(DialogRow.Note(line));

        // Which options appear depends on the advanced toggle.
        foreach (var (group, options) in OptionEdit.PageFor(game, _advanced))
        {
            // Only the timing group is marked as belonging to this version.
            rows.Add(DialogRow.Heading(group.Id == CommandBuilder.TimingGroup ? group.Label + " (this version)" : group.Label));
            foreach (var option in options)
                rows.Add(OptionRow(option, settings, versionKey));
        }
        // The count includes the info notes, so this note appears only when there are neither
        // notes nor options.
        if (rows.Count == 0) rows.Add(DialogRow.Note("This game has no settings to show."));

        rows.Add(DialogRow.Heading(""));
        // Changing the toggle only flips the field and reloads; it isn't saved with the settings.
        rows.Add(Toggle("Show advanced settings", () => _advanced, v => { _advanced = v; _dialog.Reload(); }));
        // A game with actions that accepts a bindings option gets an editable bindings page;
        // otherwise a read-only list of its controls.
        rows.Add(game.Actions.Count > 0 && game.HasOption("--bindings")
            ? new DialogRow("Keys and buttons", null, null, () => _dialog.Push(BindingsPage(game, settings)))
            : new DialogRow("Controls", null, null, () => _dialog.Push(Controls(game))));
        rows.Add(new DialogRow("Pictures", "The cover, flyer, logo and marquee: pick others from the LaunchBox Games Database.",
            null, () => _dialog.Push(Pictures(entry))));
        // Clears all of the game's shared values but only the current version's own values, so
        // other versions keep theirs.
        rows.Add(new DialogRow("Reset to defaults", null, null,
            () => { settings.Values.Clear(); settings.VersionValues.Remove(versionKey); _save(); _dialog.Reload(); }));
        // A separate version can be removed only when there is more than one and one is selected.
        if (entry.Versions.Count > 1 && version is not null)
            rows.Add(new DialogRow("Remove this version", null, null, () => _dialog.Push(Remove(entry, version))));
        rows.Add(new DialogRow("Remove this game", null, null, () => _dialog.Push(Remove(entry, null))));
        return rows;
    }, "Ⓑ / Esc back · Ⓐ / Enter choose · ◀ ▶ change");

    /// <summary>
    /// A game without settings gets a fresh entry stored in the settings at once, so the rows edit
    /// the same object that is later saved.
    /// </summary>
    private GameSettings SettingsFor(string id)
    {
        if (!Settings.Games.TryGetValue(id, out var settings))
            Settings.Games[id] = settings = new GameSettings();
        return settings;
    }

    /// <summary>
    /// A null value means nothing is stored: a bool default shows as On or Off, no default shows as
    /// "Auto", and anything else as invariant text.
    /// </summary>
    public static string Show(object? value, CatalogOption option)
    {
        if (value is null)
            return option.Default is bool b ? OnOff(b) : option.Default is null ? "Auto"
                :Convert.ToString(option.Default, CultureInfo.InvariantCulture) ?? "";
        return value is bool on ? OnOff(on) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// The stored value wins over the default; used to match the current value against an option's
    /// allowed values.
    /// </summary>
    private static string RawValue(object? stored, CatalogOption option) =>
        Convert.ToString(stored ?? option.Default, CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// The row built depends on the kind of control OptionEdit picks for the option; every kind
    /// reads its value through OptionEdit.Read with the version key.
    /// </summary>
    private DialogRow OptionRow(CatalogOption option, GameSettings game, string versionKey)
    {
        // The default's note is added to the help only when the option has no default.
        var help = option.Help + (option.Default is null && option.DefaultNote is not null ? " " + option.DefaultNote : "");
        // Number rows take both ◀ ▶ steps and typed text, and blank text is passed through
        // untouched so ApplyOption clears the value; file and folder rows only open a picker.
        return OptionEdit.ControlKind(option) switch
        {
            OptionControl.Toggle => new DialogRow(option.Label, help,
                () => Show(OptionEdit.Read(game, option, versionKey), option),
                () => ToggleRow(game, option, versionKey),
                _ => ToggleRow(game, option, versionKey)),
            OptionControl.Choice => new DialogRow(option.Label, help,
                () => option.LabelOf(RawValue(OptionEdit.Read(game, option, versionKey), option)),
                () => Cycle(game, option, versionKey, 1),
                d => Cycle(game, option, versionKey, d)),
            OptionControl.Number => new DialogRow(option.Label, help,
                () => Show(OptionEdit.Read(game, option, versionKey), option),
                null,
                d => Spin(game, option, versionKey, d),
                text => ApplyOption(game, option, versionKey, text.Trim().Length == 0 ? text : ParseNumber(option, text)),
                () => Show(OptionEdit.Read(game, option, versionKey), option)), // the editor box shows the plain number
            OptionControl.File => new DialogRow(option.Label, help,
                () => Show(OptionEdit.Read(game, option, versionKey), option),
                () => PickFile(game, option, versionKey), null, null),
            OptionControl.Folder => new DialogRow(option.Label, help,
                () => Show(OptionEdit.Read(game, option, versionKey), option),
                () => PickFolder(game, option, versionKey), null, null),
            _ => new DialogRow(option.Label, help,
                () => Show(OptionEdit.Read(game, option, versionKey), option), null, null,
                text => ApplyOption(game, option, versionKey, text),
                () => Show(OptionEdit.Read(game, option, versionKey), option)),
        };
    }

    /// <summary>
    /// Store a value for the option, or clear it when the text is blank. Returns what is wrong
    /// with the value, or null once it is stored.
    /// </summary>
    private string? ApplyOption(GameSettings game, CatalogOption option, string versionKey, object value)
    {
        // Blank text clears the stored value, so the option falls back to its default and shows
        // that again.
        if (value is string text && text.Trim().Length == 0)
        {
            OptionEdit.Clear(game, option, versionKey);
            _save();
            return null;
        }
        // A validation failure returns its message without storing or saving anything.
        var error = OptionEdit.Validate(option, value);
        if (error is not null) return error;
        OptionEdit.Store(game, option, versionKey, value);
        _save();
        return null;
    }

    /// <summary>True/false is stored as a bool, the way the catalog's defaults are.</summary>
    private void ToggleRow(GameSettings game, CatalogOption option, string versionKey)
    {
        // With nothing stored, the flip starts from a bool default, or from false when there is
        // none; a stored non-bool value also counts as nothing stored.
        var stored = OptionEdit.Read(game, option, versionKey) as bool?;
        ApplyOption(game, option, versionKey, !(stored ?? (option.Default as bool? ?? false)));
    }

    /// <summary>Move to the next or previous of the option's allowed values, wrapping round.</summary>
    private void Cycle(GameSettings game, CatalogOption option, string versionKey, int delta)
    {
        // An option with no allowed list can't be cycled, and the press does nothing.
        var allowed = option.Allowed ?? Array.Empty<string>();
        if (allowed.Count == 0) return;
        var now = RawValue(OptionEdit.Read(game, option, versionKey), option);
        // Matching ignores letter case; a value that isn't in the list gives index -1, so one step
        // forward lands on the first value.
        var index = allowed.ToList().FindIndex(a => string.Equals(a, now, StringComparison.OrdinalIgnoreCase));
        // Adding the count keeps a step back from the first value in range: with 3 values at index
        // 0 and delta -1, (0 - 1 + 3) % 3 gives 2, the last.
        ApplyOption(game, option, versionKey, allowed[(index + delta + allowed.Count) % allowed.Count]);
    }

    /// <summary>One step up or down: a whole number, a twentieth of the range, or a tenth.</summary>
    private void Spin(GameSettings game, CatalogOption option, string versionKey, int delta)
    {
        // The shown text is parsed back, so a stored value or a numeric default is used; "Auto" or
        // other non-numbers start from the minimum, or 0 when there is none.
        var now = double.TryParse(Show(OptionEdit.Read(game, option, versionKey), option), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var shown) ? shown : option.Min ?? 0;
        // Ints step by 1; a float with both bounds steps by a twentieth of its range, e.g. 0 to 2
        // gives 0.1; a float missing a bound steps by 0.1.
        var step = option.Type == "int" ? 1.0
            : option.Min.HasValue && option.Max.HasValue ? (option.Max.Value - option.Min.Value) / 20 : 0.1;
        // Example: at 1.95 with a range of 0 to 2, one step up gives 2.05, which the max check
        // below brings back to 2.
        var next = now + delta * step;
        if (option.Min is double min && next < min) next = min;
        if (option.Max is double max && next > max) next = max;
        // Ints are stored as rounded whole numbers and floats rounded to three places, so steps
        // don't add up float error.
        ApplyOption(game, option, versionKey, option.Type == "int" ? (object)(int)Math.Round(next) : Math.Round(next, 3));
    }

    private void PickFile(GameSettings game, CatalogOption option, string versionKey)
    {
        // Choosing a file stores its full path; cancelling changes nothing.
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = option.Label };
        if (dialog.ShowDialog() == true)
            ApplyOption(game, option, versionKey, dialog.FileName);
    }

    private void PickFolder(GameSettings game, CatalogOption option, string versionKey)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog { Description = option.Label };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            ApplyOption(game, option, versionKey, dialog.SelectedPath);
    }

    /// <summary>A typed number is kept as an int or a double, as the option's type says.</summary>
    private static object? ParseNumber(CatalogOption option, string text)
    {
        // Surrounding spaces are ignored, so " 12 " for an int option is stored as 12.
        if (option.Type == "int" && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
            return whole;
        if (option.Type == "float" && double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction))
            return fraction;
        // Text that fails to parse, or an option of another type, is passed on as the string, e.g.
        // "1.5" for an int option.
        return text; // not a number yet: let Validate say what a number is
    }

    /// <summary>
    /// Takes the next key press and passes its name on, or null if there is none. While it's
    /// unset, the Key rows do nothing.
    /// </summary>
    public Action<Action<string>>? CaptureKey { get; set; }

    /// <summary>Takes a pad button the way <see cref="CaptureKey"/> takes a key.</summary>
    public Action<Action<string>>? CapturePad { get; set; }

    /// <summary>
    /// Each action gets a key row and a pad row; a stored list overrides the action's defaults, and
    /// several entries show comma-separated.
    /// </summary>
    public DialogPage BindingsPage(CatalogGame game, GameSettings settings) => new($"Keys and buttons: {game.Title}", () =>
    {
        var rows = new List<DialogRow>();
        foreach (var action in game.Actions)
        {
            rows.Add(DialogRow.Heading(action.Label));
            rows.Add(new DialogRow("Key", "Choose, then press the new key.",
                () => string.Join(", ", settings.Keys.TryGetValue(action.Id, out var keys) ? keys : action.DefaultKeys.ToList()),
                () => CaptureKey?.Invoke(name =>
                {
                    // A captured key replaces the whole list with that one key, so any extra
                    // defaults are dropped.
                    if (name is null) return;                       // the press went nowhere: keep the old key
                    settings.Keys[action.Id] = new List<string> { name };
                    _save();
                    _dialog.Reload();
                })));
            rows.Add(new DialogRow("Pad", "Choose, then press the new button.",
                () => string.Join(", ", settings.Pads.TryGetValue(action.Id, out var pads) ? pads : action.DefaultPads.ToList()),
                () => CapturePad?.Invoke(name =>
                {
                    // The pad row follows the same rules as the key row: a null name keeps the old
                    // buttons.
                    if (name is null) return;
                    settings.Pads[action.Id] = new List<string> { name };
                    _save();
                    _dialog.Reload();
                })));
        }
        rows.Add(DialogRow.Heading(""));
        // Clearing both dictionaries brings back every action's default keys and buttons.
        rows.Add(new DialogRow("Reset keys and buttons", null, null,
            () => { settings.Keys.Clear(); settings.Pads.Clear(); _save(); _dialog.Reload(); }));
        return rows;
    }, "Ⓑ / Esc back · Ⓐ / Enter choose · ◀ ▶ change");

    /// <summary>
    /// Read-only: each control becomes a note row showing its keyboard and pad inputs.
    /// </summary>
    public DialogPage Controls(CatalogGame game) => new($"Controls: {game.Title}", () =>
    {
        var rows = new List<DialogRow>();
        foreach (var control in game.Controls)
        {
            // Empty entries are skipped, so a control with only a key shows no separator.
            var keys = string.Join(" · ", new[] { control.Keyboard, control.Gamepad }.Where(x => !string.IsNullOrEmpty(x)));
            rows.Add(new DialogRow(control.Action, null, () => keys, null) { IsNote = true });
        }
        return rows.Count == 0 ? new[] { DialogRow.Note("The emulator lists no controls for this game.") } : rows;
    }, "Ⓑ / Esc back");

    /// <summary>
    /// The title names the version when one is being removed, otherwise just the game.
    /// </summary>
    public DialogPage Remove(LibraryEntry entry, VersionChoice? version)
    {
        var what = version is null ? entry.Title : $"{entry.Title} ({version.Label})";
        return new DialogPage($"Remove {what}?", () => new[]
        {
            DialogRow.Note("You can bring it back from Removed games in Settings. Your files stay where they are unless you choose otherwise."),
            new DialogRow("Cancel", null, null, _dialog.Pop),
            new DialogRow("Remove from the list", null, null, () => DoRemove(entry, version, recycle: false)),
            new DialogRow("Remove and move its files to the Recycle Bin", null, null, () => DoRemove(entry, version, recycle: true)),
        }, "Ⓐ / Enter choose");
    }

    private void DoRemove(LibraryEntry entry, VersionChoice? version, bool recycle)
    {
        // The removed list holds either the version's key or the game id, and the Removed page
        // offers it back from there.
        Settings.Removed.Add(version?.Key ?? entry.GameId);
        var blocked = false;
        if (recycle)
            foreach (var v in version is not null ? new[] { version } : entry.Versions.ToArray())
                blocked |= !RecycleVersion(v);
        _save();
        _libraryChanged();
        _dialog.CloseAll();
        // When files stayed in place, the settings callback also runs after the dialogs close.
        if (blocked) _applySettings();
    }

    /// <summary>Move a version's files to the Recycle Bin. Returns false if any file stayed put.</summary>
    private static bool RecycleVersion(VersionChoice v)
    {
        var blocked = false;
        // The candidates are the version's key, its video and audio, and a .dat file beside the
        // video; nulls and missing files are dropped, and a path listed twice in different case is
        // tried once.
        foreach (var file in new[] { v.Key, v.VideoPath, v.AudioPath, Path.ChangeExtension(v.VideoPath, ".dat") }
            .OfType<string>().Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // Only error dialogs are shown; if the user cancels one, the resulting
                // OperationCanceledException counts as a file that stayed.
                Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file,
                    Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs,
                    Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or OperationCanceledException)
            {
                blocked = true;
            }
        }
        // True only when every existing file was sent to the Recycle Bin.
        return !blocked;
    }

    /// <summary>
    /// The local functions share query, hits, status and page, so a search updates what the next
    /// reload of Rows draws.
    /// </summary>
    public DialogPage Pictures(LibraryEntry entry)
    {
        var resolver = _art.Resolver;
        var query = entry.Title;                              // the words to look the game up by
        // An empty name hides the button that shows the database's pictures.
        var mame = _s.Info.MameName(entry.GameId) ?? "";      // the short name to look up at the Arcade Database
        var status = "";
        IReadOnlyList<SearchHit> hits = Array.Empty<SearchHit>();
        var images = new ImageCache();
        // Assigned before the first search runs, so the ReloadIf calls always have the page to
        // compare with.
        DialogPage? page = null;

        // Clears the old hits and shows a searching note before waiting, so stale results never
        // sit under a new query.
        async void Search(string text)
        {
            query = text.Trim();
            hits = Array.Empty<SearchHit>();
            status = "Searching...";
            // ReloadIf redraws only when this page is the one showing, so a search that ends after
            // the user left does nothing visible.
            _dialog.ReloadIf(page!);
            try
            {
                hits = LaunchBoxScraper.Search(await _art.GetTextAsync(LaunchBoxScraper.SearchUrl(query)));
                status = hits.Count == 0 ? "Nothing found. Try fewer or other words." : "";
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // Network failures and timeouts become a status note instead of an exception.
                status = "The LaunchBox site didn't answer. Check the connection and search again.";
            }
            _dialog.ReloadIf(page!);
        }

        IReadOnlyList<DialogRow> Rows()
        {
            var rows = new List<DialogRow> { DialogRow.Heading("In use") };
            foreach (var (kind, label) in PictureKinds)
            {
                // A row can be chosen only when the player picked that picture; choosing forgets
                // it, so the default picture is used again.
                bool chosen = resolver.IsChosen(entry.GameId, kind);
                rows.Add(new DialogRow(label, chosen ? "Choose to go back to ACE's picture." : null,
                    () => resolver.Find(entry.GameId, kind) is null
                        ? kind == "cover" ? "None, the shelf shows the flyer" : "None"
                        : resolver.IsChosen(entry.GameId, kind) ? "Yours · Ⓐ use ACE's" : "ACE's",
                    chosen ? () => { resolver.Forget(entry.GameId, kind); _art.Reload(entry); _dialog.Reload(); } : null)
                { PictureSource = () => images.File(resolver.Find(entry.GameId, kind)) });
            }

            rows.Add(DialogRow.Heading("Pick from the LaunchBox Games Database"));
            // Typing here starts a search; blank text returns a message to show and starts
            // nothing.
            rows.Add(new DialogRow("Search for", "Choose to type other words.", () => query, null,
                null, text =>
                {
                    if (text.Trim().Length == 0) return "Type a game's name.";
                    Search(text);
                    return null;
                },
                () => query));
            // The status note sits between the search row and the hits, and is left out when
            // empty.
            if (status.Length > 0) rows.Add(DialogRow.Note(status));
            foreach (var hit in hits)
                rows.Add(new DialogRow(hit.Title, null, () => hit.Platform,
                    () => _dialog.Push(PicturesFrom(entry, $"{hit.Title} ({hit.Platform})",
                        async () => LaunchBoxScraper.Pictures(await _art.GetTextAsync($"{LaunchBoxScraper.Site}{hit.Page}"), hit.Title))))
                { PictureSource = () => images.Web(hit.Picture) });

            rows.Add(DialogRow.Heading("Pick from the Arcade Database"));
            // Editing only stores the trimmed name; the next reload adds or removes the button
            // below.
            rows.Add(new DialogRow("MAME name", "The short name MAME knows the game by, such as dlair. Choose to type another.",
                () => mame.Length > 0 ? mame : "not known", null, null,
                text => { mame = text.Trim(); return null; }, () => mame));
            if (mame.Length > 0)
                rows.Add(new DialogRow("Show its pictures", null, null,
                    () => _dialog.Push(PicturesFrom(entry, $"Arcade Database: {mame}", async () =>
                    {
                        // A page that can't be parsed gives null, which becomes an empty list and
                        // so the no-pictures note.
                        return ArcadeDatabase.Parse(await _art.GetTextAsync(ArcadeDatabase.QueryUrl(mame)))?.Pictures
                            ?? Array.Empty<PagePicture>();
                    }))));
            return rows;
        }

        page = new DialogPage("Pictures: " + entry.Title, Rows, "Ⓑ / Esc back · Ⓐ / Enter choose · ◀ ▶ change");
        // Search is async void, so it returns at its first await and the page is returned with the
        // searching note already set.
        Search(query); // the title is already filled in, so open with its results rather than an empty box
        return page;
    }

    /// <summary>
    /// The pictures a database page offers for a game, a row for each kind, that Ⓐ uses as the
    /// game's own. <paramref name="fetch"/> gets them.
    /// </summary>
    private DialogPage PicturesFrom(LibraryEntry entry, string heading,
        Func<Task<IReadOnlyList<PagePicture>>> fetch)
    {
        // Like Pictures, the local functions share pictures, status, choice and saved, and Rows
        // reads them on each reload.
        var resolver = _art.Resolver;
        IReadOnlyList<PagePicture>? pictures = null;
        var status = "Loading its pictures...";
        DialogPage? page = null;
        // Each kind starts at its first choice.
        var choice = PictureKinds.ToDictionary(k => k.Kind, _ => 0);
        // Per-kind status text shown in place of the choice count while a picture is being fetched
        // or after it was used.
        var saved = new Dictionary<string, string>();
        var images = new ImageCache();

        // Network, timeout and parse failures each set a status note; the page then shows that
        // note in place of rows.
        async void Load()
        {
            try
            {
                pictures = await fetch();
                status = pictures.Count == 0 ? "No pictures there for this game." : "";
            }
            catch (HttpRequestException) { status = "The site didn't answer. Go back and try again."; }
            catch (TaskCanceledException) { status = "The site didn't answer. Go back and try again."; }
            catch (Exception ex) when (ex is ArgumentException or InvalidCastException or FormatException)
            { status = "The site's answer couldn't be read."; }
            // Redraws only if this page is still the one showing.
            _dialog.ReloadIf(page!);
        }

        async void Save(string kind, PagePicture picture)
        {
            // The row shows progress before the download starts.
            saved[kind] = "Getting it...";
            _dialog.ReloadIf(page!);
            try
            {
                // The downloaded bytes are saved with their URL, then the game's art reloads so
                // the new picture shows elsewhere in the app.
                resolver.Save(entry.GameId, kind, await _art.GetBytesAsync(picture.Url), picture.Url);
                saved[kind] = "✓ In use";
                _art.Reload(entry);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
            { saved[kind] = "Couldn't get it"; }
            _dialog.ReloadIf(page!);
        }

        IReadOnlyList<DialogRow> Rows()
        {
            // Until pictures arrive, or when there are none, the page is just the status note.
            if (pictures is null || pictures.Count == 0) return new[] { DialogRow.Note(status) };

            var rows = new List<DialogRow>
            {
                DialogRow.Note("◀ ▶ shows each picture there, Ⓐ uses it as " + $"{entry.Title}'s. The pictures of each kind come first."),
            };
            foreach (var (k, label) in PictureKinds)
            {
                // Choices are worked out per kind from the one fetched list; the choice index for
                // that kind picks among them.
                var choices = LaunchBoxScraper.ChoicesFor(pictures, k);
                PagePicture Current() => choices[choice[k]];
                // The row text is the saved status when there is one, otherwise its position, e.g.
                // "2 of 3 · name"; ◀ ▶ wraps round and clears the saved status.
                rows.Add(new DialogRow(label, null,
                    () => saved.TryGetValue(k, out var s) && s.Length > 0 ? s
                        : $"{choice[k] + 1} of {choices.Count} · {Current().Name}" + (Current().Note.Length > 0 ? " · " + Current().Note : ""),
                    () => Save(k, Current()),
                    d => { choice[k] = (choice[k] + d + choices.Count) % choices.Count; saved.Remove(k); })
                {
                    // Each row previews its current choice, so stepping through choices also
                    // changes the picture shown.
                    PictureSource = () => images.Web(Current().Preview),
                });
            }
            return rows;
        }

        page = new DialogPage(heading, Rows, "Ⓑ / Esc back · ◀ ▶ another picture · Ⓐ / Enter use it");
        Load();
        return page;
    }

    /// <summary>The kinds of picture a game has, with their row labels.</summary>
    private static readonly (string Kind, string Label)[] PictureKinds =
    {
        ("cover", "Cover"), ("flyer", "Flyer"), ("logo", "Logo"), ("marquee", "Marquee"),
    };

    /// <summary>
    /// Loads each picture once, at roughly the size the list draws it. The file behind a
    /// choice takes part in its key too, so saving over it shows at once rather than from a
    /// stale decode.
    /// </summary>
    private sealed class ImageCache
    {
        /// <summary>
        /// Failed loads are stored as null too, so a bad URL or file isn't tried again for as long
        /// as the page holds the cache.
        /// </summary>
        private readonly Dictionary<string, ImageSource?> _made = new(StringComparer.OrdinalIgnoreCase);

        public ImageSource? Web(string? url) => url is null ? null : Get(url, () => Make(new Uri(url), BitmapCacheOption.Default));

        /// <summary>
        /// The file's last-write time is part of the key, so a file saved over gets a new key and
        /// is decoded again.
        /// </summary>
        public ImageSource? File(string? path) => path is null ? null
            : Get(path + "|" + System.IO.File.GetLastWriteTimeUtc(path).Ticks, () => Make(new Uri(path), BitmapCacheOption.OnLoad));

        /// <summary>
        /// Returns the cached result, or makes one and stores it under the key.
        /// </summary>
        private ImageSource? Get(string key, Func<ImageSource?> make) =>
            _made.TryGetValue(key, out var cached) ? cached : _made[key] = make();

        /// <summary>
        /// OnLoad reads the file and closes it at once; a web picture loads as it comes.
        /// DecodePixelHeight keeps each picture at about the size the list draws it.
        /// </summary>
        private static ImageSource? Make(Uri uri, BitmapCacheOption cache)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = cache;
                // IgnoreImageCache keeps WPF's own cache for the same URI from handing back an
                // older decode.
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache | BitmapCreateOptions.IgnoreColorProfile;
                // Decoding at 168 pixels high keeps memory low; the width scales to match.
                bitmap.DecodePixelHeight = 168;
                bitmap.UriSource = uri;
                bitmap.EndInit();
                return bitmap;
            }
            catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or UriFormatException or FileFormatException)
            { return null; }
        }
    }
}
