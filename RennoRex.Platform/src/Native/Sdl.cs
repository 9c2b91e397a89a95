/*
 * Declares P/Invoke bindings to the native SDL3 library, plus small managed helpers, for the
 * window, renderer, textures, events, gamepads and audio stream. Every import uses the Cdecl
 * convention and marshals SDL's one-byte bool as U1, so a true/false result reads correctly.
 * Failing calls are turned into exceptions through Fail, which must run right after the failing
 * call so the error text still belongs to it. Pointer-returning lookups either hand back SDL-owned
 * text, which the wrappers copy, or SDL-allocated arrays, which the caller must release with Free.
 */
using System.Runtime.InteropServices;

namespace RennoRex.Platform.Native;

/// <summary>
/// P/Invoke bindings into the native SDL3 library. Only the calls RennoRex.Platform needs.
/// </summary>
internal static class Sdl
{
    /// <summary>
    /// The library name the runtime resolves at first call; if no native SDL3 binary is found, that
    /// first P/Invoke throws rather than loading failing up front.
    /// </summary>
    private const string Lib = "SDL3";

    /// <summary>
    /// Subsystem flags are bit masks and can be ORed together, for example INIT_VIDEO |
    /// INIT_EVENTS, into one InitSubSystem or QuitSubSystem call.
    /// </summary>
    public const uint INIT_AUDIO = 0x00000010;
    public const uint INIT_VIDEO = 0x00000020;
    public const uint INIT_GAMEPAD = 0x00002000;
    public const uint INIT_EVENTS = 0x00004000;

    /// <summary>
    /// Window flags are 64-bit in SDL3, which is why these constants and CreateWindow's flags
    /// parameter are ulong, not uint.
    /// </summary>
    public const ulong WINDOW_FULLSCREEN = 0x0000000000000001;
    public const ulong WINDOW_HIDDEN = 0x0000000000000008;
    public const ulong WINDOW_RESIZABLE = 0x0000000000000020;

    public const uint PIXELFORMAT_IYUV = 0x56555949;        // 'I','Y','U','V' planar
    /// <summary>
    /// Packed 32-bit formats; VideoPixelFormat maps Bgra32 and Rgba32 onto these two, so the byte
    /// order in memory must match what those enum members promise.
    /// </summary>
    public const uint PIXELFORMAT_ARGB8888 = 0x16362004;
    public const uint PIXELFORMAT_ABGR8888 = 0x16762004;
    /// <summary>
    /// Streaming access lets a texture be rewritten every frame through UpdateTexture or
    /// UpdateYUVTexture.
    /// </summary>
    public const int TEXTUREACCESS_STREAMING = 1;

    /// <summary>
    /// Passed to SetTextureScaleMode to pick between blocky and smoothed scaling when a texture is
    /// drawn at a different size.
    /// </summary>
    public const int SCALEMODE_NEAREST = 0;
    public const int SCALEMODE_LINEAR = 1;

    /// <summary>
    /// Passed to SetTextureBlendMode: NONE copies texture pixels over the target, BLEND mixes them
    /// by their alpha.
    /// </summary>
    public const uint BLENDMODE_NONE = 0x00000000;
    public const uint BLENDMODE_BLEND = 0x00000001;

    /// <summary>
    /// Passing this in place of a real device id opens the system's default playback device.
    /// </summary>
    public const uint AUDIO_DEVICE_DEFAULT_PLAYBACK = 0xffffffff;
    /// <summary>
    /// Matches the signed 16-bit samples IAudioOut.Submit takes; the format in AudioSpec must agree
    /// with the data pushed through PutAudioStreamData.
    /// </summary>
    public const uint AUDIO_S16LE = 0x8010;

    /// <summary>
    /// Hint names are read by SDL when the part they affect starts, so SetHint calls need to happen
    /// before the matching subsystem or device is opened.
    /// </summary>
    public const string HINT_AUDIO_DEVICE_SAMPLE_FRAMES = "SDL_AUDIO_DEVICE_SAMPLE_FRAMES";
    public const string HINT_JOYSTICK_ALLOW_BACKGROUND_EVENTS = "SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS";

    // SDL3 event type values.
    public const uint EVENT_QUIT = 0x100;
    public const uint EVENT_WINDOW_SHOWN = 0x202;
    public const uint EVENT_WINDOW_EXPOSED = 0x204;
    public const uint EVENT_WINDOW_RESIZED = 0x206;
    public const uint EVENT_WINDOW_MINIMIZED = 0x209;
    public const uint EVENT_WINDOW_RESTORED = 0x20B;
    public const uint EVENT_WINDOW_FOCUS_GAINED = 0x20E;
    public const uint EVENT_WINDOW_FOCUS_LOST = 0x20F;
    public const uint EVENT_WINDOW_CLOSE_REQUESTED = 0x210;
    public const uint EVENT_KEY_DOWN = 0x300;
    public const uint EVENT_KEY_UP = 0x301;
    public const uint EVENT_MOUSE_MOTION = 0x400;
    public const uint EVENT_MOUSE_BUTTON_DOWN = 0x401;
    public const uint EVENT_MOUSE_BUTTON_UP = 0x402;
    public const uint EVENT_GAMEPAD_AXIS_MOTION = 0x650;
    public const uint EVENT_GAMEPAD_BUTTON_DOWN = 0x651;
    public const uint EVENT_GAMEPAD_BUTTON_UP = 0x652;
    public const uint EVENT_GAMEPAD_ADDED = 0x653;
    public const uint EVENT_GAMEPAD_REMOVED = 0x654;

