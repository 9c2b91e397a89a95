using System;
using System.Collections.Generic;
using System.Linq;
using RennoRex.App.Input;
using RennoRex.Boards.Lair;

namespace RennoRex.App.Cli;

/// <summary>
/// Parses the command line into <see cref="AppOptions"/>, validating against the option catalog. The usage text is
/// built only when help is printed.
/// </summary>
public static class CommandLine
{
    /// <summary>The command-line words that never name a game.</summary>
    public static readonly string[] MetaNames = ["-h", "--help", "-?", "help", "--version", "catalog", "probe"];

    /// <summary>
    /// Lazy builds the help text once, on the first read of Usage, so a normal parse never pays for
    /// it.
    /// </summary>
    static readonly Lazy<string> UsageText = new(HelpText.Build);
    public static string Usage => UsageText.Value;

    public static ParseResult Parse(IReadOnlyList<string> args)
    {
        if (args.Count == 0)
            return new ParseResult { ShowHelp = true };

        var i = 0;
        // These first-word checks run before command detection, so "help" and "-V" are recognised
        // only as the first word. Later words accept only -h, --help and --version.
        if (args[0] is "-h" or "--help" or "-?" or "help")
            return new ParseResult { ShowHelp = true };

        if (args[0] is "--version" or "-V")
            return new ParseResult { ShowVersion = true };

        // 'ace catalog --json' is a machine-readable listing of every game ace supports.
        if (string.Equals(args[0], "catalog", StringComparison.OrdinalIgnoreCase))
            return ParseCatalog(args);

        // 'ace probe <file>' has its own parser.
        if (string.Equals(args[0], "probe", StringComparison.OrdinalIgnoreCase))
            return ProbeCommand.Parse(args);

        var o = new AppOptions();
        // A command word is recognised only in first position. A line that starts with an option
        // has no command and parses from index 0.
        if (!args[0].StartsWith('-'))
        {
            // The first word is the command: 'singe', or 'rom' followed by the game name
            // ('ace rom lair --roms ...').
            if (string.Equals(args[0], "rom", StringComparison.OrdinalIgnoreCase))
            {
                o.RomMode = true;
                var names = string.Join(", ", GameCatalog.RomIds.Select(n => "'" + n + "'"));
                if (args.Count < 2 || args[1].StartsWith('-'))
                    return Fail($"'ace rom' needs a game name ({names}): ace rom lair --roms <zip or folder> --framefile <file.txt>");

                var romGame = GameCatalog.Find(args[1]);
                if (romGame is not { IsRom: true })
                {
                    var ids = GameCatalog.RomIds.ToList();
                    // The last id is joined with "and": ids a, b and c give "'a', 'b' and 'c'".
                    return Fail($"Unknown ROM game '{args[1]}'. The games are {string.Join(", ", ids.Take(ids.Count - 1).Select(n => "'" + n + "'"))} and '{ids[^1]}'.");
                }

                o.RomGame = romGame.Id;
                i = 2;
            }
            else if (string.Equals(args[0], "singe", StringComparison.OrdinalIgnoreCase))
            {
                i = 1;
            }
            else
            {
                return Fail($"Unknown command '{args[0]}'. The commands are 'singe', 'rom', 'catalog' and 'probe'.");
            }
        }

        for (; i < args.Count; i++)
        {
            var name = args[i];
            string inlineValue = null;
            var eq = name.IndexOf('=');
            // Only --name=value splits, and it splits at the first '=': "--x=a=b" gives the name
            // "--x" and the value "a=b". Single-dash words are never split.
            if (name.StartsWith("--") && eq > 0)
            {
                inlineValue = name[(eq + 1)..];
                name = name[..eq];
            }

            if (name is "-h" or "--help")
                return new ParseResult { ShowHelp = true };

            if (name == "--version")
                return new ParseResult { ShowVersion = true };

            var spec = OptionTable.Find(name);
            if (spec is null)
                return Fail($"Unknown option '{name}'. Try ace --help.");

            string value = null;
            if (spec.TakesValue)
            {
                // An inline value wins. Otherwise the next word is taken as the value, even when
                // it starts with '-'.
                if (inlineValue is not null)
                    value = inlineValue;
                else if (i + 1 < args.Count)
                    value = args[++i];
                else
                    return Fail($"Option {name} needs a value.");

                var problem = spec.Validate(value);
                if (problem is not null)
                    return Fail(problem);
            }

            // A game setting value is checked against the catalog: a bad value is a clear rejection,
            // not a silently different game.
            if (GameSettings.IsSettingName(spec.Name))
            {
                // The check uses o.GameId as set by the words before this one, so word order
                // decides which game a setting is checked against.
                var settingProblem = GameSettings.Check(o.GameId, spec.Name, value);
                if (settingProblem is not null)
                    return Fail(settingProblem);
            }

            // Options without a value are applied with an empty string, never null. Given keeps
            // every occurrence in order, repeats included.
            spec.Apply(o, value ?? "");
            o.Given.Add((spec.Name, value));
        }

        return CheckRequired(o);
    }

