namespace RennoRex.App.Graphics;

using System.Runtime.InteropServices;
using RennoRex.Platform;

/// <summary>
/// SDL3_ttf text backend, for real-format custom .ttf fonts.
///
/// The native functions are bound with [DllImport]; TryInit() must run before
/// the first call. It installs a DllImportResolver that maps "SDL3_ttf" onto the
/// configured directories (then ACE_SDL3_TTF_DIR, then the application folder)
/// and "SDL3" onto the library the platform layer already loaded, or onto the
/// configured SDL3 directory and RENNOREX_SDL3_DIR.
///
/// If SDL3_ttf is missing, Open() reports it and returns null, so the caller
/// can fall back to another font.
/// </summary>
public static class SdlTtf
{
    private const string TtfLib = "SDL3_ttf";
    private const string SdlLib = "SDL3";
    public const string EnvVar = "ACE_SDL3_TTF_DIR";

    /// <summary>
    /// Guarded by Gate while TryInit runs.
    /// </summary>
    private static bool _resolverInstalled, _initialised;
    private static string? _ttfDirectory, _sdlDirectory, _loadedFrom;
    private static readonly object Gate = new();

    /// <summary>Where SDL3_ttf.dll was actually loaded from; null if it never was.</summary>
    public static string? LoadedFrom => _loadedFrom;

    /// <summary>Why initialisation failed, when it did - null while healthy.</summary>
    public static string? InitError { get; private set; }

    /// <summary>
    /// Installs the resolver and initialises the library. Returns false, with
    /// <see cref="InitError"/> set, when the library cannot be loaded or initialised.
    /// </summary>
    public static bool TryInit(string? ttfDirectory, string? sdlDirectory)
    {
        lock (Gate)
        {
            // After a success, later calls return true and ignore the directories they pass.
            if (_initialised) return true;

            // Stored before the first native call, because the resolver reads them when TtfInit
            // triggers the library load.
            _ttfDirectory = ttfDirectory;
            _sdlDirectory = sdlDirectory;

            try
            {
                // A resolver can be set only once per assembly, so a retry after a failed init
                // must not set it again.
                if (!_resolverInstalled)
                {
                    NativeLibrary.SetDllImportResolver(typeof(SdlTtf).Assembly, Resolve);
                    _resolverInstalled = true;
                }

                if (!TtfInit())
                {
                    InitError = "TTF_Init failed";
                    return false;
                }
                _initialised = true;
                return true;
            }
            catch (Exception ex) when (ex is DllNotFoundException
                                      or EntryPointNotFoundException
                                      or BadImageFormatException)
            {
                // SDL3_ttf is missing or unusable: reported, and the caller keeps
                // working without it.
                InitError = ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// Blank entries are dropped, and the application folder is always tried last.
    /// </summary>
    private static IEnumerable<string> Dirs(params string?[] dirs)
    {
        foreach (var d in dirs)
            if (!string.IsNullOrWhiteSpace(d)) yield return d!;
        yield return AppContext.BaseDirectory;
    }

    private static nint Resolve(string name, System.Reflection.Assembly asm, DllImportSearchPath? path)
    {
        if (name == SdlLib)
        {
            // SDL3_ttf must share the SDL3 runtime the rest of the application
            // already uses, so the library the platform layer loaded comes first.
            var sdlAsset = Platform.PlatformLibrary.LoadedFrom;
            if (sdlAsset != null && File.Exists(sdlAsset) && NativeLibrary.TryLoad(sdlAsset, out nint loaded))
                return loaded;

            foreach (var d in Dirs(_sdlDirectory, Environment.GetEnvironmentVariable("RENNOREX_SDL3_DIR")))
            {
                var candidate = Path.Combine(d, "SDL3.dll");
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out nint h))
                    return h;
            }
            // Returning zero lets the runtime fall back to its default probing for SDL3.
            return IntPtr.Zero;
        }

        if (name == TtfLib)
        {
            // Search order: TTF directory, SDL3 directory, ACE_SDL3_TTF_DIR, then the application
            // folder.
            foreach (var d in Dirs(_ttfDirectory, _sdlDirectory,
                                   Environment.GetEnvironmentVariable(EnvVar)))
            {
                var candidate = Path.Combine(d, "SDL3_ttf.dll");
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out nint h))
                {
                    // Set only when this resolver loaded the library.
                    _loadedFrom = candidate;
                    return h;
                }
            }
        }

