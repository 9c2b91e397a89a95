/*
 * Describes every title the command line can start. For each one it holds the fixed command words,
 * the options it needs, the expected ROM archive contents, the disc video variants and their frame
 * mapping, the window and readout behaviour, the key and pad bindings, and per-option defaults or
 * help text. The whole catalogue is built once, on the first read of All, Find or RomIds, and the
 * same list is returned afterwards. Numbers that the boards also use are read from freshly
 * constructed options and timing objects, so the texts follow those defaults. Small private
 * helpers keep each entry short, and Controls appends one shared tail of shortcuts to every
 * binding list.
 */
using System.Globalization;
using RennoRex.Boards.Cliff;
using RennoRex.Boards.Cobra;
using RennoRex.Boards.Firefox;
using RennoRex.Boards.Lair;
using RennoRex.Laserdisc;
using RennoRex.Machine.Roms;

namespace RennoRex.App.Cli;

/// <summary>
/// The games the program can play, and the options they are played with.
/// </summary>
public static class GameCatalog
{
    /// <summary>
    /// The Lazy defers Build until All is first read, and that delay matters. Static field
    /// initializers run in text order, so CommonTail at the bottom of the class is assigned only
    /// after this line. Calling Build here directly would run Controls while CommonTail is still
    /// null, and Concat would throw. The default Lazy mode runs Build once even when threads race.
    /// Because the value comes from a factory, an exception thrown by Build is cached and rethrown
    /// on every later read of All, Find or RomIds.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<GameEntry>> AllGames = new(Build);

    /// <summary>The supported games, in catalogue order.</summary>
    public static IReadOnlyList<GameEntry> All => AllGames.Value;

