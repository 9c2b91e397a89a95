using System.Collections.Generic;
using System.Linq;
using RennoRex.Boards.Badlands;
using RennoRex.Boards.Cliff;
using RennoRex.Boards.Cobra;
using RennoRex.Boards.Esh;
using RennoRex.Boards.Firefox;
using RennoRex.Boards.Interstellar;
using RennoRex.Boards.Lair;
using RennoRex.Boards.Sdq;
using RennoRex.Machine;

namespace RennoRex.App.Cli;

// Game settings and per game DIP switches, in one model.

// One setting value: the choice the launcher offers, the switch writes it makes, and what it means.
public sealed record SettingChoice( string Value, string Label, DipPatch[] Patches, string? Note = null );

// One per game setting: a game option the cabinet's program reads. Values are enumerated, not typed.
public sealed class GameSetting
{
    // The game's launcher word ("lair", "esh", ...), and the setting's name within it.
    public required string Game { get; init; }
    public required string Option { get; init; }

    // The values the cabinet's program reads, each as a named choice.
    public required SettingChoice[] Choices { get; init; }

    // The value the emulator uses when the option is not given.
    public required string Default { get; init; }

    // A short sentence for --help, and a longer one saying what the setting does.
    public string? Help { get; init; }

    /// <summary>
    /// Details may be null. For a non-flag setting with choices a and b, default a,
    /// DetailsWithChoices still gives "Values: a = ... (default); b = ...".
    /// </summary>
    public string? Details { get; init; }

    // What the dialog's tab is called, when the setting has one of its own.
    public string? Title { get; init; }

    // A flag is a setting with exactly one, "true", value.
    public bool IsFlag => Choices.Length == 1 && Choices[0].Value == "true";

    /// <summary>
    /// A new array on each call, in the order of Choices.
    /// </summary>
    public string[] Values => [.. Choices.Select(c => c.Value)];

    // The choice a value means, if the value is one the setting allows.
    public SettingChoice? Find(string value) => Choices.FirstOrDefault(c => c.Value == value);

    // Details, plus the choices ("Values: ...") unless the setting is a flag.
    public string DetailsWithChoices() => IsFlag
        ? Details ?? ""
        : ((Details is null ? "" : Details + " ")
            + "Values: " + string.Join("; ", Choices.Select(c => c.Value + " = " + c.Label
                + (c.Value == Default ? " (default)" : "")))
            + ".");
}

// One write to a switch: the switch's slot, the bits it touches, and the value of those bits.
public sealed record DipPatch( int Slot, byte Mask, byte Bits );

/// <summary>
/// The switch table of one game: parallel arrays indexed by slot, with one entry per switch.
/// </summary>
public sealed class GameDips
{
    // The game's launcher word ("lair", "esh", ...).
    public required string Game { get; init; }

    // The switches' names, in the order the options are numbered.
    public required string[] Names { get; init; }

    // What each switch reads and writes: a port address or a RAM location.
    public required string[] Ports { get; init; }

    // The value the emulator uses for each switch when an option is not given.
    public required byte[] Defaults { get; init; }

    /// <summary>
    /// Count comes from Names alone, so the other arrays must have as many entries.
    /// </summary>
    public int Count => Names.Length;

    // The raw option for each switch, or null for a switch that has none.
    public required string?[] RawOptions { get; init; }

    /// <summary>
    /// The slot must lie in 0..Count-1, or the array index throws. This is false for all seven esh
    /// slots and for cliff slot 0.
    /// </summary>
    public bool Used( int slot ) => RawOptions[slot] is not null;

    // Built once per game and cached.
    private static readonly Dictionary<string, GameDips> Cache = [];

    public static GameDips? For( string game )
    {
        // Dictionary is not safe for concurrent use, so the lookup, the build and the insert all
        // happen under one lock. A game is therefore built at most once.
        lock ( Cache )
        {
            // Every caller of a game gets the same instance, so its arrays are shared between
            // them.
            if ( Cache.TryGetValue( game, out GameDips? cached ) )
                return cached;
            GameDips? built = Build( game );
            // An unknown game yields null and is never cached, so each call for it runs Build
            // again and gets null again.
            if ( built is not null )
                Cache[game] = built;
            return built;
        }
    }

