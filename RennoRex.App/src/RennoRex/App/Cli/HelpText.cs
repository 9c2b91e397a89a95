/*
 * Builds the whole `ace --help` text in one StringBuilder pass from GameCatalog, OptionTable,
 * OptionGroups and ExitCodes. Options are listed three times over: first those that apply to every
 * game, then those shared only by the ROM games, then under each game only its own or overridden
 * ones, so no option is repeated for a game. Option lays out one option line with its name column,
 * range and default. Every block goes through Wrap, which breaks it to the fixed width and indents
 * the continuation lines.
 */
using System.Globalization;
using System.Text;

namespace RennoRex.App.Cli;

/// <summary>
/// The text printed by <c>ace --help</c>, built from the option table and the
/// game catalog: the options with their group, default, unit, range and help
/// text; then for each game its command, the ROM set and disc, the window,
/// its own options, the keys, and the notes.
/// </summary>
public static class HelpText
{
    // The line width and the column where the help text starts.
    private const int NameColumn = 36;
    /// <summary>
    /// Wrap keeps each output line within this many characters. The only exception is a single word
    /// longer than the space left, which is never split.
    /// </summary>
    private const int Width = 118;

    /// <summary>The text for <c>ace --help</c>.</summary>
    public static string Build()
    {
        var sb = new StringBuilder();
        sb.AppendLine("ace - laserdisc arcade emulator (Singe games and ROM games)");
        sb.AppendLine();
        sb.AppendLine("Usage:");
        foreach (GameEntry game in GameCatalog.All)
        {
            sb.AppendLine("  " + game.UsageLine);
        }

        sb.AppendLine("  ace catalog --json [--game <id>]     machine-readable description of the games and options (for launchers)");
        sb.AppendLine("  ace probe [--script <file.singe>] --framefile <file.txt> [--json] [--scan] [--write-dir <dir>]");
        sb.AppendLine("                                       recognise a disc (game, variant, supported or not) without playing; --scan counts the pictures of a video with no index");
        sb.AppendLine("  ace --version");
        sb.AppendLine("  ace --help");
        sb.AppendLine();
        sb.AppendLine("Give a value after the option or joined with '=' (--volume 2 or --volume=2); a flag has no value. "
            + "Option names are not case sensitive.");
        sb.AppendLine("--dry-run checks the command line and the files and prints the resolved command without opening a window.");
        sb.AppendLine();
        // Produces one line such as "Exit codes: 0 = …; 1 = …", in the order
        // ExitCodes.Descriptions gives them.
        sb.AppendLine("Exit codes: " +
            string.Join("; ", ExitCodes.Descriptions.Select(d => $"{d.Code} = {d.Meaning}")));
        sb.AppendLine();

        // The options that apply to every game, grouped, with their defaults.
        var common = OptionTable.All.Where(s => GameIds.All.All(s.AppliesTo)).ToList();
        sb.AppendLine("Options for every game (Singe and ROM games):");
        foreach (var (group, title) in OptionGroups.All)
        {
            var specs = common.Where(s => s.Group == group).ToList();
            if (specs.Count == 0)
            {
                continue;
            }

            sb.AppendLine($"  [{title}]");
            foreach (OptionSpec spec in specs)
            {
                // At this level there is no game to resolve against, so the option is wrapped with
                // its table default and help and marked as not overridden.
                Option(sb, spec.Name, new ResolvedOption(spec, spec.Default, spec.DefaultNote,
                    spec.Help, spec.Details, Overridden: false));
            }
        }

        // And the ones that only apply to the available ROM games.
        var romOnly = OptionTable.All
            .Where(s => !GameIds.All.All(s.AppliesTo) && GameIds.Rom.All(s.AppliesTo)).ToList();
        // The romOnly list above holds options that apply to every ROM game but not to all games.
        // Its test is the complement of the common test, so no option appears in both sections.
        sb.AppendLine();
        sb.AppendLine("Options for every ROM game (ace rom <game>):");
        foreach (var (group, title) in OptionGroups.All)
        {
            var specs = romOnly.Where(s => s.Group == group).ToList();
            if (specs.Count == 0)
            {
                continue;
            }

            sb.AppendLine($"  [{title}]");
            foreach (OptionSpec spec in specs)
            {
                Option(sb, spec.Name, new ResolvedOption(spec, spec.Default, spec.DefaultNote,
                    spec.Help, spec.Details, Overridden: false));
            }
        }

        // Per game: the command, the ROM set and disc, the window,
        // the keys, and the options of its own or overridden by this game.
        foreach (GameEntry game in GameCatalog.All)
        {
            sb.AppendLine();
            // FixedArgs joined with spaces gives the game's command words inside the quotes.
            // Wrap's result already ends in a newline, which is why Append is used here rather
            // than AppendLine.
            sb.Append(Wrap($"{game.Title} ('{string.Join(' ', game.FixedArgs)}'): {game.Summary}", "  "));
            if (game.RomSet is not null)
            {
                sb.AppendLine($"  ROM set: {game.RomSet.Zip} ({game.RomSet.Files.Count} files, checked by CRC-32). "
                    + $"Disc: {string.Join("; ", game.Disc.Variants.Select(v => $"{v.Label} ({v.Picture})"))}.");
            }

            sb.Append(Wrap("  Window: " + game.Window, "          "));

            // Since && binds tighter than ||, the filter is (not common AND (not a ROM game OR not
            // ROM-wide)) OR overridden. A ROM game therefore skips options already listed in the
            // ROM section. The Singe game, for which IsRom is false, lists every non-common option
            // of its own.
            var overridden = game.Options
                .Where(r => !GameIds.All.All(r.Spec.AppliesTo)
                    && (!game.IsRom || !GameIds.Rom.All(r.Spec.AppliesTo))
                    || r.Overridden)
                .ToList();
            foreach (var (group, title) in OptionGroups.All)
            {
                var shown = overridden.Where(r => r.Spec.Group == group).ToList();
                if (shown.Count == 0)
                {
                    continue;
                }

                sb.AppendLine($"  [{title}]");
                foreach (ResolvedOption r in shown)
                {
                    Option(sb, r.Spec.Name, r);
                }
            }

            // The gamepad text is added only when Gamepad is not null, giving entries like "Fire =
            // Space (pad: A)" joined by "; ".
            sb.Append(Wrap("  Keys: " + string.Join("; ", game.Controls.Select(c =>
                c.Action + " = " + c.Keyboard + (c.Gamepad is null ? "" : " (pad: " + c.Gamepad + ")"))), "        "));
            foreach (string note in game.Notes)
            {
                sb.Append(Wrap("  Note: " + note, "        "));
            }
        }

        sb.AppendLine();
        sb.AppendLine("Native libraries are found next to ace, or by the options --lua-dir, --sdl-dir, --ttf-dir, or by the environment variables");
        sb.AppendLine("RENNOREX_LUA51 (full path of lua51.dll), RENNOREX_SDL3_DIR and ACE_SDL3_TTF_DIR.");
        return sb.ToString();
    }

