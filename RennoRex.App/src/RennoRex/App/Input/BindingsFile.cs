using System.Text.Json;
using RennoRex.App.Cli;

namespace RennoRex.App.Input;

/// <summary>
/// Reads the keyboard and gamepad bindings file into a <see cref="BindingTable"/>.
///
/// Syntax: JSON that may hold <c>//</c> and <c>/* */</c> comments and trailing commas. Top-level
/// properties named <c>comment</c> or <c>description</c> are ignored, so the file is free to
/// explain itself. Everything else is strict: unknown game, unknown action, unknown key name,
/// unsupported <c>schemaVersion</c>, or an extra property at any nesting level.
///
/// Semantics:
/// <code>
/// {
///   "schemaVersion": 1,
///   "chordWindowMs": 80,
///   "games": {
///     "*": {                        // optional defaults applied to every game
///       "menu":       { "pad": ["Start+A8"] }   // chords are supported for menu only
///     },
///     "sdqv300": {
///       "coin":       { "keys": ["5"], "pad": "Left8" },
///       "rotate":     { "pad": ["LeftX", "RightX"], "keys": ["Left", "Right"] },
///       "menu":       { "keys": ["Escape"] }
///     }
///   }
/// }
/// </code>
/// A present but empty list (<c>"keys": []</c> or <c>"pad": []</c>) clears that part of the
/// action's defaults. Entries for a listed <i>game</i> are applied after the <c>*</c> entries,
/// so they win over them; a listed <i>action</i> replaces its defaults for that field only.
/// </summary>
public static class BindingsFile
{
    public const int SchemaVersion = 1;

    /// <summary>
    /// Loads the file. <see cref="BindingsResult.FileMissing"/> is set when the file does not
    /// exist — the caller decides whether that is fatal (an explicit <c>--bindings</c> path)
    /// or silent (the default <c>ace.bindings.json</c>).
    /// </summary>
    public static BindingsResult Load(string path, string game)
    {
        if (!File.Exists(path))
            return new BindingsResult { FileMissing = true };
        string text;
        try
        {
            text = File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access failures become a reported error; any other exception
            // propagates.
            return new BindingsResult { Errors = { "cannot read the bindings file: " + e.Message } };
        }
        return Parse(text, game);
    }

    /// <summary>Parses bindings text directly (no file involved). See the class remarks.</summary>
    public static BindingsResult Parse(string text, string game)
    {
        var errors = new List<string>();
        var warnings = new List<Finding>();
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(text, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
        }
        catch (JsonException e)
        {
            // Empty or whitespace-only text also lands here as invalid JSON.
            return new BindingsResult { Errors = { "not valid JSON: " + e.Message } };
        }

        // The elements are only valid while doc is alive, so the table is built inside this block.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                errors.Add("the top level must be a JSON object");
                return Fail(errors);
            }

