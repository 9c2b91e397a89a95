/*
 * Builds the ace.exe argument list from a play target, the game's saved values and the app
 * settings. It starts from the catalogue game's fixed arguments, adds the app-managed options only
 * where the game declares them, then appends each saved catalogue option that passes validation
 * and differs from its default. Timing options are read per ROM version key; all others come from
 * the game's flat values.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Ace.Core.Catalog;
using Ace.Core.Settings;

namespace Ace.Core.Play;

/// <summary>
/// Builds the ace.exe argument vector.
/// </summary>
public static class CommandBuilder
{
    /// <summary>Timing offsets are stored per ROM version, so they have their own scope.</summary>
    public const string TimingGroup = "timing";

    /// <summary>Options the app always sets itself; a catalogue row stored with one of these names would just be overridden, so it's dropped.</summary>
    public static readonly IReadOnlyCollection<string> ManagedOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    { "--roms", "--framefile", "--script", "--write-dir", "--volume", "--fullscreen", "--display",
      "--bindings", "--dry-run", "--calibrate", "--json" };

    public static IReadOnlyList<string> Build(PlayTarget target, GameSettings? game, AceSettings settings,
        AppPaths paths, bool dryRun, bool json = false, int display = 0, string? bindings = null)
    {
        var g = target.Game;
        var args = new List<string>(g.FixedArgs);

        // A null value or an option the game doesn't declare adds nothing, so a missing frame file
        // or bindings path drops the whole name/value pair.
        void Option(string name, string? value) { if (value is not null && g.HasOption(name)) { args.Add(name); args.Add(value); } }

        Option("--script", target.Script);
        Option("--roms", target.RomsPath);
        Option("--framefile", target.FrameFile);
        // Each Singe script gets its own write folder under AceWrite.
        Option("--write-dir", target.Script is null ? paths.AceWrite
                                                    : Path.Combine(paths.AceWrite, "singe", Path.GetFileNameWithoutExtension(target.Script).ToLowerInvariant()));
        // Invariant culture with up to three decimals, so 0.5 gives "0.5", 1 gives "1" and 0.12345
        // gives "0.123".
        Option("--volume", settings.GameVolume.ToString("0.###", CultureInfo.InvariantCulture));
        if (settings.WantsFullScreen() && g.HasOption("--fullscreen")) args.Add("--fullscreen");
        if (display > 0) Option("--display", display.ToString(CultureInfo.InvariantCulture));
        Option("--bindings", bindings);

        foreach (var option in g.Groups.SelectMany(group => group.Options))
        {
            // Tool options and managed names are skipped so a catalogue row can't repeat an option
            // already set above.
            if (option.Tool || ManagedOptions.Contains(option.Name)) continue;
            var value = Stored(option, target.VersionKey, game);
            // A value equal to its default is left out; both are compared as invariant strings
            // ignoring case, so a saved true matches a default "True".
            if (value is null || OptionEdit.Validate(option, value) is not null || IsDefault(option, value)) continue;

            // A flag is written as its bare name, and only when the saved value is the boolean
            // true.
            if (option.Type == "flag") { if (value is true) args.Add(option.Name); }
            else { args.Add(option.Name); args.Add(Convert.ToString(value, CultureInfo.InvariantCulture)!); }
        }

        // --json only rides along with --dry-run.
        if (dryRun && json && g.HasOption("--json")) args.Add("--json");
        // The check stops a second --dry-run when the fixed arguments already hold one.
        if (dryRun && !args.Contains("--dry-run")) args.Add("--dry-run");
        return args;
    }

    private static object? Stored(CatalogOption option, string versionKey, GameSettings? game)
    {
        if (game is null) return null;
        // A version key with no saved timing values gives null, so no timing option is written.
        Dictionary<string, object>? values = option.GroupId == TimingGroup
            ? game.VersionValues.TryGetValue(versionKey, out var byVersion) ? byVersion : null
            : game.Values;
        return values is not null && values.TryGetValue(option.Name, out var value) ? value : null;
    }

    /// <summary>
    /// An option with no default never counts as default, so any valid saved value for it is
    /// written.
    /// </summary>
    private static bool IsDefault(CatalogOption option, object value) =>
        option.Default is not null && string.Equals(
            Convert.ToString(option.Default, CultureInfo.InvariantCulture),
            Convert.ToString(value, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
}