    /// <summary>
    /// For every game, Names, Ports, Defaults and RawOptions have the same length and are indexed
    /// by the same slot. The esh defaults are cloned, so a write to Defaults leaves
    /// EshOptions.DefaultSettings untouched.
    /// </summary>
    private static GameDips? Build( string game ) => game switch
    {
        "lair" or "ace" => new GameDips
        {
            Game = game,
            Names = ["A", "B"],
            Ports = ["sound chip port A (register 14)", "sound chip port B (register 15)"],
            Defaults = [GameProfile.ByName( game ).DefaultDipA, GameProfile.ByName( game ).DefaultDipB],
            RawOptions = ["--dip-a", "--dip-b"],
        },
        "cobra" => new GameDips
        {
            Game = game,
            Names = ["A", "B"],
            Ports = ["port 0x1002", "port 0x1001, low nibble"],
            Defaults = [new CobraOptions().DipRaw1002, (byte)(new CobraOptions().DipRaw1001 & 0x0F)],
            RawOptions = ["--dip-a", "--dip-b"],
        },
        "bega" or "roadblaster" => new GameDips
        {
            Game = game,
            Names = ["A", "B"],
            Ports = ["port 0x1002", "port 0x1001, low nibble"],
            Defaults = [new CobraOptions().DipRaw1002, (byte)(new CobraOptions().DipRaw1001 & 0x0F)],
            RawOptions = ["--dip-a", "--dip-b"],
        },
        "firefox" => new GameDips
        {
            Game = game,
            Names = ["A", "B"],
            Ports = ["port 0x4103", "port 0x4104"],
            Defaults = [new FirefoxOptions().Dip4103, new FirefoxOptions().Dip4104],
            RawOptions = ["--dip-a", "--dip-b"],
        },
        "badlands" => new GameDips
        {
            Game = game,
            Names = ["A", "B"],
            Ports = ["0x0800 (DIP bank 1: credits)", "0x0000 (DIP bank 2: lives, sound)"],
            Defaults = [new BadlandsOptions().DipA, new BadlandsOptions().DipB],
            RawOptions = ["--dip-a", "--dip-b"],
        },
        "sdq" => new GameDips
        {
            Game = game,
            Names = ["A", "B"],
            Ports = ["port 2 (DIP bank 1)", "port 3 (DIP bank 2)"],
            Defaults = [new SdqOptions().DipA, new SdqOptions().DipB],
            RawOptions = ["--dip-a", "--dip-b"],
        },
        "esh" => new GameDips
        {
            Game = game,
            Names = ["coins 1", "coins 2", "credits 1", "credits 2", "ships", "second play", "demo sound"],
            Ports = ["RAM 0xE45F", "RAM 0xE460", "RAM 0xE461", "RAM 0xE462", "RAM 0xE463", "RAM 0xE464", "RAM 0xE465"],
            Defaults = (byte[])EshOptions.DefaultSettings.Clone(),
            // No raw option of their own: the switches are set through the game's settings.
            RawOptions = new string?[7],
        },
        "interstellar" => new GameDips
        {
            Game = game,
            Names = ["A", "B"],
            Ports = ["DSW1 (switches 1-6 = bits 0-5)", "DSW2 (switches 1-5 = bits 0-4)"],
            Defaults = [new InterstellarOptions().Dsw1, new InterstellarOptions().Dsw2],
            RawOptions = ["--dip-a", "--dip-b"],
        },
        "mach3" => new GameDips
        {
            Game = game,
            Names = ["A"],
            Ports = ["the eight switches (switch n = bit n - 1, a set bit is ON, as the program has them after its own shuffling)"],
            Defaults = [0x49],
            RawOptions = ["--dip-a"],
        },
        "cliff" => new GameDips
        {
            Game = game,
            Names = ["unused", "row 1", "row 2", "row 3", "row 4"],
            Ports = ["-", "switch matrix row 1 (switches 28-35)",
                "switch matrix row 2 (switches 20-27)",
                "switch matrix row 3 (switches 12-19)",
                "switch matrix row 4 (switches 4-11)"],
            Defaults = [CliffOptions.WithLauncherDefaults().DipRaw[0],
                CliffOptions.WithLauncherDefaults().DipRaw[1], CliffOptions.WithLauncherDefaults().DipRaw[2],
                CliffOptions.WithLauncherDefaults().DipRaw[3], CliffOptions.WithLauncherDefaults().DipRaw[4]],
            // Row 0 has no option of its own; the four matrix rows are set by the bank options.
            RawOptions = [null, "--bank3", "--bank2", "--bank1", "--bank0"],
        },
        _ => null,
    };
}

// The switch values a run uses, where each came from, and which options applied or were ignored.
public sealed class DipPlan
{
    /// <summary>
    /// Effective and Source are indexed by the same slots as the arrays of Dips.
    /// </summary>
    public required GameDips Dips { get; init; }

    // The value each switch ends up holding.
    public required byte[] Effective { get; init; }

    /// <summary>
    /// Where each slot's value came from, one entry per switch.
    /// </summary>
    public required DipSource[] Source { get; init; }

    /// <summary>
    /// A switch counts as changed by its source, not by comparing Effective with Defaults. An
    /// option that sets a switch to its default value still counts as a change.
    /// </summary>
    public bool Changed( int slot ) => Source[slot] != DipSource.Default;

    public string Game => Dips.Game;

    /// <summary>
    /// The options that took effect, with the value each gave.
    /// </summary>
    public List<(string Option, string Value)> Applied { get; } = [];

    /// <summary>
    /// The options that were not used, each with the raw option that overrode it.
    /// </summary>
    public List<(string Option, string Value, string RawOption)> Ignored { get; } = [];
}
