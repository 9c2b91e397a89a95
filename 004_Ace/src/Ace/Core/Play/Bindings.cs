using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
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

    /// <summary>The ypaul2i name for a WPF key; null if it can't be mapped and shouldn't be.</summary>
    public static string? KeyName(Key key)
    {
        // Letters and function keys keep their enum name, so Key.F5 gives "F5".
        if (key is >= Key.A and <= Key.Z or >= Key.F1 and <= Key.F12) return key.ToString();
        // Top-row digits become bare numbers, so Key.D7 gives "7". The numpad gives "Keypad7".
        if (key is >= Key.D0 and <= Key.D9) return ((int)(key - Key.D0)).ToString();
        if (key is >= Key.NumPad0 and <= Key.NumPad9) return "Keypad" + (key - Key.NumPad0);
        return key switch
        {
            Key.Up => "Up", Key.Down => "Down", Key.Left => "Left", Key.Right => "Right",
            Key.LeftCtrl => "LeftCtrl", Key.RightCtrl => "RightCtrl",
            Key.LeftShift => "LeftShift", Key.RightShift => "RightShift",
            Key.LeftAlt => "LeftAlt", Key.RightAlt => "RightAlt",
            Key.Space => "Space", Key.Return => "Enter", Key.Escape => "Escape", Key.Tab => "Tab",
            Key.Back => "Backspace", Key.Insert => "Insert", Key.Delete => "Delete",
            Key.Home => "Home", Key.End => "End", Key.PageUp => "PageUp", Key.PageDown => "PageDown",
            Key.OemMinus => "Minus", Key.OemPlus => "Equals",
            Key.OemOpenBrackets => "LeftBracket", Key.OemCloseBrackets => "RightBracket",
            Key.OemPipe => "Backslash", Key.OemSemicolon => "Semicolon", Key.OemQuotes => "Apostrophe",
            Key.OemTilde => "Grave", Key.OemComma => "Comma", Key.OemPeriod => "Period", Key.OemQuestion => "Slash",
            _ => null,
        };
    }
}