        return IntPtr.Zero; // remaining imports resolve normally
    }

    /// <summary>Opens a .ttf. Returns null when SDL3_ttf is unavailable or the
    /// file fails to parse, so the caller can fall back to another font.</summary>
    public static unsafe ITextFont? Open(string path, double size, out string? error)
    {
        error = "";
        // Requires a successful TryInit.
        if (!_initialised)
        {
            error = "SDL3_ttf is not available";
            return null;
        }
        if (!File.Exists(path))
        {
            error = "font file not found";
            return null;
        }

        nint font;
        // The native call takes a NUL-terminated UTF-8 path. The array is pinned only for the
        // call.
        fixed (byte* p = System.Text.Encoding.UTF8.GetBytes(path + "\0"))
            font = TtfOpenFont(p, (float)size);

        if (font == IntPtr.Zero)
        {
            // On failure the message comes from SDL_GetError.
            error = "TTF_OpenFont failed: " + Marshal.PtrToStringUTF8(SdlGetError());
            return null;
        }

        return new TtfFont(font);
    }

    private sealed class TtfFont : ITextFont
    {
        private nint _font;
        public TtfFont(nint font) => _font = font;

        /// <summary>
        /// Renders through TTF_RenderText_Blended (ARGB8888: B, G, R, A in memory) and copies the
        /// rows into an RGBA bitmap; a hard render keeps only dots at least half covered, fully
        /// opaque. Null when SDL3_ttf renders nothing (empty text) or another pixel format.
        /// </summary>
        public unsafe RgbaBitmap? Render(string text, byte r, byte g, byte b, bool hard)
        {
            if (_font == IntPtr.Zero || text.Length == 0) return null;
            var utf8 = System.Text.Encoding.UTF8.GetBytes(text);
            SdlSurface* surface;
            fixed (byte* p = utf8)
                surface = TtfRenderBlended(_font, p, (nuint)utf8.Length, new SdlColor { R = r, G = g, B = b, A = 255 });
            if (surface == null) return null;
            try
            {
                if (surface->Format != PixelFormatArgb8888 || surface->W <= 0 || surface->H <= 0) return null;
                var bmp = new RgbaBitmap(surface->W, surface->H);
                for (int y = 0; y < surface->H; y++)
                {
                    // Rows may be padded: the source advances by Pitch, the bitmap by its Stride.
                    var row = bmp.Pixels.AsSpan(y * bmp.Stride, bmp.Stride);
                    PixelMath.SwapRedBlue(new ReadOnlySpan<byte>(surface->Pixels + (long)y * surface->Pitch, bmp.Stride), row);
                    if (hard)
                        for (int i = 3; i < row.Length; i += 4) row[i] = row[i] >= 128 ? (byte)255 : (byte)0;
                }
                return bmp;
            }
            finally
            {
                SdlDestroySurface(surface);
            }
        }

        /// <summary>
        /// Closes the native font once, and further calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (_font != IntPtr.Zero)
            {
                TtfCloseFont(_font);
                _font = IntPtr.Zero;
            }
        }
    }

    // --- native (bound) -----------------------------------------------------
    //
    // The bound library names are the same strings as the resolver's constants.

    [DllImport("SDL3_ttf", EntryPoint = "TTF_Init")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool TtfInit();

    [DllImport("SDL3_ttf", EntryPoint = "TTF_Quit")]
    private static extern void TtfQuit();

    [DllImport("SDL3_ttf", EntryPoint = "TTF_OpenFont")]
    private static extern unsafe nint TtfOpenFont(byte* file, float ptsize);

    [DllImport("SDL3_ttf", EntryPoint = "TTF_CloseFont")]
    private static extern void TtfCloseFont(nint font);

    /// <summary>
    /// Length is the byte count of the UTF-8 text. The returned surface must be freed with
    /// SdlDestroySurface.
    /// </summary>
    [DllImport("SDL3_ttf", EntryPoint = "TTF_RenderText_Blended")]
    private static extern unsafe SdlSurface* TtfRenderBlended(
        nint font, byte* text, nuint length, SdlColor fg);

    /// <summary>
    /// Bound to the SDL3 name, so it resolves to the library the platform layer loaded when that
    /// copy is available.
    /// </summary>
    [DllImport("SDL3", EntryPoint = "SDL_DestroySurface")]
    private static extern unsafe void SdlDestroySurface(SdlSurface* surface);

    [DllImport("SDL3", EntryPoint = "SDL_GetError")]
    private static extern nint SdlGetError();

    /// <summary>SDL_PIXELFORMAT_ARGB8888.</summary>
    private const uint PixelFormatArgb8888 = 0x16362004;

    // The SDL3 structs, mirrored at their native offsets.

    [StructLayout(LayoutKind.Explicit)]
    private unsafe struct SdlSurface
    {
        [FieldOffset(0)] public uint Flags;
        [FieldOffset(4)] public uint Format;
        [FieldOffset(8)] public int W;
        [FieldOffset(12)] public int H;
        [FieldOffset(16)] public int Pitch;
        /// <summary>
        /// Pixels sits at 24, after four bytes of padding following Pitch, which is the layout with
        /// 8-byte pointers.
        /// </summary>
        [FieldOffset(24)] public byte* Pixels;
    }

    /// <summary>
    /// Four bytes in R, G, B, A order, passed to the render call by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SdlColor
    {
        public byte R, G, B, A;
    }
}
