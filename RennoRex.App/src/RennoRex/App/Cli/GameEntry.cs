using System.Text;
using RennoRex.Machine.Roms;

namespace RennoRex.App.Cli;

/// <summary>
/// One ROM set: its default zip name plus the files that must sit in the zip.
/// </summary>
public sealed record RomSetInfo(
    string Zip,
    string Description,
    IReadOnlyList<RomFileInfo> Files);

/// <summary>
/// One variant of a game's disc: its id, label, picture and optional notes.
/// </summary>
public sealed record DiscVariant(
    string Id,
    string Label,
    string Picture,
    string? Notes);

/// <summary>
/// The disc-image requirement for a game, and the disc variant(s) it runs with.
/// FrameFileExample is an example of the per-frame file name pattern.
/// </summary>
public sealed record DiscInfo(
    string FrameFileExample,
    IReadOnlyList<DiscVariant> Variants,
    string? Notes = null);

/// <summary>
/// One player input: the action, its keyboard key, and optionally a gamepad button.
/// </summary>
public sealed record ControlInfo(
    string Action,
    string Keyboard,
    string? Gamepad = null);

/// <summary>
/// A game's difference from the common defaults, with optional display text.
/// </summary>
public sealed class OptionOverride
{
    /// <summary>True when this override replaces the Options entry's default.</summary>
    public bool DefaultSet { get; private init; }
    /// <summary>Effective default when DefaultSet.</summary>
    public object? Default { get; private init; }
    /// <summary>Replaces the default note when DefaultSet.</summary>
    public string? DefaultNote { get; private init; }
    /// <summary>Game-specific help line; null leaves the Options entry's help in place.</summary>
    public string? Help { get; private init; }
    /// <summary>Game-specific explanation; null leaves it.</summary>
    public string? Details { get; private init; }

    /// <summary>A changed default value.</summary>
    public static OptionOverride Value(object value, string? details = null, string? help = null) =>
        new() { DefaultSet = true, Default = value, Details = details, Help = help };

    /// <summary>A default reported as text only.</summary>
    public static OptionOverride Derived(string note, string? details = null, string? help = null) =>
        new() { DefaultSet = true, DefaultNote = note, Details = details, Help = help };

    /// <summary>Game-specific wording only; the Options entry's default still holds.</summary>
    public static OptionOverride Wording(string? help = null, string? details = null) =>
        new() { Help = help, Details = details };
}

/// <summary>
/// One option of one game after applying its per-game settings or overrides.
/// </summary>
public sealed record ResolvedOption(
    OptionSpec Spec,
    object? Default,
    string? DefaultNote,
    string Help,
    string Details,
    bool Overridden,
    GameSetting? Setting = null)
{
    /// <summary>
    /// Rendered from Default alone, so a Derived override shows the text for null here; its wording
    /// is in DefaultNote.
    /// </summary>
    public string DefaultText => OptionSpec.DefaultText(Default);
}

/// <summary>
/// One startable game: its arguments, media, controls and per-game option differences.
/// </summary>
public sealed class GameEntry
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public required string Mode { get; init; }
    public required string[] FixedArgs { get; init; }
    public required string Summary { get; init; }
    public required string[] RequiredOptions { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];

    /// <summary>
    /// Per-game differences from the common defaults (see OptionOverride).
    /// </summary>
    public IReadOnlyDictionary<string, OptionOverride> Overrides { get; init; } =
        new Dictionary<string, OptionOverride>();

    /// <summary>
    /// The ROM set the game uses, if any.
    /// </summary>
    public RomSetInfo? RomSet { get; init; }

    /// <summary>
    /// The disc image the game reads its frames from.
    /// </summary>
    public required DiscInfo Disc { get; init; }

    /// <summary>The game's window title.</summary>
    public required string Window { get; init; }

    /// <summary>Heads-up text for the game; null for none.</summary>
    public required string? Hud { get; init; }

    /// <summary>The player inputs.</summary>
    public required IReadOnlyList<ControlInfo> Controls { get; init; }

    /// <summary>
    /// Exact, case-sensitive match on Mode.
    /// </summary>
    public bool IsRom => Mode == "rom";

    /// <summary>The launcher metadata for this game.</summary>
    public LauncherInfo? Launcher => GameMetadata.For(Id);

    /// <summary>The bare command line, with the game's flags and its mandatory options, to start it with `ace`.</summary>
    public string UsageLine
    {
        get
        {
            // Example: FixedArgs ["a","b"] and RequiredOptions ["-r"] with ValueName "PATH" give
            // "ace a b -r PATH [options]".
            var sb = new StringBuilder("ace " + string.Join(' ', FixedArgs));
            // Required options appear in RequiredOptions order, each followed by its spec's value
            // name.
            foreach (var name in RequiredOptions)
            {
                var spec = OptionTable.Find(name);
                sb.Append(' ').Append(name).Append(' ').Append(spec.ValueName);
            }
            return sb.Append(" [options]").ToString();
        }
    }

    /// <summary>Every option that applies to this game, with its overrides applied.</summary>
    public IEnumerable<ResolvedOption> Options =>
        OptionTable.All.Where(s => s.AppliesTo(Id)).Select(Resolve);

    /// <summary>
    /// Precedence: a per-game setting wins outright and the Overrides entry for the same name is
    /// ignored; otherwise an override is layered over the spec. Overridden is false only when
    /// neither exists.
    /// </summary>
    public ResolvedOption Resolve(OptionSpec s)
    {
        // Per-game settings take precedence; otherwise overrides layer on top of the option's defaults.
        var setting = GameSettings.Find(Id, s.Name);
        // A flag setting always reports false as its default, whatever setting.Default holds, and
        // carries no default note.
        if (setting is not null)
        {
            return new ResolvedOption(s,
                setting.IsFlag ? false : setting.Default,
                null, setting.Help ?? s.Help, setting.DetailsWithChoices(), true,
                setting);
        }
        if (!Overrides.TryGetValue(s.Name, out var ov))
            return new ResolvedOption(s, s.Default, s.DefaultNote, s.Help, s.Details, false);
        // Default and note switch together on DefaultSet. A Value override therefore drops the
        // spec's note (note becomes null), a Derived override gives a null Default with its note,
        // and a Wording override keeps both from the spec.
        var effectiveDefault = ov.DefaultSet ? ov.Default : s.Default;
        var note = ov.DefaultSet ? ov.DefaultNote : s.DefaultNote;
        // Help and Details fall back field by field, so an override may replace one and keep the
        // other.
        return new ResolvedOption(s, effectiveDefault, note,
            ov.Help ?? s.Help, ov.Details ?? s.Details, true);
    }
}