            // The value used when chordWindowMs is absent.
            int chordWindow = BindingTable.DefaultChordWindowMs;
            JsonElement gamesElement = default;
            bool sawSchema = false;
            foreach (JsonProperty p in root.EnumerateObject())
            {
                switch (p.Name)
                {
                    case "schemaVersion":
                        sawSchema = true;
                        // ValueKind is checked first because TryGetInt32 throws on a non-number
                        // element instead of returning false. Fractional or out-of-range values
                        // fail TryGetInt32.
                        if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt32(out int version))
                            errors.Add("schemaVersion must be a whole number");
                        else if (version != SchemaVersion)
                            errors.Add($"schemaVersion {version} is not supported (this ace reads schemaVersion {SchemaVersion})");
                        break;

                    case "chordWindowMs":
                        // TryGetInt32 has already written chordWindow when the range check fails
                        // (for example 900), so it must be reset to 80 below.
                        if (p.Value.ValueKind != JsonValueKind.Number || !p.Value.TryGetInt32(out chordWindow) || chordWindow is < 0 or > 500)
                        {
                            errors.Add("chordWindowMs must be a whole number from 0 to 500 (milliseconds)");
                            chordWindow = BindingTable.DefaultChordWindowMs;
                        }
                        break;

                    case "games":
                        if (p.Value.ValueKind != JsonValueKind.Object)
                            errors.Add("games must be an object: { \"<game id or *>\": { \"<action id>\": { \"keys\": [...], \"pad\": \"...\" } } }");
                        else
                            gamesElement = p.Value;
                        break;

                    case "comment":
                    case "description":
                        // Tolerated descriptive metadata.
                        break;

                    default:
                        errors.Add($"unknown top-level property '{p.Name}'; valid properties: schemaVersion, chordWindowMs, games");
                        break;
                }
            }
            if (!sawSchema)
                // A hand-maintained file with no version gets no benefit of the doubt.
                errors.Add($"schemaVersion is missing (use {SchemaVersion})");

            // action id -> key code array / pad binding array; only entries for `game` and "*"
            // land here (the rest are still validated, so a typo never hides).
            var keyOverrides = new Dictionary<string, int[]>();
            // Keys and pads are separate dictionaries, so a game entry with only "keys" leaves a
            // wildcard "pad" for that action in place.
            var padOverrides = new Dictionary<string, PadBinding[]>();

            if (gamesElement.ValueKind == JsonValueKind.Object)
            {
                // "*" first so a game entry overrides it, regardless of order.
                var gameEntries = new List<JsonProperty>();
                foreach (JsonProperty g in gamesElement.EnumerateObject())
                {
                    if (g.Name != "*" && !GameIds.All.Contains(g.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        errors.Add($"unknown game '{g.Name}'; valid games: *, {string.Join(", ", GameIds.All)}");
                        continue;
                    }
                    if (g.Value.ValueKind != JsonValueKind.Object)
                    {
                        errors.Add($"games.{g.Name} must be an object of actions");
                        continue;
                    }
                    gameEntries.Add(g);
                }
                // All "*" sections are read before any game section. A game entry writing the same
                // action id therefore overwrites the wildcard entry, whatever order the file lists
                // them in.
                foreach (JsonProperty g in gameEntries.Where(g => g.Name == "*"))
                    ReadActions("*", g.Value, game, wildcard: true, keyOverrides, padOverrides, errors);
                foreach (JsonProperty g in gameEntries.Where(g => g.Name != "*"))
                {
                    // Normalise to the canonical id so the key lookup below is exact.
                    string normalised = GameIds.All.First(x => string.Equals(x, g.Name, StringComparison.OrdinalIgnoreCase));
                    bool relevant = string.Equals(normalised, game, StringComparison.OrdinalIgnoreCase);
                    // Sections for other games are still read so their typos are reported, but
                    // into throwaway dictionaries, so only the requested game's entries reach the
                    // table. The canonical id is passed so the action list checked is that game's
                    // own.
                    ReadActions(g.Name, g.Value, normalised, wildcard: false,
                        relevant ? keyOverrides : new Dictionary<string, int[]>(),
                        relevant ? padOverrides : new Dictionary<string, PadBinding[]>(),
                        errors);
                }
            }

            // Any error, even from a game other than the requested one, yields no table at all,
            // never a partial one.
            if (errors.Count > 0)
                return Fail(errors);

            var table = BindingTable.Build(game, keyOverrides, padOverrides, chordWindow);
            Duplicates(table, warnings);
            BindingsResult ok = new() { Table = table };
            ok.Warnings.AddRange(warnings);
            return ok;
        }
    }

    private static BindingsResult Fail(List<string> errors)
    {
        BindingsResult failure = new();
        failure.Errors.AddRange(errors);
        return failure;
    }

    /// <summary>Validates one action→{keys,pad} object and stores its overrides.</summary>
    private static void ReadActions(string label, JsonElement actions, string game, bool wildcard,
        Dictionary<string, int[]> keyOverrides, Dictionary<string, PadBinding[]> padOverrides, List<string> errors)
    {
        // For "*" sections, game is the requested game, so wildcard actions are checked against
        // that game's action list.
        var known = GameActions.For(game);
        foreach (JsonProperty a in actions.EnumerateObject())
        {
            // Action ids match by exact, case-sensitive comparison, unlike game ids, which match
            // ignoring case.
            ActionDef? def = known.FirstOrDefault(d => d.Id == a.Name);
            if (def is null)
            {
                // Wildcard defaults are allowed to name an action some games lack; concrete
                // sections must name actions that exist in that game.
                if (!wildcard || !GameIds.All.Any(g => GameActions.For(g).Any(d => d.Id == a.Name)))
                    errors.Add($"games.{label}: unknown action '{a.Name}'; valid actions for {game}: {string.Join(", ", known.Select(d => d.Id))}");
                continue;
            }
            if (a.Value.ValueKind != JsonValueKind.Object)
            {
                errors.Add($"games.{label}.{a.Name} must be an object with \"keys\" and/or \"pad\"");
                continue;
            }
            foreach (JsonProperty f in a.Value.EnumerateObject())
            {
                string where = $"games.{label}.{a.Name}.{f.Name}";
                switch (f.Name)
                {
                    case "keys":
                        var codes = new List<int>();
                        bool keysOk = true;
                        if (f.Value.ValueKind != JsonValueKind.Array)
                        {
                            errors.Add($"{where} must be a list of key names, for example [\"5\", \"C\"]");
                            break;
                        }
                        foreach (JsonElement k in f.Value.EnumerateArray())
                        {
                            if (k.ValueKind != JsonValueKind.String)
                            {
                                errors.Add($"{where} holds a value that is not a text");
                                keysOk = false;
                                continue;
                            }
                            if (!ControlNames.TryKey(k.GetString()!, out int code))
                            {
                                errors.Add($"{where}: unknown key '{k.GetString()}'; valid keys: {string.Join(", ", ControlNames.KeyNames)}");
                                keysOk = false;
                            }
                            else if (!codes.Contains(code))
                                codes.Add(code);
                        }
                        // One bad name discards the whole list rather than storing a partial one.
                        // An empty, valid list stores an empty array, which clears the key
                        // defaults.
                        if (keysOk)
                            keyOverrides[a.Name] = codes.ToArray();
                        break;

                    case "pad":
                        var chords = new List<PadBinding>();
                        bool padOk = true;
                        // Bad is static and gets the flag by ref and the list explicitly. It
                        // returns an empty sequence so the switch still yields a value.
                        static IEnumerable<JsonElement> Bad(ref bool ok, List<string> errorList, string path)
                        {
                            errorList.Add($"{path} must be a pad control name, a list of names, or null");
                            ok = false;
                            return [];
                        }
                        // A single string is treated as a one-element list. Null gives no parts,
                        // so padOk stays true and an empty array is stored, which clears the pad
                        // defaults just like [].
                        IEnumerable<JsonElement> parts = f.Value.ValueKind switch
                        {
                            JsonValueKind.String => [f.Value],
                            JsonValueKind.Array => f.Value.EnumerateArray().ToArray(),
                            JsonValueKind.Null => [],
                            _ => Bad(ref padOk, errors, where),
                        };
                        foreach (JsonElement p in parts)
                        {
                            if (p.ValueKind != JsonValueKind.String)
                            {
                                errors.Add($"{where} holds a value that is not a text");
                                padOk = false;
                                continue;
                            }
                            PadBinding? binding = ControlNames.ParsePad(p.GetString()!, out string? problem);
                            if (binding is null)
                            {
                                errors.Add($"{where}: {problem}; valid pad controls: {string.Join(", ", ControlNames.PadNames)}");
                                padOk = false;
                            }
                            else if (binding.IsChord && def.Host != HostAction.Menu)
                            {
                                errors.Add($"{where}: chords ('{p.GetString()}') are only supported for the 'menu' action");
                                padOk = false;
                            }
                            else if (def.Host != HostAction.None && binding.Controls.Any(c => c.IsAxis))
                            {
                                errors.Add($"{where}: the program functions (menu, fullscreen, quit) can only be bound to pad buttons, not to a stick or trigger");
                                padOk = false;
                            }
                            else
                                chords.Add(binding);
                        }
                        if (padOk)
                            padOverrides[a.Name] = chords.ToArray();
                        break;

                    default:
                        errors.Add($"{where}: unknown property '{f.Name}'; valid properties: keys, pad");
                        break;
                }
            }
        }
    }

    /// <summary>Warns about a key or pad control bound to more than one action (not an error:
    /// pressing it does both, which is sometimes what is wanted but is worth saying).</summary>
    private static void Duplicates(BindingTable t, List<Finding> warnings)
    {
        var byKey = new Dictionary<int, List<string>>();
        var byPad = new Dictionary<PadControl, List<string>>();
        foreach (ActionDef def in t.Actions)
        {
            ActionBinding b = t.BindingOf(def.Id);
            // Distinct keeps a key listed twice in one action from counting as a duplicate of
            // itself.
            foreach (int code in b.Keys.Distinct())
            {
                if (!byKey.TryGetValue(code, out List<string>? ids))
                    byKey[code] = ids = [];
                ids.Add(def.Id);
            }
            // Chords are left out, and a single binding is compared by its first control, so a
            // chord sharing a button with another action is not warned about.
            foreach (PadBinding p in b.Pads.Where(p => !p.IsChord))
            {
                PadControl c = p.Controls[0];
                if (!byPad.TryGetValue(c, out List<string>? ids))
                    byPad[c] = ids = [];
                ids.Add(def.Id);
            }
        }
        // Ordering by key code and pad index keeps the warning order stable, since dictionary
        // enumeration order is not guaranteed.
        foreach ((int code, List<string> ids) in byKey.Where(x => x.Value.Count > 1).OrderBy(x => x.Key))
            warnings.Add(new Finding("bindings-duplicate-key", "warning",
                $"The key {ControlNames.KeyName(code)} is bound to more than one action ({string.Join(", ", ids)}); pressing it does all of them."));
        foreach ((PadControl c, List<string> ids) in byPad.Where(x => x.Value.Count > 1).OrderBy(x => x.Key.Index))
            warnings.Add(new Finding("bindings-duplicate-pad", "warning",
                $"The pad control {ControlNames.PadName(c)} is bound to more than one action ({string.Join(", ", ids)}); pressing it does all of them."));
    }
}