    /// <summary>Required-option and game default checks, shared by the singe and ROM paths.</summary>
    static ParseResult CheckRequired(AppOptions o)
    {
        // A game's required options come from the catalog; in ROM mode the game's defaults for the AY volume
        // and the disc fold gain apply unless the option was given.
        var game = GameCatalog.Find(o.GameId);
        foreach (var required in game.RequiredOptions)
        {
            // firefox with --wav-out needs no frame file.
            if (required == "--framefile" && game.Id == "firefox" && o.WasGiven("--wav-out"))
                continue;

            // A blank or whitespace-only value counts as missing.
            if (string.IsNullOrWhiteSpace(o.GivenValue(required)))
            {
                var hint = required == "--roms" ? $" (the zip file or the folder that contains {o.RomGame}.zip)" : "";
                return Fail($"{required} is required{hint}.");
            }
        }

        // Order matters here: the profile's AY volume is set first, then the roadblaster override
        // replaces it. Neither applies when --ay-volume was given.
        if (o.RomMode && !o.WasGiven("--ay-volume"))
        {
            var profile = GameProfile.ByName(o.RomGame);
            if (profile is not null)
                o.AyVolume = profile.DefaultAyVolume;
        }

        if (o.RomMode && !o.WasGiven("--ay-volume") && o.RomGame == "roadblaster")
            o.AyVolume = 1.5;

        // Fold gain defaults to 6 dB for cliff and 0 dB for every other ROM game, unless
        // --disc-fold-gain was given.
        if (o.RomMode && !o.WasGiven("--disc-fold-gain"))
            o.FoldGainDb = o.RomGame == "cliff" ? 6.0 : 0.0;

        return new ParseResult { Options = o };
    }

    /// <summary>ace catalog --json: the machine-readable game catalog, optionally just one game
    /// (--game <id>). Every other option is rejected.</summary>
    static ParseResult ParseCatalog(IReadOnlyList<string> args)
    {
        string gameId = null;
        for (var i = 1; i < args.Count; i++)
        {
            var name = args[i];
            string inline = null;
            var eq = name.IndexOf('=');
            if (name.StartsWith("--") && eq > 0)
            {
                inline = name[(eq + 1)..];
                name = name[..eq];
            }

            // Catalog option names ignore case, unlike the main parser, which passes names to
            // OptionTable.Find as given.
            switch (name.ToLowerInvariant())
            {
                case "--json":
                    // the only output format
                    break;

                case "--game":
                    if (inline is not null)
                        gameId = inline;
                    else if (i + 1 < args.Count)
                        gameId = args[++i];
                    else
                        return Fail("Option --game needs a game id.");

                    break;

                case "-h" or "--help":
                    return new ParseResult { ShowHelp = true };

                default:
                    return Fail($"Unknown option '{name}' for 'ace catalog'. Usage: ace catalog --json [--game <id>].");
            }
        }

        if (gameId is not null && GameCatalog.Find(gameId) is null)
        {
            var ids = GameCatalog.All.Select(g => "'" + g.Id + "'");
            return Fail($"Unknown game '{gameId}'. The games are {string.Join(", ", ids)}.");
        }

        // The returned id is the catalog's own spelling, so "LAIR" comes back as the id stored for
        // that game.
        return new ParseResult { Catalog = true, CatalogGame = gameId is null ? null : GameCatalog.Find(gameId).Id };
    }

    static ParseResult Fail(string message) => new() { Error = message };
}