    /// <summary>The entry with the given id (case-insensitive), else <c>null</c>.</summary>
    public static GameEntry? Find(string id) =>
        All.FirstOrDefault(g => string.Equals(g.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The ids of the games played from ROM sets (the 'rom' rows of the catalogue).</summary>
    public static IEnumerable<string> RomIds => All.Where(g => g.IsRom).Select(g => g.Id);

    /// <summary>
    /// Turns a board's ROM definition into the listing shown for its archive. The archive name is
    /// passed through as given. The title is the definition's Description, or its Name when
    /// Description is null. The file list flattens every region's files in region order, then in
    /// file order within a region, keeping only name, size and CRC. A file named in two regions is
    /// listed twice, because nothing is deduplicated or sorted. ToList materialises the sequence
    /// while Build runs, so the listing is fixed from then on and the definition is not enumerated
    /// again.
    /// </summary>
    private static RomSetInfo SetOf(string zip, GameDefinition d) => new(
        zip, d.Description ?? d.Name,
        d.Regions.SelectMany(r => r.Files)
            .Select(f => new RomFileInfo(f.Name, f.Size, f.Crc)).ToList());

    /// <summary>
    /// Builds one binding row from an action label, its keyboard key text and, when given, its pad
    /// text. The pad argument defaults to null. The entries rely on that default for actions such
    /// as the second coin slot, which list a key only. Passing null explicitly, as one entry does,
    /// has the same result. The labels and key texts are plain strings and are not checked against
    /// any key table here.
    /// </summary>
    private static ControlInfo K(string action, string key, string? pad = null) => new(action, key, pad);

    /// <summary>
    /// Builds a game's binding list from its own rows, in the order given, followed by the three
    /// shared rows of CommonTail: pause, full screen and quit. Every entry therefore ends with the
    /// same shortcuts. Rows are not merged or checked against each other, so a game row on the same
    /// key as a shared row would appear twice. ToList gives each entry its own list. This call
    /// depends on CommonTail already being assigned, which holds only because Controls is reached
    /// through Build, and Build runs lazily after static initialization has finished.
    /// </summary>
    private static IReadOnlyList<ControlInfo> Controls(params ControlInfo[] first) =>
        first.Concat(CommonTail).ToList();

    /// <summary>Shorthand for a dictionary with the curated value strings of some options.</summary>
    private static IReadOnlyDictionary<string, OptionOverride> Ov(
        params (string Option, OptionOverride Value)[] items) => items.ToDictionary(i => i.Option, i => i.Value);

    /// <summary>
    /// Converts a timing value from seconds to milliseconds and rounds it to three decimals so the
    /// shown default stays short. For example, 0.25 s gives 250, and 0.0123456 s gives 12.3456 and
    /// then 12.346. Math.Round with no mode argument rounds an exact midpoint to the even
    /// neighbour. The timing objects passed in are only read; their second-based properties are not
    /// changed.
    /// </summary>
    private static double Ms(double seconds) => Math.Round(seconds * 1000.0, 3);

    /// <summary>A typed value (a number or a string) with small details.</summary>
    private static OptionOverride V(object v, string? details = null, string? help = null) =>
        OptionOverride.Value(v, details, help);

    /// <summary>A derived effective value with its note and details.</summary>
    private static OptionOverride N(string note, string? details = null, string? help = null) =>
        OptionOverride.Derived(note, details, help);

    /// <summary>A help-only wording change.</summary>
    private static OptionOverride W(string? help = null, string? details = null) =>
        OptionOverride.Wording(help, details);

    /// <summary>
    /// Builds the catalogue as one list literal, and that order is the catalogue order that All,
    /// RomIds and any listing see. Twelve entries use the 'rom' command, each with its own id as
    /// the second fixed word. The last entry is for scripted games: it has its own command word, no
    /// ROM set and its own required options. Each Overrides dictionary maps an option name to a
    /// typed default (V), a note describing a derived default (N), or help-only wording (W). Ov
    /// throws on a repeated name, and that failure would surface through the Lazy on every read of
    /// All.
    /// </summary>
    private static IReadOnlyList<GameEntry> Build()
    {
        // Profile of the first board type. Its Title, ZipName, Definition, DefaultAyVolume,
        // BootSpeed and SdFileOffset fill the 'lair' entry, so its title, ROM listing, sound
        // level, start-up speed and frame offset all come from one place. The offset is cast to
        // long before it becomes a default value. The frame scale of this entry stays a derived
        // note, because it depends on which disc file is loaded.
        var lair = GameProfile.Lair;
        // The second profile, read the same way for the 'ace' entry: title, archive name, ROM
        // definition, sound level, start-up speed and frame offset. That entry also reuses
        // lairDefaults for its sound chip clock, and it gives a fixed frame scale of 1.0 instead
        // of a derived note.
        var ace = GameProfile.Ace;
        // A default-constructed options object that is used only to read defaults. Its main clock
        // and sound chip clock are shown for 'cobra', 'roadblaster' and 'bega'. Its layer C set,
        // bank and palette are joined with colons for the 'cobra' entry. Changing the defaults in
        // the options type therefore changes all three entries together. The main clock is divided
        // by one million and rounded to six decimals, so a clock of 1500000 Hz would read 1.5. The
        // sound chip clock is cast to long, which drops any fraction of a hertz.
        var cobraDefaults = new CobraOptions();
        // Player timing shared by 'cobra', 'roadblaster' and 'bega'. The search latency and
        // minimum seek are converted from seconds to milliseconds by Ms. The seek speed, in frames
        // per millisecond, is shown unchanged. The search duration itself is not read from this
        // object: those three entries give it as a derived note instead.
        var cobraTiming = new Ldp1000Timing();
        // Read only for the 'cliff' CPU clock, which is divided by one million and rounded to six
        // decimals; for instance, 3579545 Hz would show as 3.579545. The other 'cliff' defaults,
        // such as the bank strings and the disc gain, are literals in the entry.
        var cliffDefaults = new CliffOptions();
        // Player timing for 'cliff', converted the same way as cobraTiming. The latency and
        // minimum seek go through Ms, and the seek speed is shown as it is.
        var cliffTiming = new CliffPlayerTiming();
        // Source of the 'firefox' defaults: the main, sound and PokeyClockHz clocks, both
        // interrupt rates, the player's seek, long-seek and reply field counts, the sync offset,
        // and the sprite, nose and window geometry. Pairs and quadruples are joined into one
        // comma-separated string. The sprite scale is formatted with the invariant culture so its
        // decimal separator is always a point. Under a culture that writes a decimal comma, a
        // value such as 1.5 would otherwise turn the two-number pair into "1,5,1,5".
        var firefoxDefaults = new FirefoxOptions();
        // Only its sound chip clock is read, for both the 'lair' and 'ace' entries. It is cast to
        // long, so the default is shown as a whole number of hertz.
        var lairDefaults = new LairOptions();
        // This one array instance is assigned to RequiredOptions of every 'rom' entry, so all
        // twelve hold a reference to the same array. The scripted-game entry builds its own array,
        // with the script option in place of the ROM option. Both arrays list the frame file
        // option.
        string[] ModeOpts = ["--roms", "--framefile"];

        // Each entry pairs its FixedArgs, which is 'rom' plus the id for ROM entries and 'singe'
        // alone for the last entry, with the options it lists as required. The disc text describes
        // how a picture number follows from a disc frame, and the Overrides restate that as
        // defaults. For the 'cliff' 24p variant, disc frame 1009 maps to round(0.8 × 1000 + 1) =
        // 801, which matches its offset 9 and its derived scale of 0.8. The 'cobra' offset 0,
        // scale 0.83415 and bias −2.95 match its text: disc frame 1000 gives round(831.2) = 831.
        var list = new List<GameEntry>
        {
            new()
            {
                // Ids are what Find compares, ignoring case with ordinal rules. Find returns the
                // first match in list order, so if two entries had ids that differed only in case,
                // the later one could never be found. Each ROM entry's id also appears as the
                // second word of its FixedArgs.
                Id = "lair",
                Title = lair.Title,
                Mode = "rom",
                FixedArgs = ["rom", "lair"],
                RequiredOptions = ModeOpts,
                Summary = "Dragon's Lair from the original ROM set on an emulated Z80 board; " +
                    "the LED digits are drawn beside or over the video.",
                RomSet = SetOf(lair.ZipName, lair.Definition),
                Disc = new DiscInfo(
                    "lair/lair.txt",
                    [
                        new DiscVariant("hd43", "HD 4:3", "1024x768, 24 fps",
                            "frame offset 151, scale 1.001 (chosen automatically)"),
                        new DiscVariant("sd43", "SD 4:3", "640x480, 23.976 fps",
                            "frame offset 151, scale 1 (chosen automatically)"),
                    ],
                    "Another picture shape is played with offset 151 and scale 1 and a warning; " +
                    "use --frame-offset and --frame-scale if you know the mapping."),
                Window = "1280x720 window for the 4:3 picture, so that the LED bars beside it " +
                    "have room; --window-scale gives a window of the picture's own shape. " +
                    "Never full screen unless asked.",
                Hud = "LED readout (the board's digits): auto = in the side bars of a 4:3 picture " +
                    "when they are wide enough, otherwise over the video.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"), K("start 2", "2"),
                    K("move", "arrow keys", "d-pad or left stick"),
                    K("sword / action", "Left Ctrl", "A"), K("test mode on/off", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", N("130100 cycles per game tick (3.9 MHz at 29.97 Hz); the clock follows the tick rate",
                        help: "Z80 clock in MHz (start-up calibration class 2 by default).")),
                    ("--irq-hz", N("1.10 x the picture rate of the video file",
                        "A step then ends at the end of its clip (docs/spec/dlair-status.md section 9). --tick-hz is the same.",
                        "Game tick (board interrupt) rate in Hz.")),
                    ("--dip-a", V("67", "Default 67: 5 lives, 3 coins per credit. Bit 7 set (E7) = test mode. Sets the whole byte and wins over the game settings (--lives, --coinage, --free-play) that use its bits.",
                        "Raw value of DIP switch bank A as the program reads it.")),
                    ("--dip-b", V("C8", "Default C8: handshake player interface. Sets the whole byte; no game setting uses bank B.",
                        "Raw value of DIP switch bank B as the program reads it.")),
                    ("--ay-clock", V((long)lairDefaults.AyClockHz)),
                    ("--ay-volume", V(lair.DefaultAyVolume,
                        help: "Level of the board's sound chip in the mix (the move-accepted and wrong-move cues).")),
                    ("--boot-speed", V(lair.BootSpeed,
                        help: "Run the program's start-up (calibration and two waits of 480 ticks, about 45 s) "
                            + "this many times faster than real time, black and silent, until its first attract "
                            + "picture (1 = real time).")),
                    ("--search-ms", N("300 ms growing to 950 ms with the distance")),
                    ("--frame-offset", V((long)lair.SdFileOffset)),
                    ("--frame-scale", N("1.001 for the HD 4:3 file, 1 for the SD file")),
                    ("--overlay-size", N("the video size"))),
            },
            new()
            {
                Id = "ace",
                Title = ace.Title,
                Mode = "rom",
                FixedArgs = ["rom", "ace"],
                RequiredOptions = ModeOpts,
                Summary = "Space Ace from the original ROM set (revision A3) on an emulated Z80 board; " +
                    "three skill buttons, eight-way stick.",
                RomSet = SetOf(ace.ZipName, ace.Definition),
                Disc = new DiscInfo(
                    "ace/ace.txt",
                    [new DiscVariant("sd43", "SD 4:3", "640x480, 23.976 fps",
                        "frame offset 2 (one picture less from about disc frame 31500), scale 1 (chosen automatically)")],
                    null),
                Window = "1280x720 window for the 4:3 picture, so that the LED bars beside it " +
                    "have room; --window-scale gives a window of the picture's own shape. " +
                    "Never full screen unless asked.",
                Hud = "LED readout (the board's digits and the skill lamp): auto = in the side bars " +
                    "of a 4:3 picture when they are wide enough, otherwise over the video.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"), K("start 2", "2"),
                    K("move (diagonals by two arrows)", "arrow keys", "d-pad or left stick"),
                    K("action button", "Left Ctrl", "A"),
                    K("skill button 1", "7", "X"), K("skill button 2", "8 or Left Alt", "B"),
                    K("skill button 3", "9 or Space", "right trigger"),
                    K("test mode on/off", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(4.0, help: "Z80 clock in MHz (133467 cycles per game tick: 4.0 MHz at 29.97 Hz, start-up calibration class 3).")),
                    ("--irq-hz", V(Math.Round(30000.0 / 1001.0, 2),
                        "--tick-hz is the same.", "Game tick (board interrupt) rate in Hz; the video file plays at its own rate.")),
                    ("--dip-a", V("01", "Default 01: 5 lives, 2 coins per credit. Sets the whole byte and wins over the game settings (--lives, --coinage) that use its bits.",
                        "Raw value of DIP switch bank A as the program reads it.")),
                    ("--dip-b", V("98", "Default 98: handshake player interface, coin mode. Bit 7 LOW (18) = test mode; 88 = free play. Sets the whole byte and wins over --free-play.",
                        "Raw value of DIP switch bank B as the program reads it.")),
                    ("--ay-clock", V((long)lairDefaults.AyClockHz)),
                    ("--ay-volume", V(ace.DefaultAyVolume,
                        help: "Level of the board's sound chip in the mix (the move-accepted and wrong-move cues).")),
                    ("--boot-speed", V(ace.BootSpeed,
                        help: "Run the program's start-up (about 36 s) this many times faster than real time, "
                            + "black and silent, until its first attract picture (1 = real time).")),
                    ("--search-ms", N("300 ms growing to 950 ms with the distance")),
                    ("--frame-offset", V((long)ace.SdFileOffset)),
                    ("--frame-scale", V(1.0)),
                    ("--overlay-size", N("the video size"))),
            },
            new()
            {
                Id = "cliff",
                Title = "Cliff Hanger",
                Mode = "rom",
                FixedArgs = ["rom", "cliff"],
                RequiredOptions = ModeOpts,
                Summary = "Cliff Hanger on an emulated Z80 board with a video chip whose picture is laid " +
                    "over the disc video.",
                RomSet = SetOf("cliff.zip", CliffGame.Definition),
                Disc = new DiscInfo(
                    "cliff-24p/cliff.txt",
                    [
                        new DiscVariant("24p", "24p progressive", "23.976 fps",
                            "default; frame mapping file = round(0.8 x (disc - 9) + 1)"),
                        new DiscVariant("30i", "30i interlaced", "29.97 fps",
                            "frame mapping file = disc - 9; shown as decoded (no deinterlacing yet)"),
                    ],
                    "The variant is chosen from the video's frame rate (or '24p' / '30i' in its file " +
                    "name). Use one frame file per variant."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The video chip overlay is 3 canvas pixels per chip pixel.",
                Hud = "No LED readout; score and lives are drawn by the video chip overlay.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"),
                    K("start / player 1 button (FEET)", "1", "Menu"), K("player 2 button", "2"),
                    K("stick", "arrow keys", "d-pad or left stick"), K("HAND", "Left Ctrl or Space", "A"),
                    K("FEET", "Left Alt", "B or X"), K("service mode on/off (DIP switch 12)", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(Math.Round(cliffDefaults.CpuClockHz / 1e6, 6), help: "Z80 clock in MHz (the program works at 3.0 to 4.0).")),
                    ("--disc-fold-gain", V(6.0, "The Cliff Hanger track is recorded about 11 dB lower than the other discs; +6 dB is the level it had when the channels were summed.",
                        "Gain of the disc audio after the mono fold, in dB.")),
                    ("--boot-speed", V(24.0, help: "Run the program's start-up (self test, RAM test, about 13 s) "
                        + "this many times faster than real time, black and silent, until the program's first PLAY (1 = real time).")),
                    ("--search-ms", N("max(1000, 950 + distance / 20) ms", null, "Every search takes exactly this long.")),
                    ("--search-latency-ms", V(Ms(cliffTiming.SearchLatencySeconds))),
                    ("--min-seek-ms", V(Ms(cliffTiming.MinSeekSeconds))),
                    ("--seek-speed", V(cliffTiming.SeekFramesPerMs)),
                    ("--frame-offset", V(9L, "The frame file says 6 (open question Q1); 9 matches the measurements.")),
                    ("--frame-scale", N("0.8 for the 23.976 fps 24p file, 1.0 for the 29.97 fps 30i file")),
                    ("--bank0", V("00000000")),
                    ("--bank1", V("01000000")),
                    ("--bank2", V("00000000")),
                    ("--bank3", V("01111000")),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x576 (3 pixels per video-chip pixel)", "Only the width is used: a whole multiple of 256."))),
            },
            new()
            {
                Id = "cobra",
                Title = "Cobra Command",
                Mode = "rom",
                FixedArgs = ["rom", "cobra"],
                RequiredOptions = ModeOpts,
                Summary = "Cobra Command on two emulated 6502 CPUs with two AY sound chips, own tile and " +
                    "sprite graphics over the disc picture and a serial LDP-1000 player.",
                RomSet = SetOf("cobra.zip", CobraGame.Definition),
                Disc = new DiscInfo(
                    "cobra/cobra.txt",
                    [new DiscVariant("25fps", "25 fps file", "25 fps",
                        "frame mapping picture = round(0.83415 x disc - 2.95) (cut test); the frame file's " +
                        "own reading is --frame-scale 0.83417 --frame-bias -0.83")],
                    "A file of another frame rate gets the slope scaled to its rate and a warning."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The tile and sprite overlay is 768x720 (3 pixels per board pixel).",
                Hud = "No LED readout; the board draws its own text and sprites over the disc picture.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"), K("start 2", "2"),
                    K("stick (the reticle)", "arrow keys", "d-pad or left stick"), K("gun", "Left Ctrl", "A"),
                    K("missile", "Left Alt", "B"), K("second gun button", "Space", "right trigger"),
                    K("test mode on/off (restarts the board)", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(Math.Round(cobraDefaults.MainClockHz / 1e6, 6),
                        help: "Clock of both 6502 CPUs in MHz (the program plays the same from 0.5 to 3).")),
                    ("--ay-clock", V((long)cobraDefaults.AyClockHz, help: "Clock of both sound chips in hertz.")),
                    ("--dip-a", V("FF", "Default FF: all switches open; bit 7 low = test mode. Sets the whole byte and wins over the game settings (--lives, --difficulty, --stage-order) that use its bits.",
                        "Port 0x1002 as the program reads it (two hex digits).")),
                    ("--dip-b", V("0F", "Sets the whole nibble and wins over --coinage.",
                        "Port 0x1001, low nibble: the coinage switches (two hex digits).")),
                    ("--boot-speed", V(24.0, help: "Run the program's start-up (power-on test and 21.5 s countdown) "
                        + "this many times faster than real time, black and silent, until the program's first search (1 = real time).")),
                    ("--search-ms", N("max(1000, 600 + distance / 40) ms", null, "Every search takes exactly this long.")),
                    ("--search-latency-ms", V(Ms(cobraTiming.SearchLatencySeconds))),
                    ("--min-seek-ms", V(Ms(cobraTiming.MinSeekSeconds))),
                    ("--seek-speed", V(cobraTiming.SeekFramesPerMs)),
                    ("--frame-offset", V(0L)),
                    ("--frame-scale", V(0.83415)),
                    ("--frame-bias", V(-2.95)),
                    ("--palette-variant", W(help: null,
                        details: "attr = the palette comes from the tile's attribute bits (the default since the colour decode was solved); zero = palette 0 for everything.")),
                    ("--layer-c", V($"{cobraDefaults.LayerCSet}:{cobraDefaults.LayerCBank}:{cobraDefaults.LayerCPalette}")),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x720 (3 pixels per board pixel; the 256x240 picture fills the 4:3 video)"))),
            },
            new()
            {
                Id = "firefox",
                Title = "Firefox",
                Mode = "rom",
                FixedArgs = ["rom", "firefox"],
                RequiredOptions = ModeOpts,
                Summary = "Firefox on a 6809 main board and a 6502 sound board with four POKEY chips and " +
                    "a speech chip, an alpha tile layer and a sprite layer over the disc picture.",
                RomSet = SetOf("firefox.zip", FirefoxGame.Definition),
                Disc = new DiscInfo(
                    "firefox-intra/firefox.txt",
                    [new DiscVariant("intra", "All-intra 640x480", "640x480, 29.97 fps",
                        "one picture per disc frame, picture = disc frame - 1 (an all-intra file is needed " +
                        "for the many searches)")],
                    "--framefile is not needed with --wav-out (headless sound export)."),
                Window = "720 lines high, the width of the picture's shape; the overlay is the 512x512 " +
                    "alpha map with a visible window of 360x448.",
                Hud = "No LED readout; the board's alpha text layer and sprites are drawn over the disc picture.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("aux coin", "3"),
                    K("left trigger (also starts a game)", "1 or Left Ctrl", "A"),
                    K("right trigger", "2", "X"), K("left thumb button", "Left Alt", "B"),
                    K("right thumb button", "Space", "right trigger"),
                    K("flight stick (full deflection)", "arrow keys", "left stick (analogue)"),
                    K("hold the stick at the 3000 / 6000 / 9000-mile / PRO box of the mission select",
                        "F5 / F6 / F7 / F8"),
                    K("self-test on/off (restarts the board)", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(Math.Round(firefoxDefaults.MainClockHz / 1e6, 6), help: "Clock of the main 6809 in MHz.")),
                    ("--ay-clock", V((long)firefoxDefaults.PokeyClockHz, help: "Clock of the POKEY chips in hertz.")),
                    ("--irq-hz", V(firefoxDefaults.IrqHz, "Only rates where the program's F/A reply parity works are sensible: 240, 180; 120 with a reply in every field stalls the program for 18 s (docs/spec/firefox-status.md).",
                        "Rate of the main CPU's periodic interrupt in Hz (240 = game logic at 60 Hz).")),
                    ("--dip-a", V("3F", "Default 3F: coin mode, one coin = two credits; E0-FF = free play with a fixed '3 CREDITS', coins ignored. Sets the whole byte and wins over --coinage and --free-play.",
                        "Port 0x4103 as the program reads it (two hex digits).")),
                    ("--dip-b", V("E1", help: "Port 0x4104 as the program reads it (two hex digits). " +
                        "Bits 1-2: fuel lost per hit, bits 3-4: fuel burn speed (see --gas-hit and --gas-burn).")),
                    ("--frame-offset", V(1L, "Default 1: picture = disc frame - 1.")),
                    ("--frame-scale", V(1.0)),
                    ("--boot-speed", V(24.0, help: "Run the program's start-up (about 1 s of boot) this many "
                        + "times faster than real time, black and silent, until the program's first search (1 = real time).")),
                    ("--seek-fields", V((long)firefoxDefaults.PlayerTiming.SeekFields)),
                    ("--long-seek-fields", V((long)firefoxDefaults.PlayerTiming.LongSeekFields)),
                    ("--reply-fields", V((long)firefoxDefaults.PlayerTiming.ReplyEveryFields)),
                    ("--sync-offset", V((long)firefoxDefaults.SyncIrqOffset)),
                    ("--snd-irq-hz", V(firefoxDefaults.SoundIrqHz)),
                    ("--sound-cpu-mhz", V(Math.Round(firefoxDefaults.SoundClockHz / 1e6, 6))),
                    ("--sprite-origin", V($"{firefoxDefaults.SpriteOriginX},{firefoxDefaults.SpriteOriginY}")),
                    ("--sprite-scale", V(firefoxDefaults.SpriteScaleX.ToString(CultureInfo.InvariantCulture) + "," +
                        firefoxDefaults.SpriteScaleY.ToString(CultureInfo.InvariantCulture))),
                    ("--nose-offset", V($"{firefoxDefaults.NoseOffsetX},{firefoxDefaults.NoseOffsetY}")),
                    ("--overlay-window", V($"{firefoxDefaults.WindowX},{firefoxDefaults.WindowY},{firefoxDefaults.WindowWidth},{firefoxDefaults.WindowHeight}")),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", V("512x512", null, "Resolution of the overlay (default 512x512: one pixel per alpha map pixel)."))),
            },
            new()
            {
                Id = "sdq",
                Title = "Super Don Quix-ote",
                Mode = "rom",
                FixedArgs = ["rom", "sdq"],
                RequiredOptions = ModeOpts,
                Summary = "Super Don Quix-ote on an emulated Z80 board with a 4-bits-per-pixel character " +
                    "picture laid over the disc video, an SN76489 sound chip and a handshake player port.",
                RomSet = SetOf("sdq.zip", Boards.Sdq.SdqGame.Definition),
                Disc = new DiscInfo(
                    "sdq/sdq.txt",
                    [new DiscVariant("30p", "512x480 progressive", "29.97 fps",
                        "frame mapping picture = disc frame - 3600 (the frame file's own number)")],
                    "Needs the 512x480 file with the soundtrack next to it (sdq.m2v, sdq.ogg)."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The character overlay is 768x672 (3 pixels per board pixel).",
                Hud = "No LED readout; the board draws its own text and symbols over the disc picture.",
                Controls = Controls(
                    K("coin (left slot)", "5", "View"), K("coin 2 (right slot)", "6"),
                    K("start", "1", "Menu"), K("start 2", "2"),
                    K("stick", "arrow keys", "d-pad or left stick"),
                    K("sword button", "Left Ctrl or Space", "A or right trigger"),
                    K("test switch on/off", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(Math.Round(new Boards.Sdq.SdqOptions().CpuClockHz / 1e6, 6), help: "Z80 clock in MHz.")),
                    ("--dip-a", V("FF", "Default FF: the factory settings (all switches open). A closed switch reads 0. Sets the whole byte and wins over the game settings (--free-play, --lives, ...) that use its bits.",
                        "Port 2 as the program reads it (two hex digits): DIP switch bank 1, switch 1 = bit 7.")),
                    ("--dip-b", V("FF", "Sets the whole byte and wins over --coinage.",
                        "Port 3 as the program reads it (two hex digits): DIP switch bank 2 (the coin switches).")),
                    ("--search-ms", V(900L, help: "Every search takes exactly this long.")),
                    ("--frame-offset", V(3600L, "The frame file says 3600: the first picture of the file is disc frame 3600.")),
                    ("--frame-scale", V(1.0)),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x672 (3 pixels per board pixel)"))),
            },
            new()
            {
                Id = "roadblaster",
                Title = "Road Blaster",
                Mode = "rom",
                FixedArgs = ["rom", "roadblaster"],
                RequiredOptions = ModeOpts,
                Summary = "Road Blaster on the board of Cobra Command: two emulated 6502 CPUs with two AY " +
                    "sound chips, own tile and sprite graphics (the instrument panel) over the disc picture " +
                    "and a serial LDP-1000 player.",
                RomSet = SetOf("roadblaster.zip", RoadBlasterGame.Definition),
                Disc = new DiscInfo(
                    "roadblaster/roadblaster.txt",
                    [new DiscVariant("30p", "512x480 progressive", "29.97 fps",
                        "frame mapping picture = disc frame - 1 (cut test at the clip starts)")],
                    "Needs the 512x480 file with the soundtrack next to it (rb.m2v, rb.ogg)."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The tile and sprite overlay is 768x720 (3 pixels per board pixel).",
                Hud = "No LED readout; the board draws its own text, instrument panel and sprites over the disc picture.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"), K("start 2", "2"),
                    K("steer", "Left / Right arrow", "d-pad or left stick"), K("gas", "Left Ctrl", "A"),
                    K("brake", "Left Alt", "B"), K("turbo", "Space", "right trigger"),
                    K("test mode on/off (restarts the board)", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(Math.Round(cobraDefaults.MainClockHz / 1e6, 6), help: "Clock of both 6502 CPUs in MHz.")),
                    ("--ay-clock", V((long)cobraDefaults.AyClockHz, help: "Clock of both sound chips in hertz.")),
                    ("--ay-volume", V(1.5,
                        help: "Level of the board's sound chips in the mix (the arrow and prompt beeps are quiet next to the disc audio).")),
                    ("--dip-a", V("FF", "Default FF: all switches open; bit 7 low = test mode.",
                        "Port 0x1002 as the program reads it (two hex digits).")),
                    ("--dip-b", V("0F", help: "Port 0x1001, low nibble: the coinage switches (two hex digits).")),
                    ("--boot-speed", V(24.0, help: "Run the program's start-up (power-on test and countdown) this "
                        + "many times faster than real time, black and silent, until the program's first search (1 = real time).")),
                    ("--search-ms", N("max(1000, 600 + distance / 40) ms", null, "Every search takes exactly this long.")),
                    ("--search-latency-ms", V(Ms(cobraTiming.SearchLatencySeconds))),
                    ("--min-seek-ms", V(Ms(cobraTiming.MinSeekSeconds))),
                    ("--seek-speed", V(cobraTiming.SeekFramesPerMs)),
                    ("--frame-offset", V(1L, "Default 1: picture = disc frame - 1.")),
                    ("--frame-scale", V(1.0)),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x720 (3 pixels per board pixel; the 256x240 picture fills the 4:3 video)"))),
            },
            new()
            {
                Id = "badlands",
                Title = "Badlands",
                Mode = "rom",
                FixedArgs = ["rom", "badlands"],
                RequiredOptions = ModeOpts,
                Summary = "Badlands on an emulated 6809 board with a 4-bits-per-pixel character picture " +
                    "laid over the disc video, two SN76489 sound chips and a Pioneer-type player with a " +
                    "status strobe.",
                RomSet = SetOf("badlands.zip", Boards.Badlands.BadlandsGame.Definition),
                Disc = new DiscInfo(
                    "badlands/badlands.txt",
                    [new DiscVariant("30p", "640x480 progressive", "29.97 fps",
                        "frame mapping picture = disc frame - 152 (cut test at the clip starts 2814 and 3179; the frame file says 151)")],
                    "Needs the 640x480 file with the soundtrack next to it (badlands-pc.m2v, badlands-pc.ogg)."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The character overlay is 768x672 (3 pixels per board pixel).",
                Hud = "No LED readout; the board draws its own text over the disc picture.",
                Controls = Controls(
                    K("coin (slot 1)", "5", "View"), K("coin 2", "6"),
                    K("start (with the opening dialogue)", "1", "Menu"),
                    K("pass (without the dialogue)", "2", null),
                    K("shoot", "Left Ctrl or Space", "A or right trigger"), K("service", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(Math.Round(new Boards.Badlands.BadlandsOptions().CpuClockHz / 1e6, 6), help: "6809 clock in MHz.")),
                    ("--firq-lines", V(32L, "32 = the 16V bit of the video counter (492 per second), 64 = 32V (246 per second), 256 = one per field.",
                        "Video lines between two sound interrupts.")),
                    ("--psg-volume", V(2.0, help: "Level of the sound chip in the mix, 1 to 6.")),
                    ("--tone-levels", V("1,0,1", help: "Levels of the three tone channels against the noise channel, a,b,c each 0 to 1.")),
                    ("--psg-mhz", V(Math.Round(new Boards.Badlands.BadlandsOptions().PsgClockHz / 1e6, 6), "Every pitch of the board's sound follows it (the program's shot sweeps a tone down and adds noise at the pitch of the third tone). Not on the schematic.",
                        "Clock of the SN76489 sound chip in MHz.")),
                    ("--dip-a", V("FF", "Default FF: 1 coin 1 play. A closed switch reads 0. Sets the whole byte and wins over --coinage and --free-play.",
                        "Port 0x0800 as the program reads it (two hex digits): DIP bank 1, switches 1-4 = the coins and plays table.")),
                    ("--dip-b", V("7E", "Default 7E: 3 lives, sound on. Sets the whole byte and wins over --lives and --demo-sound.",
                        "Port 0x0000 as the program reads it (two hex digits): DIP bank 2, switches 1-2 = lives, switch 8 = attract sound.")),
                    ("--search-ms", V(900L, help: "Every search takes exactly this long.")),
                    ("--frame-offset", V(151L, "The frame file says 151; the cuts at the clip starts are one picture earlier than that reading, so the mapping subtracts one more (bias -1).")),
                    ("--frame-scale", V(1.0)),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x672 (3 pixels per board pixel)"))),
            },
            new()
            {
                Id = "bega",
                Title = "Bega's Battle",
                Mode = "rom",
                FixedArgs = ["rom", "bega"],
                RequiredOptions = ModeOpts,
                Summary = "Bega's Battle on the board of Cobra Command and Road Blaster: two emulated 6502 " +
                    "CPUs with two AY sound chips, own tile and sprite graphics over the disc picture and a " +
                    "serial LDP-1000 player. First test version.",
                RomSet = SetOf("bega.zip", BegaGame.Definition),
                Disc = new DiscInfo(
                    "bega/bega.txt",
                    [new DiscVariant("30p", "512x480 progressive", "29.97 fps",
                        "frame mapping picture = disc frame - 300 (the frame file says 299; the scene cuts say 300)")],
                    "Needs the 512x480 file with the soundtrack next to it (bega.m2v, bega.ogg)."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The tile and sprite overlay is 768x720 (3 pixels per board pixel).",
                Hud = "No LED readout; the board draws its own text and sprites over the disc picture.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"), K("start 2", "2"),
                    K("move", "arrow keys", "d-pad or left stick"), K("button 1", "Left Ctrl", "A"),
                    K("button 2", "Left Alt", "B"), K("button 3", "Space", "right trigger"),
                    K("test mode on/off (restarts the board)", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(Math.Round(cobraDefaults.MainClockHz / 1e6, 6), help: "Clock of both 6502 CPUs in MHz.")),
                    ("--ay-clock", V((long)cobraDefaults.AyClockHz, help: "Clock of both sound chips in hertz.")),
                    ("--ay-volume", V(0.5, help: "Level of the board's sound chips in the mix.")),
                    ("--dip-a", V("FF", "Default FF: all switches open; bit 7 low = test mode.",
                        "Port 0x1002 as the program reads it (two hex digits).")),
                    ("--dip-b", V("0F", help: "Port 0x1001, low nibble: the coinage switches (two hex digits).")),
                    ("--boot-speed", V(24.0, help: "Run the program's start-up (power-on test and countdown) this "
                        + "many times faster than real time, black and silent, until the program's first search (1 = real time).")),
                    ("--search-ms", N("max(1000, 600 + distance / 40) ms", null, "Every search takes exactly this long.")),
                    ("--search-latency-ms", V(Ms(cobraTiming.SearchLatencySeconds))),
                    ("--min-seek-ms", V(Ms(cobraTiming.MinSeekSeconds))),
                    ("--seek-speed", V(cobraTiming.SeekFramesPerMs)),
                    ("--frame-offset", V(300L, "Default 300: picture = disc frame - 300.")),
                    ("--frame-scale", V(1.0)),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x720 (3 pixels per board pixel; the 256x240 picture fills the 4:3 video)"))),
            },
            new()
            {
                Id = "esh",
                Title = "Esh's Aurunmilla",
                Mode = "rom",
                FixedArgs = ["rom", "esh"],
                RequiredOptions = ModeOpts,
                Summary = "Esh's Aurunmilla (Funai/Gakken 1983) on its own board: one emulated Z80, a tile " +
                    "layer over the disc picture and a parallel LD-V1000 player interface. First test version.",
                RomSet = SetOf("esh.zip", Boards.Esh.EshGame.Definition),
                Disc = new DiscInfo(
                    "esh/esh.txt",
                    [new DiscVariant("30p", "progressive", "29.97 fps",
                        "frame mapping picture = disc frame (the frame file starts at disc frame 0; first reading)")],
                    "Needs the video file with the soundtrack next to it (esh.m2v, esh.ogg)."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The tile overlay is 768x720 (3 pixels per board pixel).",
                Hud = "No LED readout; the board draws its own text over the disc picture.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"), K("start 2", "2"),
                    K("move", "arrow keys", "d-pad or left stick"), K("action", "Left Ctrl", "A"),
                    K("action 2", "Left Alt", "B"), K("test switch (toggle)", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(3.072, help: "Clock of the Z80 in MHz.")),
                    ("--boot-speed", V(1.0, help: "Run the program's start-up this many times faster than real time, black and silent, until the program's first PLAY (1 = real time).")),
                    ("--search-ms", N("900 ms", null, "Every search takes exactly this long.")),
                    ("--frame-offset", V(0L, "Default 0: picture = disc frame.")),
                    ("--frame-scale", V(1.0)),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x720 (3 pixels per board pixel; the 256x240 picture fills the 4:3 video)"))),
            },
            new()
            {
                Id = "interstellar",
                Title = "Inter Stellar Laser Fantasy",
                Mode = "rom",
                FixedArgs = ["rom", "interstellar"],
                RequiredOptions = ModeOpts,
                Summary = "Inter Stellar Laser Fantasy (Funai/ESP 1983) on its own board: three emulated " +
                    "Z80 (game, laserdisc controller, sound), a tile and sprite layer over the disc picture. " +
                    "First test version; board sound with a rough speech chip.",
                RomSet = SetOf("interstellar.zip", Boards.Interstellar.InterstellarGame.Definition),
                Disc = new DiscInfo(
                    "interstellar/interstellar.txt",
                    [new DiscVariant("30p", "progressive", "29.97 fps",
                        "frame mapping picture = disc frame - 1 (the frame file starts at disc frame 1; the scene cuts agree)")],
                    "Needs the video file with the soundtrack next to it (interstellar.m2v, interstellar.ogg)."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The overlay is 768x720 (3 pixels per board pixel).",
                Hud = "No LED readout; the board draws its own text and sprites over the disc picture.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"), K("start 2", "2"),
                    K("move (FR left/right)", "Left, Right", "d-pad or left stick"), K("fazer", "Left Ctrl", "A"),
                    K("burn", "Left Alt", "B"), K("flap left", "Z", "left trigger"), K("flap right", "X, Space", "right trigger"),
                    K("test switch (toggle)", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(3.072, help: "Clock of the three Z80 in MHz.")),
                    ("--boot-speed", V(1.0, help: "Run the program's start-up this many times faster than real time, black and silent, until the program's first PLAY (1 = real time).")),
                    ("--search-ms", N("900 ms", null, "Every search takes exactly this long.")),
                    ("--frame-offset", V(1L, "Default 1: picture = disc frame - 1.")),
                    ("--frame-scale", V(1.0)),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x720 (3 pixels per board pixel; the 256x240 picture fills the 4:3 video)"))),
            },
            new()
            {
                Id = "mach3",
                Title = "M.A.C.H. 3",
                Mode = "rom",
                FixedArgs = ["rom", "mach3"],
                RequiredOptions = ModeOpts,
                Summary = "M.A.C.H. 3 (Mylstar 1983) on its own board: an emulated 8088, a tile and object " +
                    "layer over the disc picture, the interface board with the audio-track target data " +
                    "(m3target.bin). First test version; board sound with a rough speech chip.",
                RomSet = SetOf("mach3.zip", Boards.Mach3.Mach3Game.Definition),
                Disc = new DiscInfo(
                    "mach3/mach3.txt",
                    [new DiscVariant("30i", "interlaced", "29.97 fps",
                        "frame mapping picture = disc frame (first reading; see the spec)")],
                    "Needs the video file with the soundtrack next to it (mach3.m2v, mach3.ogg)."),
                Window = "720 lines high, the width of the picture's shape (--window-scale scales it, " +
                    "--window-size sets it). The overlay is 768x720 (3 pixels per board pixel).",
                Hud = "No LED readout; the board draws its own text and sprites over the disc picture.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"), K("start 2", "2"),
                    K("move", "Arrow keys", "d-pad or left stick"), K("fire", "Left Ctrl", "A"),
                    K("fire 2", "Left Alt", "B"), K("select (test mode)", "7", "X"), K("test switch (toggle)", "F2")),
                Overrides = Ov(
                    ("--cpu-mhz", V(5.0, help: "Clock of the 8088 in MHz.")),
                    ("--boot-speed", V(8.0, help: "Run the program's start-up this many times faster than real time, black and silent, until the program's first PLAY (1 = real time).")),
                    ("--search-ms", N("900 ms", null, "Every search takes exactly this long.")),
                    ("--frame-offset", V(0L, "Default 0: picture = disc frame.")),
                    ("--frame-scale", V(1.0)),
                    ("--window-scale", W("Window size as a multiple of 720 lines (0.5 gives a small window).")),
                    ("--overlay-size", N("768x720 (3 pixels per board pixel; the 256x240 picture fills the 4:3 video)"))),
            },
            new()
            {
                Id = "singe",
                Title = "Singe game",
                Mode = "singe",
                FixedArgs = ["singe"],
                RequiredOptions = ["--script", "--framefile"],
                Summary = "A Singe-style scripted game (for example Time Gal, Ninja Hayate): a Lua 5.1 " +
                    "script drives the disc, the overlay, the sound and the input. The script and its " +
                    "files come from the user.",
                RomSet = null,
                Disc = new DiscInfo(
                    "timegal/timegal.txt",
                    [new DiscVariant("any", "Whatever the game ships", "any MPEG-2 video",
                        "the script decides what it plays; the game folder keeps its original layout " +
                        "(the folder that contains a 'singe' folder is the root, ace works it out from --script)")],
                    "The disc's audio is <name>.ogg next to the video; a script may load further files from its game folder."),
                Window = "480 lines high (--window-scale scales it), the width of the picture's shape; " +
                    "a window, never full screen unless asked.",
                Hud = "No LED readout; the script draws its own overlay.",
                Controls = Controls(
                    K("coin", "5", "View"), K("coin 2", "6"), K("start", "1", "Menu"),
                    K("move", "arrow keys", "d-pad or left stick"), K("button 1", "Left Ctrl", "A"),
                    K("button 2", "Left Alt", "B"), K("button 3", "Space", "right trigger"), K("service menu", "F2")),
                Overrides = Ov(
                    ("--window-scale", W()),
                    ("--overlay-size", N("half the video size"))),
                Notes =
                [
                    "Saved files of the script go to the per-user folder (or --write-dir); the game folder " +
                    "is not written unless --allow-game-writes is given.",
                    "Singe has no per-game metadata: every Singe script folder is its own game for a " +
                    "launcher (id = the folder name as a slug, title from the launcher's own game.json); " +
                    "see docs/INTEGRATION.md section 12.",
                ],
            },
        };
        // The list is handed back as a read-only view. The Lazy stores this one instance, and All,
        // Find and RomIds all read from it rather than building a new list.
        return list;
    }

    /// <summary>The CLI's own shortcuts that work with every game.</summary>
    private static readonly ControlInfo[] CommonTail =
    [
        K("pause", "P", "Y"),
        K("full screen on/off", "F11"),
        K("quit", "Esc (or close the window)"),
    ];
}
