/*
 * Declares the SDL3 native calls used for one push-fed audio stream and for polling gamepads.
 * Audio callers fill an SDL_AudioSpec, open a stream on the default playback device, resume it,
 * push sample bytes, and read how many bytes are still queued before destroying the stream.
 * Gamepad callers pump events, update the pads, get an id array they must release with SDL_free,
 * open pads by id, read buttons and axes, and close each pad.
 */
using System.Runtime.InteropServices;

namespace Ace.Core.Media;

/// <summary>
/// The SDL3 calls the launcher makes: audio for the clip preview, gamepads for the menus. SDL3 is found through
/// <see cref="Previews.Configure"/>.
/// </summary>
public static unsafe class Sdl3Api
{
    /// <summary>
    /// Every DllImport below names this library, so changing it changes which native library all of
    /// them load.
    /// </summary>
    internal const string Library = "SDL3";

    public const uint SDL_AUDIO_S16LE = 0x8010;
    /// <summary>
    /// Passed as the device id to SDL_OpenAudioDeviceStream to open the default playback device
    /// rather than a particular one.
    /// </summary>
    public const uint SDL_AUDIO_DEVICE_DEFAULT_PLAYBACK = 0xFFFFFFFF;

    /// <summary>The format, channel count and rate of an audio stream.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SDL_AudioSpec
    {
        /// <summary>
        /// Sequential layout keeps these fields in the order and widths of SDL's struct, so
        /// reordering or retyping them corrupts every spec passed by ref.
        /// </summary>
        public uint format;
        public int channels;
        public int freq;
    }

    /// <summary>
    /// The native bool is one byte, so U1 is needed; the default marshalling would read four bytes
    /// as a Win32 BOOL.
    /// </summary>
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_InitSubSystem(uint flags);
    [DllImport(Library)] public static extern void SDL_QuitSubSystem(uint flags);
    /// <summary>
    /// Both strings go to SDL as UTF-8.
    /// </summary>
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool SDL_SetHint([MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);
    [DllImport(Library)] public static extern void SDL_free(void* memory);

    /// <summary>
    /// The callback and userdata are raw pointers; with both zero, the caller feeds the stream
    /// through SDL_PutAudioStreamData.
    /// </summary>
    [DllImport(Library)] public static extern nint SDL_OpenAudioDeviceStream(uint device, ref SDL_AudioSpec spec, nint callback, nint userdata);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_ResumeAudioStreamDevice(nint stream);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_SetAudioStreamGain(nint stream, float gain);
    /// <summary>
    /// length counts bytes, not samples: 480 stereo 16-bit frames are 480 * 2 * 2 = 1920 bytes.
    /// </summary>
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_PutAudioStreamData(nint stream, byte* data, int length);
    /// <summary>
    /// Also in bytes; dividing by rate * channels * 2 gives seconds of 16-bit audio still to play.
    /// </summary>
    [DllImport(Library)] public static extern int SDL_GetAudioStreamQueued(nint stream);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_ClearAudioStream(nint stream);
    [DllImport(Library)] public static extern void SDL_DestroyAudioStream(nint stream);

    [DllImport(Library)] public static extern void SDL_PumpEvents();
    [DllImport(Library)] public static extern void SDL_UpdateGamepads();
    /// <summary>The connected gamepads' ids; the array is the caller's, freed with SDL_free.</summary>
    [DllImport(Library)] public static extern uint* SDL_GetGamepads(int* count);
    /// <summary>
    /// Takes an id from SDL_GetGamepads; the handle it returns serves the button and axis reads
    /// until SDL_CloseGamepad.
    /// </summary>
    [DllImport(Library)] public static extern nint SDL_OpenGamepad(uint instanceId);
    [DllImport(Library)] public static extern void SDL_CloseGamepad(nint gamepad);
    [DllImport(Library)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool SDL_GetGamepadButton(nint gamepad, int button);
    [DllImport(Library)] public static extern short SDL_GetGamepadAxis(nint gamepad, int axis);
}
