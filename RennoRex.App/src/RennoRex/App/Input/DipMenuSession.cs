using System;
using System.Collections.Generic;
using System.Linq;
using RennoRex.App.Cli;

namespace RennoRex.App.Input;

/// <summary>
/// Runs the pause menu's DIP switch page: attaches it to the game's <see cref="GameSetting"/> table,
/// offers each machine-setting choice, and on confirmation repacks the DIP bytes.
/// </summary>
public sealed class DipMenuSession
{
    private readonly GameSetting[] _settings;
    private readonly byte[] _bytes;
    private readonly byte[] _defaults;
    private readonly PauseMenu _menu;
    private readonly Action<byte[]> _apply;
    private readonly Action<string> _log;
    private bool _dirty;

    private DipMenuSession(GameSetting[] settings, DipPlan plan, PauseMenu menu, Action<byte[]> apply, Action<string> log)
    {
        _settings = settings;
        // Work on a copy so menu edits leave the plan's bytes alone until Commit hands them on.
        _bytes = (byte[])plan.Effective.Clone();
        // Kept so switching a flag off can restore each of its masked bits to the default.
        _defaults = (byte[])plan.Dips.Defaults.Clone();
        _menu = menu;
        _apply = apply;
        _log = log;
    }

    /// <summary>The DIP bytes the session currently proposes.</summary>
    public IReadOnlyList<byte> Bytes => _bytes;

    /// <summary>True once a setting was changed since the last commit.</summary>
    public bool Dirty => _dirty;

    /// <summary>
    /// Bind the pause menu to the DIP switches of <paramref name="game"/>.  Returns null when the game
    /// has nothing to configure or no DIP plan.
    /// </summary>
    public static DipMenuSession Attach(string game, AppOptions options, PauseMenu menu, Action<byte[]> apply, Action<string>? log = null)
    {
        GameSetting[] settings = GameSettings.For(game).ToArray();
        DipPlan? plan = GameSettings.Plan(options, game);
        if (settings.Length == 0 || plan == null)
        {
            return null;
        }
        var session = new DipMenuSession(settings, plan, menu, apply, log);
        foreach (GameSetting def in settings)
        {
            // The page's row index matches IndexOf, so a value the page does not offer selects the
            // trailing custom entry.
            menu.AddDip(def.Option, TitleOf(def), session.ValueLabels(def), session.IndexOf(def));
        }
        menu.DipChanged += session.OnChanged;
        return session;
    }

    /// <summary>The console option without its dashes: "--shooting-demo" becomes "Shooting demo".</summary>
    public static string TitleOf(GameSetting def)
    {
        if (def.Title != null)
        {
            return def.Title;
        }
        string raw = def.Option.TrimStart('-').Replace('-', ' ');
        return raw.Length == 0 ? raw : char.ToUpperInvariant(raw[0]) + raw[1..];
    }

    /// <summary>The values the page offers: the setting's own choices, plus a custom entry for raw values.</summary>
    private string[] ValueLabels(GameSetting def)
    {
        if (def.IsFlag)
        {
            return new[] { "Off", "On" };
        }
        List<string> labels = def.Choices.Select(c => c.Label).ToList();
        labels.Add("Custom (raw DIP value)");
        return labels.ToArray();
    }

    /// <summary>The choice the current bytes encode, or the custom entry for a value the page does not offer.</summary>
    private int IndexOf(GameSetting def)
    {
        string? value = GameSettings.Decode(def, _bytes);
        if (def.IsFlag)
        {
            // Only a decoded "true" shows On; null or any other value shows Off.
            return value == "true" ? 1 : 0;
        }
        int index = value == null ? -1 : Array.FindIndex(def.Choices, c => c.Value == value);
        // The custom entry sits at Choices.Length, one past the last real choice.
        return index >= 0 ? index : def.Choices.Length;
    }

    private void OnChanged(string id, int index)
    {
        // An id that names no setting is ignored and leaves Dirty unchanged.
        GameSetting? def = _settings.FirstOrDefault(s => s.Option == id);
        if (def == null)
        {
            return;
        }
        if (def.IsFlag)
        {
            foreach (DipPatch p in def.Choices[0].Patches)
            {
                // A flag's On bits come from its first choice, and Off writes the defaults under
                // the same masks. With mask 0x0C, bits 0x04, default 0x08 and current 0xFF, On
                // gives 0xF7 and Off gives 0xFB.
                byte bits = index == 1 ? p.Bits : _defaults[p.Slot];
                // Only the bits under the mask change, so settings that share a byte keep their
                // own bits.
                _bytes[p.Slot] = (byte)((_bytes[p.Slot] & ~p.Mask) | (bits & p.Mask));
            }
        }
        else if (index < def.Choices.Length)
        {
            // Picking the custom entry writes nothing but still marks the session dirty.
            foreach (DipPatch p in def.Choices[index].Patches)
            {
                _bytes[p.Slot] = (byte)((_bytes[p.Slot] & ~p.Mask) | (p.Bits & p.Mask));
            }
        }
        _dirty = true;
        // Keep the other rows' labels honest (settings may share DIP bits).
        foreach (GameSetting s in _settings)
        {
            _menu.SetDipValue(s.Option, IndexOf(s));
        }
        _log?.Invoke($"DIP menu: {def.Option} {(def.IsFlag ? (index == 1 ? "on" : "off") : index < def.Choices.Length ? def.Choices[index].Label : "custom")}; DIP bytes {string.Join(" ", _bytes.Select(GameSettings.Hex))}");
    }

    /// <summary>Repack the chosen DIP bytes.  True when a setting was changed since the last commit.</summary>
    public bool Commit()
    {
        if (!_dirty)
        {
            return false;
        }
        _dirty = false;
        // The delegate gets the session's own array, so later menu edits write into those same
        // bytes.
        _apply(_bytes);
        _log?.Invoke($"DIP menu: the new DIP bytes are set ({string.Join(" ", _bytes.Select(GameSettings.Hex))})");
        return true;
    }
}
