using System.Reflection;
using System.Runtime.InteropServices;

namespace RennoRex.Platform;

/// <summary>
/// Locates and loads the SDL3 shared library before the first P/Invoke into it.
///
/// <para><b>Why this is necessary.</b> SDL3 is not a universal system library — it is not shipped
/// with Windows, and most Linux distributions do not ship it either. So this assembly cannot rely
/// on the default DLL search path finding it; it has to choose a source explicitly and, on failure,
/// say exactly what it tried.</para>
///
/// <para><b>Resolution order</b> (first file that exists wins):</para>
/// <list type="number">
///   <item>the explicit <c>overrideDirectory</c> argument (normally the
///   <c>NativeLibraryDirectory</c> option);</item>
///   <item>the <see cref="DirectoryEnvironmentVariable"/> environment variable
///   (<c>RENNOREX_SDL3_DIR</c>);</item>
///   <item>the directory containing the host application (<see cref="AppContext.BaseDirectory"/>);</item>
///   <item>the directory containing <i>this</i> assembly;</item>
///   <item>plain library-name search on <see cref="FileName"/>, which covers an SDL3 installed
///   system-wide.</item>
/// </list>
///
/// <para>Keeping this resolution here, behind a single <see cref="NativeLibrary.SetDllImportResolver"/>
/// installation for the whole assembly, means the import declarations never need to know where
/// the binary lives.</para>
/// </summary>
public static class PlatformLibrary
{
    /// <summary>Environment variable that overrides the native-library search directory.</summary>
    public const string DirectoryEnvironmentVariable = "RENNOREX_SDL3_DIR";

    /// <summary>The library name LibraryImport resolves against.</summary>
    internal const string LibraryName = "SDL3";

    /// <summary>
    /// Gate guards _handle, _loadedFrom and _resolverInstalled; EnsureLoaded, Resolve and
    /// LoadedFrom all take it, and the lock is re-entrant, so Resolve can call EnsureLoaded while
    /// holding it.
    /// </summary>
    private static readonly object Gate = new();
    private static nint _handle;
    private static string? _loadedFrom;
    private static bool _resolverInstalled;

    /// <summary>Absolute path (or bare name) of the library once loaded; <see langword="null"/> before that.</summary>
    public static string? LoadedFrom
    {
        get { lock (Gate) { return _loadedFrom; } }
    }

    /// <summary>
    /// The platform-native SDL3 file name: <c>SDL3.dll</c> (Windows), <c>libSDL3.so.0</c> (Linux),
    /// <c>libSDL3.dylib</c> (macOS).
    /// </summary>
    public static string FileName =>
        OperatingSystem.IsWindows() ? "SDL3.dll" :
        OperatingSystem.IsMacOS() ? "libSDL3.dylib" :
        "libSDL3.so.0";

    /// <summary>Ordered list of candidate file paths that would be searched. For diagnostics.</summary>
    public static IReadOnlyList<string> CandidatePaths(string? overrideDirectory = null, string? environmentDirectory = null)
    {
        var dirs = new List<string>();
        void add(string? d)
        {
            if (!string.IsNullOrWhiteSpace(d)) dirs.Add(d!);
        }

        add(overrideDirectory);
        // A non-null environmentDirectory is used instead of reading the variable; blank values
        // from either source are dropped by add.
        add(environmentDirectory ?? Environment.GetEnvironmentVariable(DirectoryEnvironmentVariable));
        add(AppContext.BaseDirectory);
        try
        {
            add(Path.GetDirectoryName(typeof(PlatformLibrary).Assembly.Location));
        }
        catch
        {
            // Single-file publish can return "". Not fatal.
        }

        // Duplicates are removed case-insensitively, keeping the first occurrence, so when the
        // base directory and the assembly directory are the same folder it is tried once and the
        // search order is unchanged.
        return dirs.Select(d => Path.Combine(d, FileName)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Loads the library if it has not been loaded yet. Idempotent and thread-safe.
    /// </summary>
    /// <exception cref="PlatformException">No candidate file could be loaded; message lists every attempt.</exception>
    public static void EnsureLoaded(string? overrideDirectory = null)
    {
        lock (Gate)
        {
            // The resolver is installed before any load attempt, so it is in place even when this
            // call throws, and later imports call EnsureLoaded again.
            InstallResolver();
            if (_handle != nint.Zero) return;

            var failures = new List<string>();
            foreach (var candidate in CandidatePaths(overrideDirectory))
            {
                // A missing file is recorded and skipped, so the exception message lists every
                // path that was looked at.
                if (!File.Exists(candidate))
                {
                    failures.Add($"{candidate} (not found)");
                    continue;
                }

                // A file that exists but fails to load does not end the search; the later
                // candidates are still tried.
                if (NativeLibrary.TryLoad(candidate, out var handle))
                {
                    _handle = handle;
                    _loadedFrom = candidate;
                    return;
                }

                failures.Add($"{candidate} (found but failed to load; wrong CPU architecture or missing dependency?)");
            }

            // Finally try the bare name through the normal OS search path (system-wide SDL3).
            if (NativeLibrary.TryLoad(FileName, typeof(PlatformLibrary).Assembly, null, out var sys))
            {
                _handle = sys;
                _loadedFrom = FileName + " (system search)";
                return;
            }

            // Reached only when every directory candidate and the system search have failed.
            failures.Add(FileName + " (system search path)");

            throw new PlatformException(
                $"The SDL3 native library '{FileName}' could not be loaded. Place it next to the executable, " +
                $"or set the {DirectoryEnvironmentVariable} environment variable (or the NativeLibraryDirectory option) " +
                $"to the directory that contains it. Tried:{Environment.NewLine}  " + string.Join(Environment.NewLine + "  ", failures));
        }
    }

    private static void InstallResolver()
    {
        // This is only called while Gate is held, so the flag needs no other synchronization.
        // SetDllImportResolver throws if a resolver is already set for the assembly, so it must
        // run once.
        if (_resolverInstalled) return;
        NativeLibrary.SetDllImportResolver(typeof(PlatformLibrary).Assembly, Resolve);
        _resolverInstalled = true;
    }

    private static nint Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        // The name must match exactly, case included.
        if (!string.Equals(name, LibraryName, StringComparison.Ordinal))
        {
            // Not ours — let the default resolver handle it.
            return nint.Zero;
        }

        // EnsureLoaded either sets a non-zero handle or throws, so this never returns zero for the
        // SDL3 name.
        EnsureLoaded();
        lock (Gate) { return _handle; }
    }
}