    // SDL_Event is a union padded to 128 bytes (the maximum event size).
    public const int EventSize = 128;

    /// <summary>
    /// Private because it returns a raw pointer; callers use the GetError wrapper, which copies the
    /// text.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetError")] private static extern IntPtr GetErrorPtr();
    /// <summary>
    /// Releases memory SDL allocated for the caller, such as the arrays returned by GetDisplays and
    /// GetGamepads; SDL-owned strings from the name lookups must not be passed here.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_free")] public static extern unsafe void Free(void* mem);

    /// <summary>
    /// Returns false on failure, after which GetError holds the reason.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_InitSubSystem")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool InitSubSystem(uint flags);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_QuitSubSystem")] public static extern void QuitSubSystem(uint flags);
    /// <summary>
    /// LPUTF8Str copies each managed string into a null-terminated UTF-8 buffer for the duration of
    /// the call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetHint")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetHint(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string value);

    /// <summary>
    /// Returns IntPtr.Zero on failure; the handle must later go to DestroyWindow, after any
    /// renderer created on it is destroyed.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_CreateWindow")]
    public static extern IntPtr CreateWindow([MarshalAs(UnmanagedType.LPUTF8Str)] string title, int w, int h, ulong flags);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroyWindow")] public static extern void DestroyWindow(IntPtr window);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetWindowTitle")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetWindowTitle(IntPtr window, [MarshalAs(UnmanagedType.LPUTF8Str)] string title);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetWindowFullscreen")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetWindowFullscreen(IntPtr window, [MarshalAs(UnmanagedType.U1)] bool fullscreen);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetWindowMinimumSize")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetWindowMinimumSize(IntPtr window, int w, int h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetWindowSize")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool GetWindowSize(IntPtr window, out int w, out int h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetWindowPosition")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetWindowPosition(IntPtr window, int x, int y);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_ShowWindow")] [return: MarshalAs(UnmanagedType.U1)] public static extern bool ShowWindow(IntPtr window);
    /// <summary>
    /// Returns an SDL-allocated array of count display ids, or null on failure; the array must be
    /// released with Free.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetDisplays")]
    public static extern unsafe uint* GetDisplays(out int count);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetDisplayBounds")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool GetDisplayBounds(uint displayId, out Rect rect);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_ShowCursor")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool ShowCursor();
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_HideCursor")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool HideCursor();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_CreateRenderer")]
    public static extern IntPtr CreateRenderer(IntPtr window, IntPtr name); // name null => default
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroyRenderer")] public static extern void DestroyRenderer(IntPtr renderer);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetRenderVSync")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetRenderVSync(IntPtr renderer, int vsync); // 1/0 or -1 adaptive
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetRenderOutputSize")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool GetRenderOutputSize(IntPtr renderer, out int w, out int h);

    /// <summary>
    /// Returns IntPtr.Zero on failure; the texture belongs to the given renderer and must be
    /// destroyed before that renderer is.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_CreateTexture")]
    public static extern IntPtr CreateTexture(IntPtr renderer, uint format, int access, int w, int h);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroyTexture")] public static extern void DestroyTexture(IntPtr texture);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetTextureScaleMode")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetTextureScaleMode(IntPtr texture, int scaleMode);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetTextureBlendMode")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetTextureBlendMode(IntPtr texture, uint blendMode);
    /// <summary>
    /// Passing IntPtr.Zero as rect updates the whole texture; pitch is the byte distance between
    /// rows of the source pixels.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_UpdateTexture")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool UpdateTexture(IntPtr texture, IntPtr rect, void* pixels, int pitch);
    /// <summary>
    /// Takes three separate planes, each with its own pitch, which is how SubmitI420 hands over the
    /// Y, U and V data.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_UpdateYUVTexture")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool UpdateYUVTexture(IntPtr texture, IntPtr rect,
        byte* y, int yPitch, byte* u, int uPitch, byte* v, int vPitch);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetRenderDrawColor")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetRenderDrawColor(IntPtr renderer, byte r, byte g, byte b, byte a);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RenderClear")] [return: MarshalAs(UnmanagedType.U1)] public static extern bool RenderClear(IntPtr renderer);
    /// <summary>
    /// IntPtr.Zero as srcRect draws the whole texture; the destination is passed by reference
    /// through in, so the FRect layout must match SDL's.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RenderTexture")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool RenderTexture(IntPtr renderer, IntPtr texture, IntPtr srcRect, in FRect dstRect);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_RenderPresent")] [return: MarshalAs(UnmanagedType.U1)] public static extern bool RenderPresent(IntPtr renderer);

    /// <summary>
    /// Fills a caller-supplied buffer of at least EventSize bytes and returns false once the queue
    /// is empty; the event type sits at the start of that buffer.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_PollEvent")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool PollEvent(byte* evt);
    /// <summary>
    /// Kept private like the other name lookups; the public wrappers below turn the pointers into
    /// strings.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetKeyName")]
    private static extern IntPtr GetKeyNamePtr(uint keycode);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetScancodeName")]
    private static extern IntPtr GetScancodeNamePtr(int scancode);
    /// <summary>
    /// Returns an SDL-allocated array of count gamepad instance ids, or null on failure; free it
    /// with Free after use.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetGamepads")]
    public static extern unsafe uint* GetGamepads(out int count);
    /// <summary>
    /// Opens one instance id from GetGamepads or a gamepad-added event; the handle returned must go
    /// to CloseGamepad.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_OpenGamepad")]
    public static extern IntPtr OpenGamepad(uint instanceId);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_CloseGamepad")] public static extern void CloseGamepad(IntPtr gamepad);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetGamepadName")]
    private static extern IntPtr GetGamepadNamePtr(IntPtr gamepad);

    /// <summary>
    /// With callback set to IntPtr.Zero, audio is pushed with PutAudioStreamData instead of pulled;
    /// the device starts paused until ResumeAudioStreamDevice is called.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_OpenAudioDeviceStream")]
    public static extern IntPtr OpenAudioDeviceStream(uint deviceId, in AudioSpec spec, IntPtr callback, IntPtr userdata);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_DestroyAudioStream")] public static extern void DestroyAudioStream(IntPtr stream);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_ResumeAudioStreamDevice")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool ResumeAudioStreamDevice(IntPtr stream);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_PauseAudioStreamDevice")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool PauseAudioStreamDevice(IntPtr stream);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_PutAudioStreamData")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern unsafe bool PutAudioStreamData(IntPtr stream, void* buf, int len);
    /// <summary>
    /// Counts bytes, not samples: for stereo 16-bit audio 4 bytes make one frame, so 48000 Hz
    /// stereo queues 192000 bytes per second.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_GetAudioStreamQueued")]
    public static extern int GetAudioStreamQueued(IntPtr stream);
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_ClearAudioStream")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool ClearAudioStream(IntPtr stream);
    /// <summary>
    /// Gain is a multiplier on the stream's samples, where 1.0 leaves them unchanged.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "SDL_SetAudioStreamGain")]
    [return: MarshalAs(UnmanagedType.U1)] public static extern bool SetAudioStreamGain(IntPtr stream, float gain);

    /// <summary>
    /// SDL's error text is owned by SDL and may be overwritten by later calls, so it is copied at
    /// once; a null pointer yields an empty string.
    /// </summary>
    public static string GetError() { var p = GetErrorPtr(); return p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? ""; }

    /// <summary>
    /// Each wrapper copies the SDL-owned text into a managed string and never frees the pointer; a
    /// null pointer becomes an empty string.
    /// </summary>
    public static string GetKeyName(uint keycode) { var p = GetKeyNamePtr(keycode); return p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? ""; }
    public static string GetScancodeName(int scancode) { var p = GetScancodeNamePtr(scancode); return p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? ""; }
    public static string GetGamepadName(IntPtr gamepad) { var p = GetGamepadNamePtr(gamepad); return p == IntPtr.Zero ? "" : Marshal.PtrToStringUTF8(p) ?? ""; }

    /// <summary>
    /// Builds but does not throw the exception, so callers write throw Sdl.Fail(...); for example
    /// Fail("SDL_CreateRenderer") yields "SDL_CreateRenderer: " followed by SDL's error text.
    /// </summary>
    public static PlatformException Fail(string what) => new($"{what}: {GetError()}");

    /// <summary>
    /// Sequential layout keeps X, Y, W, H in the order SDL's float rectangle expects, since
    /// RenderTexture reads it by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FRect { public float X; public float Y; public float W; public float H; }

    /// <summary>
    /// The integer rectangle GetDisplayBounds fills; field order must stay X, Y, W, H to match SDL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect { public int X; public int Y; public int W; public int H; }

    /// <summary>
    /// Field order format, channels, frequency matches SDL's audio spec struct; reordering them
    /// would send the wrong values to OpenAudioDeviceStream.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AudioSpec { public uint Format; public int Channels; public int Freq; }
}
