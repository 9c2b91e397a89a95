/*
 * Gives tests a fixed catalog in the JSON shape that the ace catalog command prints, so catalog
 * readers can be tested without running the program. The raw string holds two games: a ROM game
 * with controls, actions, launcher data and option groups that cover every option type, and a
 * Singe entry that has only its two required files. Catalog is parsed from that text once, when
 * the class is first used. Lair then picks its first game, so tests can reach the ROM game without
 * searching by id.
 */
using Ace.Core.Catalog;

namespace Ace.Core.Tests;

/// <summary>A small catalog in the form <c>ace catalog --json</c> writes: a ROM game and the Singe engine.</summary>
public static class TestCatalog
{
    /// <summary>
    /// The options cover each type the reader must handle: path, float, int, flag, enum and hex.
    /// They mix required, hidden and tool-only options, options with and without defaults, and
    /// ranges with min and max, min only, and an exclusive minimum. Keep the option names in
    /// requiredOptions matched to options that are marked required, because the two say the same
    /// thing in different places. The singe game's null romSet and null launcher test the cases
    /// where those sections are absent.
    /// </summary>
    public const string Json = """
    {
      "schemaVersion": 1, "program": { "name": "ace", "version": "9.9" },
      "bindings": { "keyNames": ["C", "1", "Space"], "padControls": ["a", "start"] },
      "games": [
        { "id": "lair", "title": "Dragon's Lair", "mode": "rom", "fixedArgs": ["rom", "lair"], "requiredOptions": ["--roms", "--framefile"],
          "romSet": { "zip": "lair.zip" },
          "controls": [ { "action": "coin", "keyboard": "C", "gamepad": null } ],
          "actions": [ { "id": "coin", "label": "Coin", "description": "Inserts a coin.", "kind": "game", "defaultKeys": ["C"], "defaultPads": [] },
                       { "id": "start", "label": "Start", "description": null, "kind": "game", "defaultKeys": ["1"], "defaultPads": ["start"] } ],
          "launcher": { "year": 1983, "studio": "Studio", "categories": ["Laserdisc", "Arcade"], "launchBoxTitle": "Dragon's Lair",
                        "preview": { "startDiscFrame": 1887, "lengthDiscFrames": 336, "thumbnailDiscFrame": 1983,
                                     "variants": [ { "variant": "24p", "fps": 24, "startPicture": 48, "lengthPictures": 336, "thumbnailPicture": 144 } ] },
                        "notes": ["a note"] },
          "optionGroups": [
            { "id": "files", "label": "Files", "options": [
              { "name": "--roms", "type": "path", "label": "ROM set", "help": "", "visible": true, "tool": false, "required": true, "default": null },
              { "name": "--framefile", "type": "path", "label": "Frame file", "help": "", "visible": true, "tool": false, "required": true, "default": null },
              { "name": "--write-dir", "type": "path", "label": "Write folder", "help": "", "visible": true, "tool": false, "required": false, "default": null },
              { "name": "--bindings", "type": "path", "label": "Bindings", "help": "", "visible": false, "tool": false, "required": false, "default": null } ] },
            { "id": "game", "label": "Game", "options": [
              { "name": "--volume", "type": "float", "label": "Volume", "help": "", "visible": true, "tool": false, "required": false, "default": 1, "min": 0, "max": 1 },
              { "name": "--lives", "type": "int", "label": "Lives", "help": "", "visible": true, "tool": false, "required": false, "default": 3, "min": 1, "max": 5 },
              { "name": "--speed", "type": "float", "label": "Speed", "help": "", "visible": true, "tool": false, "required": false, "default": 1, "min": 0, "minExclusive": true },
              { "name": "--attract", "type": "flag", "label": "Attract sound", "help": "", "visible": true, "tool": false, "required": false, "default": false },
              { "name": "--difficulty", "type": "enum", "label": "Difficulty", "help": "", "visible": true, "tool": false, "required": false, "default": "easy",
                "allowed": ["easy", "hard"], "choices": [ { "value": "easy", "label": "Easy", "default": true }, { "value": "hard", "label": "Hard", "default": false } ] },
              { "name": "--dip", "type": "hex", "label": "DIP switches", "help": "", "visible": true, "tool": false, "required": false, "default": null } ] },
            { "id": "timing", "label": "Timing", "options": [
              { "name": "--frame-offset", "type": "int", "label": "Frame offset", "help": "", "visible": true, "tool": false, "required": false, "default": 0 } ] },
            { "id": "advanced", "label": "Advanced", "options": [
              { "name": "--calibrate", "type": "flag", "label": "Build the timing table", "help": "", "visible": false, "tool": true, "required": false, "default": false },
              { "name": "--dry-run", "type": "flag", "label": "Check only", "help": "", "visible": false, "tool": false, "required": false, "default": false },
              { "name": "--json", "type": "flag", "label": "JSON", "help": "", "visible": false, "tool": false, "required": false, "default": false } ] } ] },
        { "id": "singe", "title": "Singe", "mode": "singe", "fixedArgs": ["singe"], "requiredOptions": ["--script", "--framefile"], "romSet": null,
          "controls": [], "actions": [], "launcher": null,
          "optionGroups": [ { "id": "files", "label": "Files", "options": [
              { "name": "--script", "type": "path", "label": "Script", "help": "", "visible": true, "tool": false, "required": true, "default": null },
              { "name": "--framefile", "type": "path", "label": "Frame file", "help": "", "visible": true, "tool": false, "required": true, "default": null } ] } ] }
      ]
    }
    """;

    /// <summary>
    /// This is parsed once, when the class is first used. If the JSON is changed so that it no
    /// longer parses, every test that touches this class fails with a type-initialiser error rather
    /// than a plain parse error.
    /// </summary>
    public static readonly AceCatalog Catalog = CatalogLoader.Parse(Json);
    /// <summary>
    /// Index 0 is the lair entry only as long as Parse keeps the order of the JSON games array.
    /// Moving the singe entry first would point this at the wrong game.
    /// </summary>
    public static CatalogGame Lair => Catalog.Games[0];
}
