/*
 * Serves a game's options page: chooses which catalogue options appear and under which groups,
 * maps each option type to a control, and keeps edited values in GameSettings. Reads, stores and
 * clears all go through Bag, which sends Timing-group options to a per-version dictionary and the
 * rest to the game-wide one. Validate checks a value against its type, catalogue pattern and
 * range, returning a message instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Ace.Core.Catalog;
using Ace.Core.Play;
namespace Ace.Core.Settings;

/// <summary>Reads, stores, clears and checks the values a game's options page edits.</summary>
public static class OptionEdit
{
    /// <summary>The options the page shows, in the catalogue's groups: no tools, none the command builder
    /// manages, and hidden ones only in the advanced view.</summary>
    public static IReadOnlyList<(CatalogGroup Group, IReadOnlyList<CatalogOption> Options)> PageFor(CatalogGame game, bool advanced)
    {
        var groups = new List<(CatalogGroup, IReadOnlyList<CatalogOption>)>();
        foreach (CatalogGroup group in game.Groups)
        {
            var options = group.Options.Where(o => !o.Tool && !CommandBuilder.ManagedOptions.Contains(o.Name)
                                                   && (advanced || o.Visible)).ToList();
            // Groups left empty by the filter are omitted, and catalogue order is kept.
            if (options.Count > 0) groups.Add((group, options));
        }
        return groups;
    }

    /// <summary>The control a kind of catalogue option gets.</summary>
    public static OptionControl ControlKind(CatalogOption option) => option.Type switch
    {
        "flag" => OptionControl.Toggle,
        "int" or "float" => OptionControl.Number,
        "enum" => OptionControl.Choice,
        "path" => option.ValueName?.IndexOf("dir", StringComparison.OrdinalIgnoreCase) >= 0
                    ? OptionControl.Folder : OptionControl.File,
        _ => OptionControl.Text
    };

    /// <summary>A Timing group's per-version option belongs to the version's bag; everything else to the game's.</summary>
    private static Dictionary<string, object?>? Bag(GameSettings game, CatalogOption option, string? versionKey, bool create)
    {
        // Timing-group options need a non-null versionKey, since a null dictionary key throws.
        if (option.GroupId != CommandBuilder.TimingGroup) return game.Values;
        // With create false a missing version bag yields null, so reads and clears never add an
        // empty bag.
        if (!game.VersionValues.TryGetValue(versionKey!, out var bag) && create) game.VersionValues[versionKey!] = bag = [];
        return bag;
    }

    /// <summary>The stored value for an option, or null when it is still at the catalogue default.</summary>
    public static object? Read(GameSettings? game, CatalogOption option, string? versionKey)
    {
        // A stored null also comes back as null, so it reads the same as an unset option.
        return game is not null && Bag(game, option, versionKey, false) is { } bag && bag.TryGetValue(option.Name, out object? value)
            ? value : null;
    }

    /// <summary>
    /// Creates the version bag when needed, then overwrites any earlier value.
    /// </summary>
    public static void Store(GameSettings game, CatalogOption option, string? versionKey, object value)
        => Bag(game, option, versionKey, true)![option.Name] = value;

    /// <summary>
    /// Does nothing when the bag or entry is missing; an emptied version bag stays in place.
    /// </summary>
    public static void Clear(GameSettings game, CatalogOption option, string? versionKey)
        => Bag(game, option, versionKey, false)?.Remove(option.Name);

    /// <summary>Checks a page value; returns null when it is fine, otherwise the words the GUI shows.</summary>
    public static string? Validate(CatalogOption option, object value)
    {
        // Every check below works on the invariant-culture text of the value, trimmed; a null
        // value becomes the empty string.
        string text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        switch (option.Type)
        {
            case "flag":
                // Only a real bool passes; the text "true" does not.
                return value is bool ? null : option.Label + " must be on or off.";
            case "int":
                // Parsed as a long, then range-checked as a double: "3.5" fails here, while "12"
                // goes on to Range.
                if (!long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
                    return option.Label + " must be a whole number.";
                return Range(option, integer);
            case "float":
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    return option.Label + " must be a number.";
                return Range(option, number);
            case "enum":
                // Matching ignores case; with no Allowed list every value fails and the message
                // lists nothing.
                return option.Allowed is { } allowed && allowed.Contains(text, StringComparer.OrdinalIgnoreCase)
                    ? null : option.Label + " must be one of: " + string.Join(", ", option.Allowed ?? []) + ".";
            case "hex":
                // Each shaped type uses the catalogue pattern when there is one, else the built-in
                // pattern given here.
                return Shape(option, text, "^[0-9A-Fa-f]{1,2}$", "two hex digits, like C8");
            case "rational":
                return Shape(option, text, @"^\d+(\.\d+)?(/\d+(\.\d+)?)?$", "a rate, like 24000/1001 or 23.976");
            case "pair":
                return Shape(option, text, @"^-?\d+(\.\d+)?,-?\d+(\.\d+)?$", "two numbers, like 10,20");
            case "size":
                return Shape(option, text, @"^\d+[xX]\d+$", "a size, like 1280x720");
            case "tuple":
                return Shape(option, text, @"^-?\d+,-?\d+,\d+,\d+$", "four numbers, like 0,0,640,480");
            default:
                // Any other type passes unless a catalogue pattern exists and does not match.
                return option.Pattern != null && !Regex.IsMatch(text, option.Pattern)
                    ? option.Label + " isn't in the right form." : null;
        }
    }

    private static string? Range(CatalogOption o, double v)
    {
        // An exclusive minimum rejects the minimum itself: with min 0 exclusive, 0 gives "must be
        // more than 0". The maximum is always inclusive.
        if (o.Min is { } min && (o.MinExclusive ? v <= min : v < min))
            return $"{o.Label} must be {(o.MinExclusive ? "more than" : "at least")} {min.ToString(CultureInfo.InvariantCulture)}.";
        if (o.Max is { } max && v > max) return o.Label + " must be at most " + max.ToString(CultureInfo.InvariantCulture) + ".";
        return null;
    }

    private static string? Shape(CatalogOption o, string text, string fallback, string what)
        => Regex.IsMatch(text, o.Pattern ?? fallback) ? null : o.Label + " must be " + what + ".";
}