    private static void Option(StringBuilder sb, string name, ResolvedOption r)
    {
        OptionSpec spec = r.Spec;
        // This builds the left column: four spaces, every name of the option joined by ", ", then
        // the value name if the option takes a value.
        string flag = "    " + string.Join(", ", spec.AllNames) + (spec.TakesValue ? " " + spec.ValueName : "");
        // A number option with both bounds shows its range.
        string range = spec.Type is OptionType.Int or OptionType.Float && spec.Min is not null
            && spec.Max is not null && spec.Max != int.MaxValue
            ? $" [{spec.Min?.ToString("0.###", CultureInfo.InvariantCulture) ?? ""}..{spec.Max?.ToString("0.###", CultureInfo.InvariantCulture) ?? ""}]"
            : "";
        // Non-flag options with a DefaultText show it, plus the unit for Int or Float options
        // unless the unit is "x". For example, DefaultText "2" with unit "ms" gives " (default 2
        // ms)". Flags, and options without DefaultText, fall back to DefaultNote if one is set.
        string unit = r.DefaultText is not null && spec.Type != OptionType.Flag
            ? " (default " + r.DefaultText + (spec.Unit is not null and not "x"
                && spec.Type is OptionType.Int or OptionType.Float ? " " + spec.Unit : "") + ")"
            : r.DefaultNote is not null ? " (default: " + r.DefaultNote + ")" : "";
        string text = r.Help + range + unit + (r.Details is null ? "" : " " + r.Details);
        // When the names reach column 36 or beyond, the help text moves to the next line, indented
        // to that column, instead of overlapping the names.
        string pad = flag.Length < NameColumn ? new string(' ', NameColumn - flag.Length) : "\n" + new string(' ', NameColumn);
        sb.Append(Wrap(flag + pad + text, new string(' ', NameColumn)));
    }

    /// <summary>
    /// This is a greedy word wrap applied to each '\n'-separated line. Each line keeps its own
    /// leading spaces, and continuation lines start with indent. Every line of the output ends with
    /// a newline.
    /// </summary>
    private static string Wrap(string text, string indent)
    {
        var sb = new StringBuilder();
        foreach (string line in text.Split('\n'))
        {
            int lead = line.Length - line.TrimStart().Length;
            // Splitting on single spaces turns a run of n spaces into n-1 empty words. Each empty
            // word adds back one space below, so padding inside a line, such as Option's name
            // column, survives the wrap.
            var words = line.TrimStart().Split(' ');
            var current = new StringBuilder(new string(' ', lead));
            int col = lead;
            bool first = true;
            foreach (string w in words)
            {
                // A break happens only once a word is already on the line. This means a word wider
                // than Width still gets a line of its own rather than looping forever.
                if (!first && col + 1 + w.Length > Width)
                {
                    sb.AppendLine(current.ToString());
                    current.Clear().Append(indent);
                    col = indent.Length;
                    first = true;
                }

                if (!first)
                {
                    current.Append(' ');
                    col++;
                }

                current.Append(w);
                col += w.Length;
                first = false;
            }

            sb.AppendLine(current.ToString());
        }

        return sb.ToString();
    }
}
