/*
 * Builds, once, the ordered list of every command-line option and answers lookups of an option by
 * its name or alias. The list is produced by small factory methods, one for each kind of value.
 * Each factory fills an OptionSpec and wraps the caller's setter in an Apply delegate that
 * receives the raw argument text. Where the kind needs it, Apply parses that text (double, int,
 * hex byte or WxH) and then writes the result into AppOptions. Limits, patterns, allowed words and
 * extra checks are only stored on the spec for other code to enforce. Find reads from a
 * case-insensitive dictionary that is filled from All on first use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RennoRex.Boards.Lair;
using RennoRex.Machine;

namespace RennoRex.App.Cli;

/// <summary>
/// Static table of all command line options.
/// </summary>
public static class OptionTable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// These arrays, and the literal ones below, are shared by reference. Every spec built with one
    /// of them holds the same array instance. static readonly protects only the reference, so
    /// writing into an element would change the Games of all those options at once.
    /// </summary>
    private static readonly string[] AllGames = GameIds.All;
    /// <summary>
    /// RomGames tags the options that belong to the games in GameIds.Rom. Among them are --roms,
    /// --window-size, --fps, --disc-stereo, --disc-fold-gain, --cpu-mhz, --boot-speed,
    /// --no-fast-boot, and the --frame-offset and --frame-scale mapping from disc frame to file
    /// picture. An option's Games list is the set of game ids it belongs to. Which ids this list
    /// holds is decided by GameIds, so adding a game there widens all of these options at once.
    /// </summary>
    private static readonly string[] RomGames = GameIds.Rom;
    /// <summary>
    /// Family tags the options of the games in GameIds.LairFamily. These are the --joystick wiring,
    /// the --hud placement of the LED digits, and the step-timing group --no-step-calibration,
    /// --no-clip-freeze and --calibrate. Those three flags all concern the per-step timing table,
    /// so they carry the same Games list and appear for the same games.
    /// </summary>
    private static readonly string[] Family = GameIds.LairFamily;
    /// <summary>
    /// Singe is the one-id list for options tagged only with "singe": --script, --root,
    /// --allow-game-writes, --swap-disc-channels, --no-swap-disc-channels, --disc-gain, --lua-dir
    /// and --ttf-dir. The two swap flags share this list and write the same SwapDiscChannels field
    /// with opposite values. Whichever of them Apply runs last sets the result.
    /// </summary>
    private static readonly string[] Singe = { "singe" };
    /// <summary>
    /// Firefox tags the Firefox-only options: its sound CPU and speech settings, the field-based
    /// search timings, the picture and layer options, --stick-throw, --unlimited, --wav-out and
    /// --overlay-window. --squelch uses this list while --no-squelch uses RomGamesButFirefox, so
    /// the two squelch flags never belong to the same game. --irq-hz, --dip-a, --dip-b and
    /// LairAceCobraFirefox spell "firefox" in their own arrays, so those options do not show up as
    /// uses of this field.
    /// </summary>
    private static readonly string[] Firefox = { "firefox" };
    /// <summary>
    /// Cobra holds three ids, so every option tagged with it applies to all three games. It is used
    /// by --sound-nmi-hz, --frame-bias, --baud and the tile and sprite options --palette-variant,
    /// --sprite-layout, --layer-c, --sprite-offset and --sprite-swapped. CliffCobra and
    /// LairAceCobraFirefox repeat these three ids in their own literals instead of referring to
    /// this array.
    /// </summary>
    private static readonly string[] Cobra = { "cobra", "roadblaster", "bega" };
    /// <summary>
    /// Badlands tags the options of that one game: --shoot-sign, --hit-replay, --firq-lines,
    /// --psg-volume, --tone-levels and --psg-mhz. All of these except --shoot-sign are in the
    /// "audio" group, while --shoot-sign is in "advanced". The group is only a help heading and
    /// does not change which game an option belongs to.
    /// </summary>
    private static readonly string[] Badlands = { "badlands" };
    /// <summary>
    /// Esh is used by exactly one option in this table, the --interlace enum, whose default is
    /// "on".
    /// </summary>
    private static readonly string[] Esh = { "esh" };
    /// <summary>
    /// Cliff is used only by the four options that Bank builds, --bank0 to --bank3. Other Cliff
    /// Hanger options use ScoreGames or CliffCobra, or take their Games from GameSettings through
    /// Setting.
    /// </summary>
    private static readonly string[] Cliff = { "cliff" };
    /// <summary>
    /// This array is Cliff plus every member of Cobra, spelled out a second time. If Cobra gains or
    /// loses a game, change this array to match.
    /// </summary>
    private static readonly string[] CliffCobra = { "cliff", "cobra", "roadblaster", "bega" };
    /// <summary>
    /// This array lists eleven game ids.
    /// </summary>
    private static readonly string[] RomGamesButFirefox =
        { "lair", "ace", "cliff", "cobra", "sdq", "roadblaster", "badlands", "bega", "esh", "interstellar", "mach3" };
    /// <summary>
    /// This array includes roadblaster and bega, the other members of Cobra, besides the four games
    /// in its name.
    /// </summary>
    private static readonly string[] LairAceCobraFirefox = { "lair", "ace", "cobra", "firefox", "roadblaster", "bega" };
    /// <summary>
    /// These are the games that keep a high-score file. It is used by --nvram-file and
    /// --no-save-scores, and it matches the games named in their help and details.
    /// </summary>
    private static readonly string[] ScoreGames = { "cliff", "cobra", "firefox" };
    /// <summary>
    /// Shared details text for --dip-a and --dip-b.
    /// </summary>
    private const string RawDipDetails =
        "Sets the whole byte and wins over the game settings (--lives, --coinage, --free-play, ...) " +
        "that use bits of it: those are then ignored. Without it the byte is the game's default with " +
        "the given settings applied.";

    /// <summary>All options in help order.</summary>
    public static IReadOnlyList<OptionSpec> All { get; } = Build();

    /// <summary>
    /// The lookup is built on the first Find, by which time All is complete. Dictionary.Add throws
    /// on a repeated key, so a name or alias used twice anywhere in the table makes that first Find
    /// fail. Lazy with its default mode caches that exception, so every later Find fails the same
    /// way.
    /// </summary>
    private static readonly Lazy<Dictionary<string, OptionSpec>> Index = new(() =>
    {
        // Matching ignores case, so "--FullScreen" finds --fullscreen. It also means two names
        // that differ only in case count as the same key and collide.
        var d = new Dictionary<string, OptionSpec>(StringComparer.OrdinalIgnoreCase);
        // The primary name and each alias are keys for the same spec instance. For example,
        // --tick-hz and --irq-hz return the same object.
        foreach (var spec in All)
            foreach (var name in spec.AllNames)
                d.Add(name, spec);
        // The finished dictionary becomes Index.Value and is only read after this point: Find
        // calls TryGetValue on it and never adds or removes an entry. For example, "--PALETTE",
        // "--palette" and "--palette-variant" all give the same spec. An unknown string such as
        // "--nope" gives null, not an exception. Three entries of the table declare an alias:
        // --tick-hz, --palette and --unlimited-fuel-timer. Lazy's default mode is thread-safe, so
        // two threads calling Find for the first time still build the dictionary only once.
        return d;
    });

    /// <summary>The option with this name or alias, or null.</summary>
    public static OptionSpec? Find(string name)
        => Index.Value.TryGetValue(name, out var s) ? s : null;

    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point, an exponent and surrounding white space,
    /// but no thousands separators. A malformed value throws FormatException. No range is checked
    /// here; the Min and Max of the spec are stored beside the value, not applied by this method.
    /// </summary>
    private static double D(string v) => double.Parse(v, NumberStyles.Float, Inv);
    /// <summary>
    /// This accepts only whole numbers in the invariant culture. "1.5" throws FormatException, and
    /// a value outside the int range throws OverflowException.
    /// </summary>
    private static int I(string v) => int.Parse(v, Inv);
    /// <summary>
    /// AllowHexSpecifier does not accept a "0x" prefix by itself, so the prefix is removed first in
    /// either letter case. "67", "0x67" and "0X67" all give 0x67 = 103. More than two significant
    /// hex digits, for example "100", overflow a byte and throw. A bare "0x" leaves an empty
    /// string, which throws FormatException.
    /// </summary>
    private static byte H(string v)
        => byte.Parse(v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? v[2..] : v, NumberStyles.AllowHexSpecifier, Inv);

    /// <summary>
    /// A flag takes no value. The string passed to Apply is ignored, and the default is always
    /// false.
    /// </summary>
    private static OptionSpec Flag(string name, string group, string[] games, string label, string help,
        Action<AppOptions> apply, bool visible = false, string[]? aliases = null, string? details = null)
        => new()
        {
            Name = name,
            Aliases = aliases ?? Array.Empty<string>(),
            Type = OptionType.Flag,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = visible,
            Default = false,
            Apply = (o, _) => apply(o),
        };

    private static OptionSpec Path(string name, string group, string[] games, string label, string help,
        Action<AppOptions, string> apply, bool visible = false, string? valueName = null, string? details = null,
        string? example = null)
        => new()
        {
            Name = name,
            Type = OptionType.Path,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = visible,
            ValueName = valueName ?? "<path>",
            Example = example,
            Apply = apply,
        };

    /// <summary>
    /// The value is parsed when Apply runs. Min, Max and MinExclusive are only carried on the spec;
    /// for example, --screenshot-every uses min 0 with minExclusive so that 0 itself is refused.
    /// Defaults passed here are boxed doubles (1.0, 0.0, -2.95).
    /// </summary>
    private static OptionSpec Num(string name, string group, string[] games, string label, string help,
        double? min, double? max, Action<AppOptions, double> apply, object? def = null, string? defNote = null,
        string? unit = null, bool visible = false, bool minExclusive = false, string[]? aliases = null,
        string? details = null, string? example = null, string? valueName = null, string? errorText = null)
        => new()
        {
            Name = name,
            Aliases = aliases ?? Array.Empty<string>(),
            Type = OptionType.Float,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = visible,
            Min = min,
            Max = max,
            MinExclusive = minExclusive,
            Default = def,
            DefaultNote = defNote,
            Unit = unit,
            Example = example,
            ValueName = valueName ?? "<n>",
            ErrorText = errorText,
            Apply = (o, v) => apply(o, D(v)),
        };

    /// <summary>
    /// Int works like Num but parses with I, so "--display 1" sets Display to 1, while "1.0" or
    /// "1e3" throws FormatException before the setter runs. Min and Max are doubles and are only
    /// stored; --ay-clock uses int.MaxValue as its upper bound. The defaults that callers pass
    /// (2000000L, 32L, 127L, 45L, 4800L) are boxed longs, not ints, so code reading Default gets a
    /// long. This factory never sets MinExclusive.
    /// </summary>
    private static OptionSpec Int(string name, string group, string[] games, string label, string help,
        double? min, double? max, Action<AppOptions, int> apply, object? def = null, string? defNote = null,
        string? unit = null, bool visible = false, string[]? aliases = null, string? details = null,
        string? example = null, string? valueName = null, string? errorText = null)
        => new()
        {
            Name = name,
            Aliases = aliases ?? Array.Empty<string>(),
            Type = OptionType.Int,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = visible,
            Min = min,
            Max = max,
            Default = def,
            DefaultNote = defNote,
            Unit = unit,
            Example = example,
            ValueName = valueName ?? "<n>",
            ErrorText = errorText,
            Apply = (o, v) => apply(o, I(v)),
        };

    /// <summary>
    /// The value name is built from the allowed list. For example, { "auto", "pillar", "over" }
    /// gives "&lt;auto|pillar|over&gt;". Apply receives the raw string, so the allowed words are
    /// what the AppOptions fields end up holding.
    /// </summary>
    private static OptionSpec Enum(string name, string group, string[] games, string label, string help,
        string[] allowed, Action<AppOptions, string> apply, string? def = null, bool visible = false,
        string? details = null, string[]? aliases = null)
        => new()
        {
            Name = name,
            Aliases = aliases ?? Array.Empty<string>(),
            Type = OptionType.Enum,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = visible,
            Allowed = allowed,
            Default = def,
            ValueName = "<" + string.Join("|", allowed) + ">",
            Apply = apply,
        };

    /// <summary>
    /// Hex options are always hidden and have no aliases or default. Their example "67" is accepted
    /// by H with or without the 0x prefix.
    /// </summary>
    private static OptionSpec Hex(string name, string group, string[] games, string label, string help,
        Action<AppOptions, byte> apply, string? details = null)
        => new()
        {
            Name = name,
            Type = OptionType.Hex,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = false,
            ValueName = "<hex>",
            Example = "67",
            Apply = (o, v) => apply(o, H(v)),
        };

    /// <summary>
    /// Pattern is a regular expression check and ExtraCheck is a second, arbitrary check. --layer-c
    /// uses only the first, while --tone-levels and --joystick use only the second.
    /// </summary>
    private static OptionSpec Text(string name, string group, string[] games, string label, string help,
        Action<AppOptions, string> apply, string? def = null, string? pattern = null, string? example = null,
        string? valueName = null, string? errorText = null, string? details = null, bool visible = false,
        Func<string, bool>? extraCheck = null)
        => new()
        {
            Name = name,
            Type = OptionType.String,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = visible,
            Default = def,
            Pattern = pattern,
            Example = example,
            ValueName = valueName ?? "<text>",
            ErrorText = errorText,
            ExtraCheck = extraCheck,
            Apply = apply,
        };

    /// <summary>
    /// Apply receives the "x,y" text unchanged. PartsAreFloat, Min, Max and MinExclusive are only
    /// stored on the spec. For example, --sprite-scale sets floats with min 0 exclusive and max 8.
    /// </summary>
    private static OptionSpec Pair(string name, string group, string[] games, string label, string help,
        Action<AppOptions, string> apply, string? def = null, string? example = "0,0", bool floats = false,
        double? min = null, double? max = null, bool minExclusive = false, string? details = null,
        string? errorText = null)
        => new()
        {
            Name = name,
            Type = OptionType.Pair,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = false,
            Default = def,
            PartsAreFloat = floats,
            Min = min,
            Max = max,
            MinExclusive = minExclusive,
            Example = example,
            ValueName = "<x,y>",
            ErrorText = errorText,
            Apply = apply,
        };

    /// <summary>
    /// Every size option gets the unit "pixels" and the value name &lt;WxH&gt;. It has no aliases
    /// and no Default, only a DefaultNote.
    /// </summary>
    private static OptionSpec Size(string name, string group, string[] games, string label, string help,
        Action<AppOptions, int, int> apply, bool visible = false, string? defNote = null, string? example = "1280x720",
        string? details = null)
        => new()
        {
            Name = name,
            Type = OptionType.Size,
            Group = group,
            Games = games,
            Label = label,
            Help = help,
            Details = details,
            Visible = visible,
            DefaultNote = defNote,
            Example = example,
            ValueName = "<WxH>",
            Unit = "pixels",
            Apply = (o, v) =>
            {
                // The split accepts either letter case: "1280x720" gives "1280" and "720", and
                // "640X480" gives 640 and 480. Each part goes through I, which allows white space
                // around the digits, so " 640 x 480" also gives 640 and 480. A part that is not a
                // whole number, such as "widex480", throws FormatException inside I. In that case
                // apply is never called, and WindowWidth and WindowHeight both keep their old
                // values.
                var pair = v.Split('x', 'X');
                apply(o, I(pair[0]), I(pair[1]));
            },
        };

    /// <summary>
    /// n indexes both defaults and o.Banks, so it must be 0 to 3 and Banks needs at least four
    /// entries. Bank n is matrix row 4 - n: --bank0 is row 4 and --bank3 is row 1. The four calls
    /// in Build each produce a separate option, --bank0 to --bank3.
    /// </summary>
    private static OptionSpec Bank(int n)
    {
        // Defaults are the values of the owner's launcher (Cliff Hanger).
        string[] defaults = { "00000000", "01000000", "00000000", "01111000" };
        // The Default is the launcher bit string for this bank. For example, bank 3 gives
        // "01111000", where the leftmost character is switch 8.
        return new OptionSpec
        {
            Name = "--bank" + n,
            Type = OptionType.String,
            Group = "advanced",
            Games = Cliff,
            Label = $"DIP bank {n}",
            Help = $"DIP switch bank {n}: eight characters 0/1, first = switch 8 ... last = switch 1, 1 = on.",
            Details = $"Bank {n} is switch-matrix row {4 - n}. " +
                "Defaults are the values of the owner's launcher: 00000000, 01000000, 00000000, 01111000 " +
                "(fixed scene list, hint level 1). Sets the whole row and wins over the game settings " +
                "that use bits of it (--lives, --hints, --scene-order, --free-play, --difficulty).",
            Visible = false,
            Default = defaults[n],
            Pattern = "^[01]{8}$",
            Example = "01000000",
            ValueName = "<bits>",
            ErrorText = $"--bank{n} needs eight characters 0 or 1, for example 01000000.",
            Apply = (o, v) => o.Banks[n] = v,
        };
    }

    /// <summary>
    /// The first owning game supplies the kind of the option (flag or enum) and its default. The
    /// allowed words are the union over all owners, so a word may be valid for only some of the
    /// listed games. If GameSettings knows no game for the name, owners[0] fails and the whole
    /// table fails to build.
    /// </summary>
    private static OptionSpec Setting(string name, string label, string help)
    {
        // The options are tagged with exactly the games that own the setting, so the Games list of
        // a setting always follows GameSettings.
        var owners = GameSettings.GamesOf(name);
        // Build makes seventeen Setting calls, and each one runs this lookup while All is being
        // initialised. A failure here is not caught; it escapes the static initialiser. Every use
        // of OptionTable, including Find, then throws TypeInitializationException for the rest of
        // the process. The spec made here carries no Details, Example or ErrorText. Its label and
        // help come from the Build call, and its group is always "game" with Visible set to true.
        var setting = GameSettings.Find(owners[0], name);
        // The Apply delegates built here ignore their value and leave AppOptions unchanged.
        return setting.IsFlag
            ? Flag(name, "game", owners, label, help, _ => { }, visible: true)
            : Enum(name, "game", owners, label, help, GameSettings.UnionValues(name), (_, _) => { },
                setting.Default, visible: true);
    }

    /// <summary>
    /// The array order is the help order exposed by All. The help text of the --no-* flags,
    /// --dip-a/--dip-b and --bank0 to --bank3 describes how they interact with the options listed
    /// elsewhere in the table.
    /// </summary>
    private static IReadOnlyList<OptionSpec> Build() => new[]
    {
        // Files.
        Path("--roms", "files", RomGames, "ROM set", "The ROM zip of the game, or the folder that contains it " +
            "(lair.zip, ace.zip, cliff.zip, cobra.zip, firefox.zip).",
            (o, v) => o.RomsPath = v, visible: true, valueName: "<zip or folder>"),
        Path("--script", "files", Singe, "Singe script", "The game script (.singe).",
            (o, v) => o.ScriptPath = v, visible: true, valueName: "<file.singe>"),
        Path("--framefile", "files", AllGames, "Frame file", "The frame file (.txt) that names the disc video; the " +
            "index (.dat) and the audio (.ogg) must be next to the video.",
            (o, v) => o.FrameFilePath = v, visible: true, valueName: "<file.txt>",
            details: "Line 1: the folder of the video relative to the frame file (\".\" = the same folder). " +
                "Line 2: <first disc frame> <video file name>."),
        Path("--root", "files", Singe, "Root folder", "The folder that contains the 'singe' folder (default: " +
            "derived from --script).", (o, v) => o.RootDirectory = v, valueName: "<dir>"),
        Path("--write-dir", "files", AllGames, "Save folder", "Where files that ace writes go: a Singe script's " +
            "saved files, the index cache of ROM games, the high scores of Cliff Hanger, Cobra Command and Firefox.",
            (o, v) => o.WriteDirectory = v, valueName: "<dir>",
            details: "Default: the per-user application data folder, %LOCALAPPDATA%\\ace " +
                "(saved\\<game>, index-cache, highscores). The game folders are never written " +
                "unless --allow-game-writes is given."),
        Flag("--allow-game-writes", "files", Singe, "Script may write into its folder",
            "Let the script write into its own game folder.", o => o.AllowGameWrites = true),
        Path("--nvram-file", "files", ScoreGames, "High-score file", "The file that keeps the high scores of this " +
            "game between runs (Firefox: its non-volatile RAM).", (o, v) => o.NvramFile = v,
            valueName: "<file>", details: "Default: highscores\\<game>.bin (cliff.bin, cobra.bin, firefox.bin) " +
            "under --write-dir or the user's local application data folder (%LOCALAPPDATA%\\ace). " +
            "Firefox also reads its older firefox.nvr there when firefox.bin does not exist yet."),
        Flag("--no-save-scores", "files", ScoreGames, "Do not keep high scores",
            "Start with the game's own default high-score table and do not write the high-score file.",
            o => o.NoSaveScores = true,
            details: "Without this option the saved table is put back at start-up and written when it " +
                "changes (at the latest every two seconds) and at exit."),

        // Video.
        Flag("--fullscreen", "video", AllGames, "Full screen",
            "Borderless full screen instead of a window (F11 toggles while running).", o => o.Fullscreen = true,
            visible: true),
        Size("--window-size", "video", RomGames, "Window size", "Size of the window in pixels.",
            (o, w, h) => { o.WindowWidth = w; o.WindowHeight = h; }, visible: true,
            defNote: "1280x720 for a 4:3 picture (room for the LED bars), otherwise 480 lines of the " +
                "picture's own shape (Cliff Hanger, Cobra Command and Firefox: 720 lines)",
            details: "--window-scale gives a window of the picture's own shape instead."),
        Int("--display", "display", AllGames, "Monitor",
            "Open the window on this monitor: 0-based number in the system's monitor order " +
            "(windowed: centred there; full screen: on that monitor).",
            0, 15, (o, v) => o.Display = v, defNote: "the system's default placement (the monitor the " +
                "system chooses for a new window)",
            visible: true, example: "1", valueName: "<n>",
            errorText: "--display needs a monitor number from 0 (the first monitor), for example 1.",
            details: "A number that does not exist (this computer has fewer monitors) is not an error: " +
                "ace warns on stderr and uses the default placement. The monitor numbers are SDL's; monitor 0 " +
                "is normally the primary one, but check on a multi-monitor system."),
        Num("--window-scale", "video", AllGames, "Window scale",
            "Window size as a multiple of 480 lines (0.5 gives a small window).",
            0.25, 8, (o, v) => { o.WindowScale = v; o.WindowScaleGiven = true; }, def: 1.0, unit: "x", visible: true,
            errorText: "--window-scale needs a number between 0.25 and 8."),
        Flag("--vsync", "video", AllGames, "Wait for monitor refresh",
            "Wait for the monitor refresh when showing a picture.", o => o.VSync = true, visible: true),
        Flag("--show-cursor", "video", AllGames, "Show the mouse pointer",
            "Show the mouse pointer over the game window (default: hidden while playing; " +
            "no game here uses the mouse).", o => o.ShowCursor = true, visible: true),
        Text("--ui-font", "video", AllGames, "Menu font",
            "TrueType font file for the pause menu (default: Rajdhani next to ace or in the " +
            "launcher's Data folder, else the system's Segoe UI or Arial, else a built-in pixel font).",
            (o, v) => o.UiFont = v, example: "D:/Fonts/Rajdhani-Bold.ttf", valueName: "<file>"),
        Size("--overlay-size", "video", AllGames, "Overlay resolution", "Resolution of the layer drawn over the video.",
            (o, w, h) => { o.OverlayWidth = w; o.OverlayHeight = h; },
            defNote: "half the video size (Singe), the video size (Lair, Ace); Cliff Hanger 768x576, " +
                "Cobra Command 768x720, Firefox 512x512", example: "360x240"),
        Text("--fps", "video", RomGames, "Frame rate override", "Frame rate of the disc video as a fraction or number " +
            "(default: the stream's own rate).", (o, v) => o.Fps = v, example: "24000/1001", valueName: "<rate>",
            errorText: "--fps needs a frame rate such as 24000/1001 or 23.976."),
        Flag("--no-squelch", "video", RomGamesButFirefox, "Keep picture during searches",
            "Keep showing the old picture during a disc search instead of black.", o => o.NoSquelch = true),
        Flag("--squelch", "video", Firefox, "Blank picture during searches",
            "Blank the picture during a search (default: keep the old picture, the game searches many times a second).",
            o => o.Squelch = true),

        // Audio.
        Flag("--no-audio", "audio", AllGames, "No sound", "Run without a sound device.",
            o => o.NoAudio = true, visible: true),
        Num("--volume", "audio", AllGames, "Master volume", "Master volume.", 0, 4,
            (o, v) => o.Volume = v, def: 1.0, unit: "x", visible: true),
        Num("--audio-offset-ms", "audio", AllGames, "Audio offset", "Shift the disc audio relative to the " +
            "picture (positive = audio later).", null, null, (o, v) => o.AudioOffsetMs = v, def: 0.0, unit: "ms"),
        Num("--ay-volume", "audio", LairAceCobraFirefox, "Sound chip level", "Level of the board's sound chip(s) in " +
            "the mix.", 0, 4, (o, v) => o.AyVolume = v, def: 0.5, unit: "x",
            details: "Dragon's Lair and Space Ace 2.0 (the move cues must be heard over the loud disc audio; " +
                "the sum is limited softly, not clipped); Cobra Command and Firefox 0.5.", visible: true),
        Int("--ay-clock", "audio", LairAceCobraFirefox, "Sound chip clock", "Clock of the sound chip(s) in hertz.",
            100000, int.MaxValue, (o, v) => o.AyClockHz = v, def: 2000000L, unit: "Hz",
            example: "2000000", valueName: "<hz>",
            errorText: "--ay-clock needs a frequency in hertz, for example 2000000."),
        Flag("--disc-stereo", "audio", RomGames, "Disc audio in stereo",
            "Keep the disc's two audio channels on their own speakers (default: both channels on both speakers).",
            o => o.DiscStereo = true,
            details: "Without it the two channels are folded into one signal that plays on both speakers: " +
                "identical channels give their average (the stored level), a track with its sound on one " +
                "channel only (the Dragon's Lair disc) plays that channel at full level, anti-phase channels " +
                "add instead of cancelling. The result goes through a soft limiter and never clips."),
        Num("--disc-fold-gain", "audio", RomGames, "Disc audio gain", "Gain of the disc audio after the mono fold, " +
            "in dB (a soft limiter keeps the peaks below full scale).",
            -24, 24, (o, v) => o.FoldGainDb = v, def: 0.0, unit: "dB",
            details: "0 = the level stored on the disc. Cliff Hanger's track is recorded about 11 dB lower than " +
                "the others, so its default is +6 dB (the level it had when the channels were summed). Has no " +
                "effect with --disc-stereo.",
            errorText: "--disc-fold-gain needs a number of decibels between -24 and 24."),
        Flag("--swap-disc-channels", "audio", Singe, "Swap disc audio channels",
            "Script disc audio channel 1 is the track's right channel and channel 2 the left (this is the " +
            "default; the option is kept so that old command lines keep working).",
            o => o.SwapDiscChannels = true,
            details: "A Singe script's discAudio(1, flag) and discAudio(2, flag) switch the two channels " +
                "of the disc's stereo track. By default (decided with the Ninja Hayate playtest) channel 1 " +
                "is the track's right and channel 2 its left channel; --no-swap-disc-channels restores the " +
                "plain order. Only the numbering is exchanged: with both channels on, the track plays as " +
                "stored; with one on, it is sent to both speakers."),
        Flag("--no-swap-disc-channels", "audio", Singe, "Plain disc audio channel order",
            "Script disc audio channel 1 is the track's left channel and channel 2 the right " +
            "(the order before the Hayate playtest; default: 1 = right, 2 = left).",
            o => o.SwapDiscChannels = false,
            details: "The last of --swap-disc-channels and --no-swap-disc-channels on the command line wins."),
        Num("--disc-gain", "audio", Singe, "Single-channel disc audio gain",
            "Boost for disc audio that the script plays from one channel only (narration), in dB; a soft " +
            "limiter keeps the peaks below full scale.",
            -24, 24, (o, v) => o.DiscGainDb = v, def: 6.0, unit: "dB",
            details: "Applies only while exactly one disc channel is on (the channel then plays on both " +
                "speakers); both channels on (stereo) is never changed. 0 = no boost. The limiter is " +
                "transparent below -6 dBFS and bends peaks smoothly towards full scale.",
            errorText: "--disc-gain needs a number of decibels between -24 and 24."),
        Num("--sound-cpu-mhz", "audio", Firefox, "Sound CPU clock", "Clock of Firefox's sound 6502.",
            0.1, 20, (o, v) => o.SoundCpuMHz = v, def: 1.789773, unit: "MHz"),

        Flag("--shoot-sign", "advanced", Badlands, "SHOOT sign (cheat)",
            "Show a SHOOT! sign on the picture while the program's shot window is open " +
            "(a test aid; the pause menu has the same switch under Cheat).", o => o.ShootSign = true),
        Flag("--hit-replay", "audio", Badlands, "Hit replay (test)",
            "Act on the replay commands of Badlands: after a hit the program asks the player to go back and step on " +
            "slowly, and it replays the end of the axe death with a quick jump. Off by default: the owner says the real " +
            "game does not replay a hit.", o => o.HitReplay = true),
        Int("--firq-lines", "audio", Badlands, "Sound interrupt spacing",
            "Video lines between two sound interrupts of Badlands: 32 (the 16V bit of the video counter, 492 per " +
            "second), 64 (246 per second), 128 or 256 (one per field); the program's sound scripts advance one step " +
            "per interrupt, so this sets how fast the shot sweeps and fades (a test setting).",
            8, 512, (o, v) => o.FirqLines = v, def: 32L),
        Num("--psg-volume", "audio", Badlands, "Board sound volume",
            "Level of Badlands' sound chip in the mix against the disc audio, 1 to 6 " +
            "(1 = four times the chip's specified output, the build of 2026-11-06 that was still too quiet; " +
            "6 = six times that). A soft limiter keeps loud shots from crackling.",
            1, 6, (o, v) => o.PsgVolume = v, def: 2.0),
        Text("--tone-levels", "audio", Badlands, "Tone levels",
            "Levels of Badlands' three tone channels against its noise channel as a,b,c, each 0 to 1 " +
            "(1 = as the program writes them; the second tone plays only in the shot and is its late laser sweep, " +
            "so it is off by default).",
            (o, v) => o.ToneLevels = v, def: "1,0,1", example: "1,0.1,1", valueName: "<a,b,c>",
            errorText: "--tone-levels needs three numbers between 0 and 1 separated by commas, for example 1,0.1,1.",
            extraCheck: v =>
            {
                // The value must be exactly three comma-separated numbers, each from 0 to 1 in the
                // invariant culture. "1,0.1,1" passes. "1,0,1.5" fails on range, "1,0" fails on
                // count, and "1,0,1," has four parts and fails too.
                var parts = v.Split(',');
                // Length is tested first, so All runs only when there are exactly three parts, and
                // it stops at the first part that fails. NumberStyles.Float lets a part carry
                // white space or an exponent: "1, 1e-1 ,0" passes as 1, 0.1 and 0. "NaN" parses
                // but fails both comparisons, and "Infinity" fails the upper bound, so neither
                // gets through. An empty part, as in "1,,1", does not parse and fails as well.
                return parts.Length == 3 && parts.All(p =>
                    double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && x is >= 0 and <= 1);
            }),
        Num("--psg-mhz", "audio", Badlands, "Sound chip clock",
            "Clock of Badlands' SN76489 sound chip in MHz; all its pitches scale with it " +
            "(not on the schematic; the shot fits 1 to 2).",
            0.05, 4.5, (o, v) => o.PsgMHz = v, def: 1.789773, unit: "MHz"),
        Num("--snd-irq-hz", "audio", Firefox, "Sound CPU interrupt rate",
            "Rate of the sound CPU's periodic interrupt (a guess, tune by ear).",
            10, 5000, (o, v) => o.SndIrqHz = v, def: 250.0, unit: "Hz"),
        Num("--sound-nmi-hz", "audio", Cobra, "Sound tick rate",
            "Rate of the sound CPU's periodic NMI, the sound engine tick (a guess, tune by ear).",
            10, 5000, (o, v) => o.SoundNmiHz = v, def: 240.0, unit: "Hz"),
        Flag("--speech-ready-high", "audio", Firefox, "Speech ready line high",
            "The speech chip's ready line reads 1 when ready (default 0; with 1 the program never streams its phrases).",
            o => o.SpeechReadyHigh = true),
        Text("--joystick", "input", Family, "Joystick wiring", "Bit (0-3) of each direction in the control " +
            "register, as up,down,left,right.", (o, v) => o.Joystick = v, def: "0,1,2,3", example: "0,1,2,3",
            valueName: "<u,d,l,r>",
            errorText: "--joystick needs four different bit numbers 0 to 3 as up,down,left,right, for example 0,1,2,3.",
            extraCheck: v =>
            {
                // The wiring parser itself decides whether a value is valid. Only FormatException
                // is turned into false; an exception of any other type from Parse is not caught
                // here.
                try { JoystickWiring.Parse(v); return true; }
                catch (FormatException) { return false; }
            }),
        Path("--bindings", "input", AllGames, "Key and button bindings", "A JSON file that remaps keys and game pad " +
            "controls per game (the actions and their default keys are in 'ace catalog --json').",
            (o, v) => o.BindingsPath = v, valueName: "<bindings.json>",
            example: "bindings.json", visible: true,
            details: "Format: docs/INTEGRATION.md section 15. An unknown action or key name is a usage error " +
                "(exit code 2) that lists the valid names; a key or pad control bound twice is a warning. " +
                "The pause menu (key F10, pad View + Menu) and the keys Esc, F11 and P do not need a file."),
        Int("--stick-throw", "input", Firefox, "Stick deflection", "How far the keyboard flight stick deflects " +
            "from the centre.", 1, 127, (o, v) => o.StickThrow = v, def: 127L, visible: true),

        // Timing.
        Num("--cpu-mhz", "timing", RomGames, "CPU clock", "Clock of the main CPU in MHz.", 0.5, 20,
            (o, v) => o.CpuMHz = v, unit: "MHz",
            errorText: "--cpu-mhz needs a number between 0.5 and 20."),
        Num("--irq-hz", "timing", new[] { "lair", "ace", "firefox" }, "Interrupt rate",
            "Rate of the board's periodic interrupt (the game tick) in Hz.", 5, 1000, (o, v) => o.IrqHz = v,
            unit: "Hz", aliases: new[] { "--tick-hz" },
            errorText: "--irq-hz needs a number between 5 and 1000."),
        Num("--boot-speed", "timing", RomGames, "Start-up speed", "Run the program's start-up (self test, calibration, " +
            "power-on countdown) this many times faster than real time, black and silent, until its first disc " +
            "command (1 = real time).", 1, 50, (o, v) => o.BootSpeed = v, unit: "x", visible: true,
            errorText: "--boot-speed needs a number between 1 and 50."),
        Flag("--no-step-calibration", "timing", Family, "One global tick rate",
            "Do not pace the game tick per scene step: use one tick rate for the whole game " +
            "(--tick-hz, or the game's default).", o => o.NoStepCalibration = true,
            details: "By default every scene step is paced so that it ends when its clip " +
                "ends (the length of a step in ticks and the length of its clip in pictures differ from step to " +
                "step). The table is made from the video once, in the background, and kept in the per-user cache " +
                "folder; --tick-hz also switches the pacing off."),
        Flag("--no-clip-freeze", "timing", Family, "No freeze at clip end",
            "Do not hold the last picture of a scene step's clip until the next search: the pictures that follow " +
            "it (the start of the next clip) may show for a moment.", o => o.NoClipFreeze = true,
            details: "By default, once the step timing table exists, the picture stops on the last picture of the " +
                "clip of the running step and the disc audio is muted until the program's next search (the screen " +
                "then goes black as always), so that the beginning of the next clip on the disc can never show; the " +
                "game's counters keep running. Steps that are not in the table are not affected."),
        Flag("--calibrate", "timing", Family, "Build the step timing table",
            "Build the per-step timing table from the disc video (it takes one to two minutes), save it in the " +
            "cache folder, print a summary and exit.", o => o.CalibrateOnly = true,
            details: "Needs --roms and --framefile " +
                "like a game run; no window is opened. The table is also made automatically (in the background) the " +
                "first time a game is played."),
        Flag("--no-fast-boot", "timing", RomGames, "Real-time start-up", "Same as --boot-speed 1: run the start-up " +
            "in real time.", o => o.BootSpeed = 1),
        Num("--search-ms", "timing", RomGamesButFirefox, "Fixed search time", "Every disc search takes exactly this " +
            "long.", 0, null, (o, v) => o.SearchMs = v, unit: "ms", errorText: "--search-ms needs a non-negative number."),
        Num("--search-latency-ms", "timing", CliffCobra, "Search latency", "Fixed part of every disc search.",
            0, null, (o, v) => o.SearchLatencyMs = v, unit: "ms",
            errorText: "--search-latency-ms needs a non-negative number."),
        Num("--min-seek-ms", "timing", CliffCobra, "Shortest search", "No disc search is shorter than this.",
            0, null, (o, v) => o.MinSeekMs = v, unit: "ms",
            errorText: "--min-seek-ms needs a non-negative number."),
        Num("--seek-speed", "timing", CliffCobra, "Search speed", "Frames travelled per millisecond: a search takes " +
            "max(shortest, latency + distance / speed).", 0, null, (o, v) => o.SeekFramesPerMs = v,
            unit: "frames/ms", errorText: "--seek-speed needs a non-negative number of frames per millisecond."),
        Int("--seek-fields", "timing", Firefox, "Search latency", "Player search latency in video fields.", 0, 600,
            (o, v) => o.SeekFields = v, def: 1L, unit: "fields"),
        Int("--long-seek-fields", "timing", Firefox, "Long search time", "A search of more than 1000 frames takes " +
            "this many video fields and the picture is black meanwhile (0 = off).", 0, 1200,
            (o, v) => o.LongSeekFields = v, def: 45L, unit: "fields"),
        Int("--reply-fields", "timing", Firefox, "Player reply spacing", "Video fields between the player's reply " +
            "messages.", 1, 60, (o, v) => o.ReplyFields = v, def: 1L, unit: "fields"),
        Int("--sync-offset", "timing", Firefox, "Frame sync phase", "Which of four interrupts carries the frame sync pulse.",
            0, 3, (o, v) => o.SyncOffset = v, def: 1L),
        Int("--frame-offset", "timing", RomGames, "Frame offset", "Disc frame that is the first picture of the video file.",
            null, null, (o, v) => o.FrameOffset = v, unit: "frames",
            errorText: "--frame-offset needs a whole number (the disc frame that is the first picture of the file)."),
        Num("--frame-scale", "timing", RomGames, "Frame scale", "File pictures per disc frame.", 0.5, 2,
            (o, v) => o.FrameScale = v, errorText: "--frame-scale needs a number between 0.5 and 2 " +
                "(file pictures per disc frame)."),
        Num("--frame-bias", "timing", Cobra, "Frame bias", "Pictures added after the scale: " +
            "picture = round((disc - offset) x scale + bias).", -100, 100, (o, v) => o.FrameBias = v, def: -2.95,
            unit: "pictures", errorText: "--frame-bias needs a number of pictures (for example -2.95)."),
        Int("--baud", "timing", Cobra, "Player serial rate", "Serial rate to the disc player in baud.", 300, 115200,
            (o, v) => o.Baud = v, def: 4800L, unit: "baud"),

        // Game settings.
        Setting("--lives", "Lives", "Lives (helicopters in Cobra Command) per game or credit."),
        Setting("--coinage", "Coins per credit", "How many coins make a credit (or how many credits one coin gives)."),
        Setting("--free-play", "Free play", "Free play: games start without coins or credits."),
        Setting("--difficulty", "Difficulty", "How hard the game judges your moves."),
        Setting("--endless-lives", "Endless lives", "The hero never loses a life (Super Don Quix-ote, M.A.C.H. 3)."),
        Setting("--extra-life", "Extra life", "Whether a game earns an extra life, and at how many points (Super Don Quix-ote)."),
        Setting("--demo-sound", "Demonstration sound", "Whether the attract mode makes sound (Super Don Quix-ote, Badlands)."),
        Setting("--barrier-ufo", "Barrier UFO", "Whether the barrier UFO appears (Inter Stellar Laser Fantasy)."),
        Setting("--hints", "Hints", "When a failure card names the move you should have made."),
        Setting("--scene-order", "Scene order", "Which list of scenes a game plays."),
        Setting("--stage-order", "Stage order", "The order of the stages in a game."),
        Setting("--continuous-play", "Continuous play", "Whether a game goes on after the last life with a coin (Bega's Battle)."),
        Setting("--bonus", "Bonus life", "The score at which a bonus life is gained (Bega's Battle, M.A.C.H. 3)."),
        Setting("--cabinet", "Cabinet", "The cabinet type the program is set up for (Bega's Battle)."),
        Setting("--gas-hit", "Fuel lost per hit", "How much fuel one hit by an enemy fireball costs (Firefox)."),
        Setting("--gas-burn", "Fuel burn speed", "How fast the fuel burns while flying (Firefox)."),
        Setting("--immortal", "Player immortality", "The player is never destroyed (Cliff Hanger's test switch)."),
        Hex("--dip-a", "advanced", new[] { "lair", "ace", "cobra", "firefox", "sdq", "roadblaster", "badlands", "bega", "interstellar", "mach3" },
            "DIP bank A", "Raw value of DIP switch bank A (two hex digits) as the program reads it.", (o, v) => o.DipA = v, RawDipDetails),
        Hex("--dip-b", "advanced", new[] { "lair", "ace", "cobra", "firefox", "sdq", "roadblaster", "badlands", "bega", "interstellar" },
            "DIP bank B", "Raw value of DIP switch bank B (two hex digits) as the program reads it.", (o, v) => o.DipB = v, RawDipDetails),
        Bank(0), Bank(1), Bank(2), Bank(3),

        // Video and geometry.
        Enum("--hud", "display", Family, "LED readout",
            "Where the LED digits go: in the bars beside a 4:3 picture (pillar), over the video (over), or " +
            "pillar when the bars are wide enough (auto).", new[] { "auto", "pillar", "over" },
            (o, v) => o.HudMode = v, def: "auto", visible: true),
        Enum("--steering-return", "input", new[] { "roadblaster" }, "Wheel returns to centre",
            "Road Blaster: on = the steering wheel returns to the centre when no steering " +
            "key is held (the arcade's yoke is turned back by hand); off = the crosshair " +
            "stays where the last key press left it.", new[] { "on", "off" },
            (o, v) => o.SteeringReturn = v, def: "on", visible: true),
        Enum("--turbo-input", "input", new[] { "roadblaster" }, "Turbo pedal",
            "Road Blaster: how the turbo button reaches the program. gas: it also presses " +
            "the gas input (the program asks for the gas bit at its turbo prompts and reads " +
            "no other bit). own: only its own input (port 0x1000 bit 6), for a cabinet with " +
            "three separate pedals.", new[] { "gas", "own" },
            (o, v) => o.TurboInput = v, def: "gas", visible: true),
        Enum("--interlace", "display", Esh, "Interlaced overlay",
            "Esh's Aurunmilla: on = the character picture is drawn as the interlaced monitor " +
            "shows it, each field taking every second line, so the score (which the program " +
            "switches on and off with the field) looks striped; off = one flat picture.",
            new[] { "on", "off" }, (o, v) => o.Interlace = v, def: "on", visible: true),
        Enum("--palette-variant", "display", Cobra, "Tile palette rule", "How a tile picks its palette: from its " +
            "attribute bits (attr) or palette 0 for everything (zero).", new[] { "attr", "zero" },
            (o, v) => o.PaletteRule = v, def: "attr", aliases: new[] { "--palette" }),
        Enum("--sprite-layout", "display", Cobra, "Sprite coordinate frame", "Sprite coordinates as (row, column) with " +
            "the stick bits up,down,left,right (transposed) or as the board spec's (x, y) reading (spec).",
            new[] { "spec", "transposed" }, (o, v) => o.SpriteLayout = v, def: "transposed"),
        Text("--layer-c", "display", Cobra, "Windscreen struts", "Graphics set (0/1), tile bank (0-3) and palette " +
            "(0-7) for layer C, the windscreen struts, as set:bank:palette; or off.", (o, v) => o.LayerC = v,
            def: "1:2:2", pattern: "^(off|[01]:[0-3]:[0-7])$", example: "1:2:5", valueName: "<set:bank:palette|off>",
            errorText: "--layer-c needs off or set:bank:palette, for example 1:2:5."),
        Pair("--sprite-offset", "display", Cobra, "Sprite offset", "Added to the sprite coordinates, in picture " +
            "pixels (x,y).", (o, v) => o.SpriteOffset = v, def: "0,0",
            errorText: "--sprite-offset needs x,y (whole numbers), for example 0,0."),
        Flag("--sprite-swapped", "display", Cobra, "Swap sprite halves",
            "Draw the two 16-byte halves of a sprite the way the board spec says (second half = left column); " +
            "the default is the first half.", o => o.SpriteSwapped = true),

        // Firefox picture.
        Pair("--sprite-origin", "display", Firefox, "Sprite origin", "Sprite registration: alpha x = (v + x) * sx, " +
            "alpha y = (y - u) * sy (x,y).", (o, v) => o.SpriteOrigin = v, def: "15,571", example: "15,571",
            errorText: "--sprite-origin needs x,y (whole numbers), for example 15,571."),
        Pair("--sprite-scale", "display", Firefox, "Sprite scale", "Alpha pixels per sprite unit (sx,sy).",
            (o, v) => o.SpriteScale = v, def: "0.986,0.93", example: "0.986,0.93", floats: true, min: 0, max: 8,
            minExclusive: true,
            errorText: "--sprite-scale needs sx,sy (positive numbers), for example 0.986,0.93."),
        Pair("--nose-offset", "display", Firefox, "Nose cone offset", "Extra shift in alpha-map pixels of the nose " +
            "cone, the grey shaded object drawn in the notch of the cockpit panel (x,y).", (o, v) => o.NoseOffset = v,
            def: "-2,-39", example: "-2,-39",
            errorText: "--nose-offset needs x,y (whole numbers, alpha-map pixels), for example -2,-39."),
        Enum("--nose-flip", "display", Firefox, "Nose cone flip", "Turn the nose cone over top to bottom (v) or draw " +
            "it as stored (none).", new[] { "v", "none" }, (o, v) => o.NoseFlip = v, def: "v"),
        Enum("--sprite-strips", "display", Firefox, "Sprite strip order", "How a sprite strip of eight tiles lies: " +
            "mirrored (slot 0 at the top, the order the program aims and hits by) or as stored (the old drawing, " +
            "fireballs and readouts off by up to 80 pixels).", new[] { "mirrored", "stored" },
            (o, v) => o.SpriteStrips = v, def: "mirrored"),
        Enum("--backdrop", "display", Firefox, "Background colour", "Draw the program's background colour (colour " +
            "table entry 0: the yellow and red hit flash, scene tints, black wipes) under the overlay.",
            new[] { "on", "off" }, (o, v) => o.Backdrop = v, def: "on"),
        Enum("--alpha-box", "display", Firefox, "Coloured text boxes", "Text boxes the program colours (the dark red " +
            "of the mission select) are transparent, or opaque by their colour level.", new[] { "transparent", "level" },
            (o, v) => o.AlphaBox = v, def: "transparent"),
        new OptionSpec
        {
            Name = "--overlay-window",
            Type = OptionType.Tuple,
            Group = "display",
            Games = Firefox,
            Label = "Overlay window",
            Visible = false,
            Help = "Visible part of the 512 x 512 alpha map stretched over the picture (x,y,w,h).",
            Default = "60,32,360,448",
            Example = "60,32,360,448",
            ValueName = "<x,y,w,h>",
            ExtraCheck = v => { var p = v.Split(','); return int.Parse(p[2]) >= 1 && int.Parse(p[3]) >= 1; },
            ErrorText = "--overlay-window needs x,y,w,h (whole numbers, width and height at least 1), for example 0,0,512,512.",
            Apply = (o, v) => o.OverlayWindow = v,
        },
        Enum("--layer-order", "display", Firefox, "Layer order", "Which layer is on top: the alpha (text and panel) " +
            "layer or the sprites.", new[] { "alpha", "sprites" }, (o, v) => o.LayerOrder = v, def: "alpha"),
        Enum("--opacity", "display", Firefox, "Colour level meaning", "Colour level 1-3 of the alpha layer is an " +
            "opacity (level) or every level is opaque (solid).", new[] { "level", "solid" },
            (o, v) => o.Opacity = v, def: "level"),
        Flag("--no-alpha", "display", Firefox, "Hide alpha layer", "Do not draw the alpha (text and cockpit panel) " +
            "layer.", o => o.NoAlpha = true),
        Num("--hit-flash", "display", Firefox, "Hit flash strength", "How strongly the screen flashes when an enemy " +
            "fireball gets through (0 = not at all, 1 = the program's own opaque pulses).", 0, 1,
            (o, v) => o.HitFlash = v, def: 0.5,
            errorText: "--hit-flash needs a number from 0 to 1."),
        Flag("--show-targets", "display", Firefox, "Show hit points", "Draw the points the program tests its shots against: " +
            "a cross for every enemy craft (magenta and cyan: the two ends of its hit line), every fireball (yellow) " +
            "and the sight (white). For checking where to aim.", o => o.ShowTargets = true),
        Flag("--no-sprites", "display", Firefox, "Hide sprites", "Do not draw the sprite layer.", o => o.NoSprites = true),
        Flag("--unlimited", "cheats", Firefox, "Unlimited fuel and timer", "Unlimited fuel and mission-select timer: the flight " +
            "never ends by fuel and you pick a mission box yourself.", o => o.UnlimitedFuelTimer = true, visible: true,
            aliases: new[] { "--unlimited-fuel-timer" },
            details: "In flight the fuel (RAM 0x7F, BCD, starts at 80) never drops below its start value, and the "
            + "mission-select countdown (590 ticks) never reaches 0."),

        // Advanced.
        Path("--lua-dir", "advanced", Singe, "Lua folder", "Folder with lua51.dll (default: next to ace, then " +
            "RENNOREX_LUA51 = full path of the library).", (o, v) => o.LuaDirectory = v, valueName: "<dir>"),
        Path("--sdl-dir", "advanced", AllGames, "SDL folder", "Folder with SDL3.dll (default: next to ace, " +
            "then RENNOREX_SDL3_DIR).", (o, v) => o.SdlDirectory = v, valueName: "<dir>"),
        Path("--ttf-dir", "advanced", Singe, "SDL_ttf folder", "Folder with SDL3_ttf.dll (default: same as " +
            "--sdl-dir, then ACE_SDL3_TTF_DIR, then the folder of ace).", (o, v) => o.TtfDirectory = v,
            valueName: "<dir>"),
        Num("--max-seconds", "advanced", AllGames, "Quit after", "Quit automatically after this many seconds " +
            "(0 = never).", 0, null, (o, v) => o.MaxSeconds = v, def: 0.0, unit: "s",
            errorText: "--max-seconds needs a non-negative number."),
        Path("--screenshot-dir", "advanced", AllGames, "Screenshot folder", "Save a picture of the composed output " +
            "(video + overlay) as PNG into this folder.", (o, v) => o.ScreenshotDirectory = v, valueName: "<dir>"),
        Num("--screenshot-every", "advanced", AllGames, "Screenshot interval", "Seconds between screenshots.",
            0, null, (o, v) => o.ScreenshotEverySeconds = v, def: 4.0, unit: "s", minExclusive: true,
            errorText: "--screenshot-every needs a positive number of seconds."),
        Text("--inject", "advanced", AllGames, "Scripted key presses", "Key presses at times, e.g. " +
            "'5@10s,1@12s' or 'ctrl@20s+0.5' (name@start[+hold seconds]).", (o, v) => o.Inject = v,
            example: "5@10s,1@12s", valueName: "<list>", visible: false),
        Flag("--verbose", "advanced", AllGames, "Verbose log", "More log output.", o => o.Verbose = true),
        Path("--wav-out", "advanced", Firefox, "Headless WAV export", "Headless: run --max-seconds (default 20) of " +
            "emulated time with the --inject keys and write the sound board's audio as a 48 kHz stereo WAV " +
            "(no window, no video; --framefile not needed).", (o, v) => o.WavOut = v, valueName: "<file>",
            details: "With --screenshot-dir it also writes the overlay over a flat background every " +
                "--screenshot-every emulated seconds."),
        Flag("--dry-run", "advanced", AllGames, "Check only", "Parse everything, check that the required files exist, " +
            "print the resolved command and exit without opening a window.", o => o.DryRun = true),
        Flag("--json", "advanced", AllGames, "JSON output of --dry-run", "With --dry-run: print the result as one JSON " +
            "object (ok, errors, warnings, video, timing table) instead of text lines.", o => o.Json = true,
            details: "Exit codes are the same. Without --dry-run the option does nothing."),
    };
}
