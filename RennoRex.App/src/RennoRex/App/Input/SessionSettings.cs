using System.Globalization;

namespace RennoRex.App.Input;

/// <summary>
/// The volume and full-screen choices the player makes in the pause menu during a run, handed
/// back at exit as one line the launcher reads:
/// <c>ace-settings {"volume":0.8,"fullscreen":true}</c>, each field only when it changed.
/// </summary>
public static class SessionSettings
{
    /// <summary>The word that starts the line.</summary>
    public const string Prefix = "ace-settings ";

    private static readonly object Gate = new();
    private static double _startVolume, _volume;
    private static bool _startFullscreen, _fullscreen;
    private static bool _begun;

    /// <summary>
    /// Starts the session: the menu shows the run's volume and full-screen state, and a volume
    /// the player picks goes to <paramref name="setVolume"/>.
    /// </summary>
    public static void Begin(PauseMenu menu, double volume, bool fullscreen, Action<double> setVolume)
    {
        lock (Gate)
        {
            _startVolume = _volume = volume;
            _startFullscreen = _fullscreen = fullscreen;
            _begun = true;
        }
        menu.SetVolume(volume);
        menu.SetFullscreen(fullscreen);
        menu.VolumeChanged += v =>
        {
            lock (Gate) _volume = v;
            setVolume(v);
        };
    }

    /// <summary>The window went to or came back from full screen.</summary>
    public static void FullscreenIs(PauseMenu menu, bool fullscreen)
    {
        menu.SetFullscreen(fullscreen);
        lock (Gate) _fullscreen = fullscreen;
    }

    /// <summary>The line for the launcher, or null when nothing changed; the session ends either way.</summary>
    public static string? TakeLine()
    {
        lock (Gate)
        {
            if (!_begun) return null;
            _begun = false;
            var fields = new List<string>();
            if (_volume != _startVolume)
                fields.Add("\"volume\":" + _volume.ToString("0.###", CultureInfo.InvariantCulture));
            if (_fullscreen != _startFullscreen)
                fields.Add("\"fullscreen\":" + (_fullscreen ? "true" : "false"));
            return fields.Count == 0 ? null : Prefix + "{" + string.Join(",", fields) + "}";
        }
    }
}
