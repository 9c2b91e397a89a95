using System.Collections.Generic;
using System.Linq;
using Ace.Core.Catalog;
using Ace.Core.Settings;

namespace Ace.Core.Play;

/// <summary>
/// Writes ypaul2i's per-game binding file from the player's keyboard and gamepad mappings.
/// </summary>
public static class Bindings
{
    /// <summary>Writes the file; false if no action has been mapped, which removes a stale one.</summary>
    public static bool Write(string path, AceSettings settings, CatalogGame game, string settingsKey,
        IReadOnlyCollection<string>? keyNames = null, IReadOnlyCollection<string>? padControls = null)
    {
        // If settings hold nothing for settingsKey, this stays empty and any existing file is
        // deleted.
        var actions = new Dictionary<string, object>();
        if (settings.Games.TryGetValue(settingsKey, out var saved))
        {
            foreach (var action in game.Actions)
            {
                var buttons = new Dictionary<string, object>();
                // A mapping is kept only if every name in it is known. A null list accepts any
                // name, and matching ignores case.
                if (saved.Keys.TryGetValue(action.Id, out var keys) && Known(keys, keyNames))
                    buttons["keys"] = keys;
                if (saved.Pads.TryGetValue(action.Id, out var pad) && Known(pad, padControls))
                    buttons["pad"] = pad;
                // Actions with neither a key nor a pad mapping are left out of the file.
                if (buttons.Count > 0) actions[action.Id] = buttons;
            }
        }

        if (actions.Count == 0)
        {
            if (File.Exists(path)) File.Delete(path);
            return false;
        }

        // The null-forgiving operator assumes the path includes a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bindingsFile = new Dictionary<string, object> { ["schemaVersion"] = 1, ["games"] = new Dictionary<string, object> { [game.Id] = actions } };
        File.WriteAllText(path, Json.Serialize(bindingsFile));
        return true;
    }

    private static bool Known(List<string> names, IReadOnlyCollection<string>? valid) =>
        valid is null || names.All(n => valid.Contains(n, StringComparer.OrdinalIgnoreCase));

    /// <summary>The ypaul2i name for a WPF key, given by the key's enum name (<c>Key.ToString()</c>), so Core
    /// needs no WPF; null if it can't be mapped and shouldn't be.</summary>
    public static string? KeyName(string key)
    {
        // Letters and function keys keep their enum name, so "F5" gives "F5".
        if (key.Length == 1 && key[0] is >= 'A' and <= 'Z'
            || key.Length is 2 or 3 && key[0] == 'F' && int.TryParse(key[1..], out var f) && f is >= 1 and <= 12) return key;
        // Top-row digits become bare numbers, so "D7" gives "7". The numpad gives "Keypad7".
        if (key.Length == 2 && key[0] == 'D' && char.IsAsciiDigit(key[1])) return key[1..];
        if (key.Length == 7 && key.StartsWith("NumPad", StringComparison.Ordinal) && char.IsAsciiDigit(key[6])) return "Keypad" + key[6];
        // A WPF key with two names may give either one, so both are listed.
        return key switch
        {
            "Up" or "Down" or "Left" or "Right" => key,
            "LeftCtrl" or "RightCtrl" or "LeftShift" or "RightShift" or "LeftAlt" or "RightAlt" => key,
            "Space" => "Space", "Return" or "Enter" => "Enter", "Escape" => "Escape", "Tab" => "Tab",
            "Back" => "Backspace", "Insert" => "Insert", "Delete" => "Delete",
            "Home" => "Home", "End" => "End", "PageUp" or "Prior" => "PageUp", "PageDown" or "Next" => "PageDown",
            "OemMinus" => "Minus", "OemPlus" => "Equals",
            "OemOpenBrackets" or "Oem4" => "LeftBracket", "OemCloseBrackets" or "Oem6" => "RightBracket",
            "OemPipe" or "Oem5" => "Backslash", "OemSemicolon" or "Oem1" => "Semicolon", "OemQuotes" or "Oem7" => "Apostrophe",
            "OemTilde" or "Oem3" => "Grave", "OemComma" => "Comma", "OemPeriod" => "Period", "OemQuestion" or "Oem2" => "Slash",
            _ => null,
        };
    }
}
