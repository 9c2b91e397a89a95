namespace RennoRex.App.Cli;

/// <summary>
/// The groups of the option table, in the order the help text and the catalog
/// show them, each with its title.
/// </summary>
public static class OptionGroups
{
    /// <summary>
    /// HelpText compares these values with OptionSpec.Group by ordinal ==, so the option table must
    /// use them exactly, case included. The help text loops only over All, so an option whose group
    /// has no entry there never appears in it.
    /// </summary>
    public const string Files = "files";
    public const string Game = "game";
    public const string Video = "video";
    public const string Audio = "audio";
    public const string Input = "input";
    public const string Timing = "timing";
    public const string Display = "display";
    public const string Cheats = "cheats";
    /// <summary>
    /// The order of All is the order of the sections in the help text. A new group needs an entry
    /// in All with its title before its options are shown.
    /// </summary>
    public const string Advanced = "advanced";

    /// <summary>Every group with its title.</summary>
    public static readonly (string Group, string Title)[] All =
    [
        (Files, "Files and folders"),
        (Game, "Game settings"),
        (Video, "Video and window"),
        (Audio, "Audio"),
        (Input, "Input"),
        (Timing, "Timing and player"),
        (Display, "Display, HUD and overlay"),
        (Cheats, "Cheats"),
        (Advanced, "Debug and advanced"),
    ];
}

/// <summary>
/// The identifiers of the games: the ROM games and the Singe game, with the
/// lists the option table uses to say which games an option applies to.
/// </summary>
public static class GameIds
{
    /// <summary>The identifier of the Singe game (a script of its own).</summary>
    public const string Singe = "singe";

    /// <summary>The identifier of the Lair disc.</summary>
    public const string Lair = "lair";

    /// <summary>The identifier of the Ace disc.</summary>
    public const string Ace = "ace";

    /// <summary>The identifier of the Cliff disc.</summary>
    public const string Cliff = "cliff";

    /// <summary>The identifier of the Cobra disc.</summary>
    public const string Cobra = "cobra";

    /// <summary>The identifier of the Firefox disc.</summary>
    public const string Firefox = "firefox";

    /// <summary>The identifier of the Sdq disc.</summary>
    public const string Sdq = "sdq";

    /// <summary>The identifier of the RoadBlaster disc.</summary>
    public const string RoadBlaster = "roadblaster";

    /// <summary>The identifier of the Badlands disc.</summary>
    public const string Badlands = "badlands";

    /// <summary>The identifier of the Bega's Battle disc.</summary>
    public const string Bega = "bega";

    /// <summary>The identifier of the Esh disc.</summary>
    public const string Esh = "esh";

    /// <summary>The identifier of the Interstellar disc.</summary>
    public const string Interstellar = "interstellar";
    
    /// <summary>The identifier of the Mach 3 disc.</summary>
    public const string Mach3 = "mach3";

    /// <summary>Every game that opens a window.</summary>
    public static readonly string[] All =
    [
        Lair, Ace, Cliff, Cobra, Firefox, Sdq, RoadBlaster, Badlands, Bega, Esh, Interstellar, Mach3, Singe,
    ];

    /// <summary>The games that go through a ROM set (the ROM games).</summary>
    public static readonly string[] Rom =
    [
        Lair, Ace, Cliff, Cobra, Firefox, Sdq, RoadBlaster, Badlands, Bega, Esh, Interstellar, Mach3,
    ];

    /// <summary>The Lair / Ace family.</summary>
    public static readonly string[] LairFamily = [Lair, Ace];
}
