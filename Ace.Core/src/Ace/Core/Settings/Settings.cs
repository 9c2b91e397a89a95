using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace Ace.Core.Settings;

/// <summary>The contents of settings.json: the GUI's own choices and each game's settings.</summary>
public sealed class AceSettings
{
    /// <summary>The GUI opens full screen.</summary>
    public bool FullScreen { get; set; }
    /// <summary>The game-list view; "couch" also means full screen.</summary>
    public string View { get; set; } = "list";
    /// <summary>
    /// A property the file leaves out keeps its initialiser, because deserialising leaves missing
    /// properties untouched.
    /// </summary>
    public bool Crt { get; set; }
    /// <summary>Whether the GUI plays its own sounds.</summary>
    public bool MenuSounds { get; set; } = true;
    /// <summary>The volume of a game, where 1 is full.</summary>
    public double GameVolume { get; set; } = 1.0;
    /// <summary>The volume of Ace's own sounds, where 1 is full.</summary>
    public double MenuVolume { get; set; } = 0.7;
    /// <summary>The volume of clips, where 1 is full.</summary>
    public double ClipVolume { get; set; } = 0.5;
    /// <summary>Whether missing artwork may be downloaded.</summary>
    public bool DownloadArt { get; set; } = true;
    /// <summary>Set once the first-run notice has been shown.</summary>
    public bool FirstRunDone { get; set; }
    /// <summary>The game shown when Ace opens, as a catalogue name.</summary>
    public string? LastGame { get; set; }
    /// <summary>The game folders the user added.</summary>
    public List<string> Folders { get; set; } = [];
    /// <summary>Game folders the GUI no longer shows.</summary>
    public List<string> Removed { get; set; } = [];
    /// <summary>
    /// This has no initialiser, so it stays null when the file leaves it out.
    /// </summary>
    public string? DevEmulator { get; set; }
    /// <summary>Each game's settings, by name, ignoring case.</summary>
    public Dictionary<string, GameSettings> Games { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the GUI runs full screen: when set so, or in the couch view.</summary>
    public bool WantsFullScreen() => FullScreen || View == "couch";
}

/// <summary>A game's remembered choices, as stored under "games" in settings.json.</summary>
public sealed class GameSettings
{
    /// <summary>The user marked the game as a favourite.</summary>
    public bool Favourite { get; set; }
    /// <summary>The version last chosen.</summary>
    public string? LastVersion { get; set; }
    /// <summary>Key bindings, by name, ignoring case.</summary>
    public Dictionary<string, List<string>> Keys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Pad bindings, by name, ignoring case.</summary>
    public Dictionary<string, List<string>> Pads { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>The user's option choices for the whole game, keyed by catalogue option name.</summary>
    public Dictionary<string, object?> Values { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Per-version option choices, keyed by catalogue version key then option name.</summary>
    public Dictionary<string, Dictionary<string, object?>> VersionValues { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}
