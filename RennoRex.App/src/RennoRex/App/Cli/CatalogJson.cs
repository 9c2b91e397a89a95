/*
 * Builds the game catalog as one indented JSON string by streaming into an in-memory UTF-8 writer.
 * Build writes the shared header sections first (schema version, program, exit codes, option
 * groups, bindings tables) and then one object per catalog game, optionally filtered to a single
 * id. WriteGame hands the same open writer to WriteActions, WriteLauncher, WriteOption and
 * WriteDefault in turn. Every helper must leave its objects and arrays balanced, and the call
 * order fixes the property order in the output. Absent values are handled two ways: some
 * properties are written as explicit JSON null so they are always present, and others are left out
 * entirely.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RennoRex.App.Cli;

/// <summary>
/// The machine-readable game catalog (ace catalog --json). It lists every game ace knows about: its mode, fixed
/// arguments, ROM set, disc files, controls, rebindable actions and options. That is enough detail for another
/// program to build an ace command line.
/// </summary>
public static class CatalogJson
{
    /// <summary>The version of the catalog document's own layout (not ace's version).</summary>
    public const int SchemaVersion = 1;

    /// <summary>The whole catalog document as one JSON string. With <paramref name="gameId"/> the catalog
    /// holds only that game (its id already validated against <see cref="GameCatalog"/>).</summary>
    public static string Build(string gameId = null)
    {
        using var stream = new MemoryStream();
        // The writer has its own using block so that disposing it flushes its buffered bytes into
        // the stream before ToArray reads them. Reading the stream inside the block could return
        // truncated JSON.
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions
               {
                   Indented = true,
                   // non-ASCII text in titles and notes stays readable instead of being \u-escaped
                   Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
               }))
        {
            w.WriteStartObject();
            w.WriteNumber("schemaVersion", SchemaVersion);
            w.WriteStartObject("program");
            w.WriteString("name", "ace");
            w.WriteString("version", AppInfo.Version);
            w.WriteEndObject();

            // the exit-code table
            w.WriteStartArray("exitCodes");
            // Each entry is deconstructed into a (code, meaning) pair and written in the order the
            // table enumerates.
            foreach (var (code, meaning) in ExitCodes.Descriptions)
            {
                w.WriteStartObject();
                w.WriteNumber("code", code);
                w.WriteString("meaning", meaning);
                w.WriteEndObject();
            }

            w.WriteEndArray();

            // the option group labels, in group order
            w.WriteStartArray("groups");
            // This order matters beyond this list, because WriteGame uses the same
            // OptionGroups.All sequence to order each game's optionGroups.
            foreach (var (id, label) in OptionGroups.All)
            {
                w.WriteStartObject();
                w.WriteString("id", id);
                w.WriteString("label", label);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            // The bindings section sits between the groups and the games, so it appears once for
            // the whole document rather than per game.
            WriteBindingsInfo(w);
            w.WriteStartArray("games");
            foreach (var game in GameCatalog.All)
            {
                // The id comparison ignores case, so "LAIR" selects the game "lair". A null gameId
                // writes every game, and an id that matches nothing leaves the array empty.
                if (gameId == null || string.Equals(game.Id, gameId, StringComparison.OrdinalIgnoreCase))
                    WriteGame(w, game);
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>The tables <c>--bindings</c> is built from: the binding file version, the default chord window and
    /// the allowed key and control names.</summary>
    static void WriteBindingsInfo(Utf8JsonWriter w)
    {
        w.WriteStartObject("bindings");
        w.WriteString("option", "--bindings");
        w.WriteNumber("fileSchemaVersion", Input.BindingsFile.SchemaVersion);
        w.WriteNumber("defaultChordWindowMs", Input.BindingTable.DefaultChordWindowMs);
        WriteStrings(w, "keyNames", Input.ControlNames.KeyNames);
        WriteStrings(w, "padControls", Input.ControlNames.PadNames);
        w.WriteEndObject();
    }

    /// <summary>The game's rebindable actions with their default keyboard and gamepad bindings. <c>kind</c> is
    /// <c>"game"</c> for a control on the cabinet, else <c>"program"</c>; <c>defaultKey</c> and <c>defaultPad</c>
    /// are null when the action has no default.</summary>
    static void WriteActions(Utf8JsonWriter w, GameEntry g)
    {
        w.WriteStartArray("actions");
        // Actions are written in whatever order GameActions.For returns them for this game id.
        foreach (var a in Input.GameActions.For(g.Id))
        {
            w.WriteStartObject();
            w.WriteString("id", a.Id);
            w.WriteString("label", a.Label);
            w.WriteString("description", a.Description);
            // Only HostAction.None (a game input) maps to "game"; every other host value is reported as
            // "program".
            w.WriteString("kind", a.Host == Input.HostAction.None ? "game" : "program");
            // defaultKey is written as an explicit null instead of being omitted, so a reader can
            // rely on the property always being present. The same holds for defaultPad below.
            if (a.DefaultKey != null)
                w.WriteString("defaultKey", a.DefaultKey);
            else
                w.WriteNull("defaultKey");

            WriteStrings(w, "defaultKeys", a.DefaultKeys);
            if (a.DefaultPad != null)
                w.WriteString("defaultPad", a.DefaultPad);
            else
                w.WriteNull("defaultPad");

            WriteStrings(w, "defaultPads", a.DefaultPads);
            w.WriteEndObject();
        }

        w.WriteEndArray();
    }

    /// <summary>A JSON array of strings, the rendering the per-game arrays above share.</summary>
    static void WriteStrings(Utf8JsonWriter w, string name, IEnumerable<string> items)
    {
        // The array property is always written, so an empty sequence produces [] rather than a
        // missing property.
        w.WriteStartArray(name);
        foreach (var item in items)
            w.WriteStringValue(item);
        w.WriteEndArray();
    }

    static void WriteGame(Utf8JsonWriter w, GameEntry g)
    {
        w.WriteStartObject();
        w.WriteString("id", g.Id);
        w.WriteString("title", g.Title);
        w.WriteString("mode", g.Mode);
        WriteStrings(w, "fixedArgs", g.FixedArgs);
        // the short game description and the command-line template
        w.WriteString("summary", g.Summary);
        w.WriteString("commandTemplate", g.UsageLine);
        WriteStrings(w, "requiredOptions", g.RequiredOptions);
        // A game without a ROM set gets "romSet": null, and every other game gets the full object
        // with its file list.
        var romSet = g.RomSet;
        if (romSet is null)
        {
            w.WriteNull("romSet");
        }
        else
        {
            w.WriteStartObject("romSet");
            w.WriteString("zip", romSet.Zip);
            w.WriteString("description", romSet.Description);
            w.WriteString("note",
                "--roms takes the zip file or the folder that contains it; a folder with the loose files also works. " +
                "Every file is checked by size and CRC-32.");
            w.WriteStartArray("files");
            foreach (var file in romSet.Files)
            {
                w.WriteStartObject();
                w.WriteString("name", file.Name);
                w.WriteNumber("size", file.Size);
                // The CRC is written as lowercase hex padded to eight digits, so a value of 0x1A2B
                // becomes "00001a2b".
                w.WriteString("crc32", file.Crc32.ToString("x8"));
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
        }

        // The explanatory strings in the disc object are the same for every game. Only
        // frameFileExample, variants and notes come from the game entry.
        w.WriteStartObject("disc");
        w.WriteString("video", "<name>.m2v: the MPEG-2 disc video, named by the frame file");
        w.WriteString("index", "<name>.dat: frame index next to the video (optional: without it ace scans the video once and caches the index)");
        w.WriteString("audio", "<name>.ogg: Ogg Vorbis disc audio next to the video (optional: without it the game is silent)");
        w.WriteString("frameFile",
            "passed with --framefile: a text file; line 1 = the folder of the video relative to the frame file (. = same folder), " +
            "line 2 = <first disc frame> <video file name>");

        // an example frame file for this game
        w.WriteString("frameFileExample", g.Disc.FrameFileExample);

        // this game's disc variants, each with its label, picture and notes
        w.WriteStartArray("variants");
        foreach (var v in g.Disc.Variants)
        {
            w.WriteStartObject();
            w.WriteString("id", v.Id);
            w.WriteString("label", v.Label);
            w.WriteString("picture", v.Picture);
            w.WriteString("notes", v.Notes);
            w.WriteEndObject();
        }

        w.WriteEndArray();
        // Unlike the null-valued properties elsewhere, disc notes are left out entirely when
        // absent.
        if (g.Disc.Notes != null)
            w.WriteString("notes", g.Disc.Notes);

        // This closes the disc object, so window and hud that follow are properties of the game
        // object itself.
        w.WriteEndObject();
        w.WriteString("window", g.Window);
        w.WriteString("hud", g.Hud);

        w.WriteStartArray("controls");
        foreach (var c in g.Controls)
        {
            w.WriteStartObject();
            w.WriteString("action", c.Action);
            w.WriteString("keyboard", c.Keyboard);
            // A control with no gamepad mapping keeps the gamepad property as an explicit null.
            if (c.Gamepad != null)
                w.WriteString("gamepad", c.Gamepad);
            else
                w.WriteNull("gamepad");

            w.WriteEndObject();
        }

        w.WriteEndArray();

        // the rebindable actions and their default chords
        WriteActions(w, g);
        WriteStrings(w, "notes", g.Notes);

        WriteLauncher(w, g);
        // This writes its properties straight into the game object that is still open here, after
        // the launcher and any timing table.
        HighScoreInfo.For(g.Id).Write(w);

        // every option, grouped in group order; empty groups are left out
        w.WriteStartArray("optionGroups");
        // Each group below keeps only the options whose Spec.Group equals that group's id. An
        // option whose group is missing from OptionGroups.All is therefore never written.
        var all = new List<ResolvedOption>(g.Options);
        foreach (var (id, label) in OptionGroups.All)
        {
            // Within a group, options keep the order of g.Options.
            var ofGroup = all.Where(o => o.Spec.Group == id).ToList();
            if (ofGroup.Count == 0)
                continue;

            w.WriteStartObject();
            w.WriteString("id", id);
            w.WriteString("label", label);
            w.WriteStartArray("options");
            foreach (var o in ofGroup)
                WriteOption(w, g, o);

            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteEndObject();
    }

    static void WriteLauncher(Utf8JsonWriter w, GameEntry g)
    {
        var l = g.Launcher;
        // A game without launcher data gets "launcher": null, but the Lair-family timing table
        // below is still written either way.
        if (l is null)
        {
            w.WriteNull("launcher");
        }
        else
        {
            w.WriteStartObject("launcher");
            w.WriteBoolean("verify", l.Verify);
            w.WriteNumber("year", l.Year);
            w.WriteString("studio", l.Studio);
            WriteStrings(w, "categories", l.Categories);
            w.WriteString("launchBoxTitle", l.LaunchBoxTitle);
            w.WriteStartObject("players");
            w.WriteNumber("min", l.Players.Min);
            w.WriteNumber("max", l.Players.Max);
            w.WriteString("mode", l.Players.Mode);
            w.WriteEndObject();
            w.WriteStartObject("preview");
            w.WriteBoolean("approximate", l.Preview.Approximate);
            w.WriteBoolean("verify", l.Preview.Verify);
            w.WriteString("basis", l.Preview.Basis);
            w.WriteNumber("startDiscFrame", l.Preview.StartDiscFrame);
            w.WriteNumber("lengthDiscFrames", l.Preview.LengthDiscFrames);
            w.WriteNumber("thumbnailDiscFrame", l.Preview.ThumbnailDiscFrame);
            w.WriteStartArray("variants");
            foreach (var pv in l.Preview.Variants)
            {
                w.WriteStartObject();
                w.WriteString("variant", pv.VariantId);
                w.WriteNumber("fps", pv.Fps);
                w.WriteNumber("thumbnailPicture", pv.ThumbnailPicture);
                w.WriteNumber("startPicture", pv.StartPicture);
                w.WriteNumber("lengthPictures", pv.LengthPictures);
                w.WriteEndObject();
            }

            w.WriteEndArray();
            w.WriteEndObject();
            WriteStrings(w, "notes", l.Notes);
            w.WriteEndObject();
        }

        // Only ids in the Lair family get a timingTable object, and its text is fixed rather than
        // taken from the game entry.
        if (GameIds.LairFamily.Contains(g.Id))
        {
            w.WriteStartObject("timingTable");
            w.WriteString("about",
                "Per-step timing table, made from the disc video (one to two minutes) and cached per disc; without it " +
                "one global tick rate is used. 'ace <fixedArgs> --calibrate <the same file options>' builds it without " +
                "playing; 'ace ... --dry-run --json' reports its status for a given disc.");
            w.WriteString("buildOption", "--calibrate");
            w.WriteString("disableOptions", "--no-step-calibration, --irq-hz");
            w.WriteEndObject();
        }
    }

    static void WriteOption(Utf8JsonWriter w, GameEntry g, ResolvedOption r)
    {
        var spec = r.Spec;
        w.WriteStartObject();
        w.WriteString("name", spec.Name);
        WriteStrings(w, "aliases", spec.Aliases);
        w.WriteString("type", OptionSpec.TypeName(spec.Type));
        w.WriteString("label", spec.Label);
        w.WriteString("help", r.Help);
        if (r.Details != null)
            w.WriteString("details", r.Details);

        w.WriteBoolean("visible", spec.Visible);
        w.WriteBoolean("tool", OptionSpec.IsTool(spec));
        // required is an exact string match of the option's canonical name against the game's
        // required list. An alias listed there would not count.
        w.WriteBoolean("required", g.RequiredOptions.Contains(spec.Name));
        // valueName is only emitted for options that take a value and have a name for it.
        if (spec.TakesValue && spec.ValueName != null)
            w.WriteString("valueName", spec.ValueName);

        // The property name is written here and its value is written by WriteDefault, which must
        // write exactly one JSON value.
        w.WritePropertyName("default");
        WriteDefault(w, spec, r.Default);
        if (r.DefaultNote != null)
            w.WriteString("defaultNote", r.DefaultNote);

        w.WriteBoolean("overridden", r.Overridden);
        if (spec.Min != null)
            w.WriteNumber("min", spec.Min.Value);

        // int.MaxValue is treated as having no upper bound. A Max of 100 writes "max": 100, while
        // a Max of int.MaxValue writes nothing.
        if (spec.Max != null && spec.Max != int.MaxValue)
            w.WriteNumber("max", spec.Max.Value);

        // minExclusive appears only when true, so a missing property means the minimum is
        // inclusive.
        if (spec.MinExclusive)
            w.WriteBoolean("minExclusive", true);

        // Only a non-null setting that is not a flag takes this branch. In that case spec.Allowed
        // is not consulted at all, and flag settings fall through to spec.Allowed.
        if (r.Setting is { IsFlag: false } setting)
        {
            // a game setting choice: the allowed values with their labels, the default marked
            WriteStrings(w, "allowed", setting.Values);
            w.WriteStartArray("choices");
            foreach (var c in setting.Choices)
            {
                w.WriteStartObject();
                w.WriteString("value", c.Value);
                w.WriteString("label", c.Label);
                // A choice is marked as the default by plain string equality between its value and
                // the setting's default.
                w.WriteBoolean("default", c.Value == setting.Default);
                w.WriteEndObject();
            }

            w.WriteEndArray();
        }
        else if (spec.Allowed != null)
        {
            WriteStrings(w, "allowed", spec.Allowed);
        }

        if (spec.Pattern != null)
            w.WriteString("pattern", spec.Pattern);

        if (spec.Example != null)
            w.WriteString("example", spec.Example);

        if (spec.Unit != null)
            w.WriteString("unit", spec.Unit);

        w.WriteEndObject();
    }

    static void WriteDefault(Utf8JsonWriter w, OptionSpec s, object d)
    {
        // The case order matters: integers are matched before doubles, and the guarded double case
        // must come before the plain double case.
        switch (d)
        {
            case null:
                w.WriteNullValue();
                return;
            case bool b:
                w.WriteBooleanValue(b);
                return;
            case string str:
                w.WriteStringValue(str);
                return;
            case long or int:
                // Convert.ToInt64 widens an int or a long to long so that a single number overload
                // writes both.
                w.WriteNumberValue(Convert.ToInt64(d));
                return;
            case double x when s.Type == OptionType.Int:
                // The cast truncates toward zero, so 3.0 prints as 3 and 2.7 prints as 2.
                w.WriteNumberValue((long)x); // an integer option whose default is stored as a double prints as an integer
                return;
            case double x:
                w.WriteNumberValue(x);
                return;
            default:
                // Any other type is written as its ToString text, so the default always remains a
                // valid JSON value.
                w.WriteStringValue(d.ToString());
                return;
        }
    }
}
