namespace Ace.App.Media;

using Ace.Core.Media;

/// <summary>Process-wide <c>SDL_InitSubSystem(AUDIO|GAMEPAD)</c>.
/// One SDL context shared by the clip preview's audio and the gamepad.</summary>
public static class SdlLifetime
{
    private const uint Parts = 0x2010u; // SDL_INIT_AUDIO | SDL_INIT_GAMEPAD

    /// <summary>Whether SDL is up.</summary>
    public static bool Running { get; private set; }

    /// <summary>Initialises the subsystems; a call while they are already up
    /// short-circuits.</summary>
    public static bool Start()
    {
        // Repeated calls are cheap and report success without initialising again.
        if (Running) { return true; }
        try
        {
            // The hint has to be set before the subsystems start. It keeps gamepad events arriving
            // while the window lacks focus.
            Sdl3Api.SDL_SetHint("SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS", "1");
            Running = Sdl3Api.SDL_InitSubSystem(Parts);
        }
        catch (Exception failure) when (failure is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            // the media dlls are ours and must stay beside the exe.
            Running = false;
        }
        return Running;
    }

    /// <summary>
    /// Quits the subsystems if they are up.
    /// </summary>
    public static void Stop()
    {
        // A Stop after a failed or skipped Start quits nothing.
        if (!Running) { return; }
        Sdl3Api.SDL_QuitSubSystem(Parts);
        Running = false;
    }
}
