/*
 * Declares the Lua 5.1 native entry points under the logical name "lua51", along with the 5.1
 * pseudo-indices, type tags and pcall status codes. The static constructor installs a DllImport
 * resolver for this assembly once. When the runtime first binds a "lua51" import, the resolver
 * walks Candidates() in order: the environment-variable path, then the app base directory, then
 * the assembly's directory. It returns the first file that exists and loads. Other library names
 * fall back to the runtime's default probing.
 */
using System.Runtime.InteropServices;

namespace RennoRex.Singe;

/// <summary>
/// P/Invoke declarations for Lua 5.1. The native binary is discovered at runtime from the
/// documented search path through a DllImport resolver.
/// </summary>
public static class LuaNative
{
    /// <summary>
    /// Both every DllImport and the resolver's name check use this string, so changing it here
    /// changes both sides consistently.
    /// </summary>
    public const string LibraryName = "lua51";
    /// <summary>
    /// The variable holds a full file path, not a directory, because Candidates yields it as-is and
    /// the resolver checks it with File.Exists.
    /// </summary>
    public const string EnvVar = "RENNOREX_LUA51";

    // Lua 5.1 constants
    public const int LUA_REGISTRYINDEX = -10000;
    /// <summary>
    /// Pseudo-indices sit far below any real stack index, so they can be passed wherever a stack
    /// index is accepted to reach the registry or the globals table.
    /// </summary>
    public const int LUA_GLOBALSINDEX = -10002;
    /// <summary>
    /// Passed as nresults to lua_pcall to keep every value the called function returns.
    /// </summary>
    public const int LUA_MULTRET = -1;

    /// <summary>
    /// lua_type reports this for an acceptable index above the current top, where no value exists.
    /// </summary>
    public const int LUA_TNONE = -1;
    public const int LUA_TNIL = 0;
    public const int LUA_TBOOLEAN = 1;
    public const int LUA_TLIGHTUSERDATA = 2;
    public const int LUA_TNUMBER = 3;
    public const int LUA_TSTRING = 4;
    public const int LUA_TTABLE = 5;
    public const int LUA_TFUNCTION = 6;
    public const int LUA_TUSERDATA = 7;
    public const int LUA_TTHREAD = 8;

    // pcall status
    public const int LUA_OK = 0;
    /// <summary>
    /// Status codes returned by lua_pcall; luaL_loadbuffer also returns LUA_ERRSYNTAX or
    /// LUA_ERRMEM.
    /// </summary>
    public const int LUA_ERRRUN = 2;
    public const int LUA_ERRSYNTAX = 3;
    public const int LUA_ERRMEM = 4;
    public const int LUA_ERRERR = 5;

    /// <summary>
    /// The delegate must match the native lua_CFunction signature and convention: it receives the
    /// state and returns how many values it pushed as results.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int lua_CFunction(IntPtr L);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr luaL_newstate();

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_close(IntPtr L);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void luaL_openlibs(IntPtr L);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_gettop(IntPtr L);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_settop(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_pushvalue(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_remove(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_insert(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_checkstack(IntPtr L, int sz);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_type(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_isnumber(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_isstring(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern double lua_tonumber(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_toboolean(IntPtr L, int idx);

    /// <summary>
    /// The pointer refers to Lua-owned memory that stays valid only while the value remains on the
    /// stack. len counts bytes, so embedded zeros survive. A number is converted to a string in
    /// place.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern byte* lua_tolstring(IntPtr L, int idx, out nuint len);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint lua_objlen(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_rawequal(IntPtr L, int a, int b);

    // --- push -----------------------------------------------------------------

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_pushnil(IntPtr L);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_pushnumber(IntPtr L, double n);

    /// <summary>
    /// Lua makes its own copy of the bytes, so the caller's buffer may be unpinned right after the
    /// call.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern void lua_pushlstring(IntPtr L, byte* s, nuint len);

    /// <summary>
    /// n upvalues are popped from the stack and bound to the closure; 0 pushes a plain C function.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_pushcclosure(IntPtr L, IntPtr fn, int n);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_pushboolean(IntPtr L, int b);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_pushlightuserdata(IntPtr L, IntPtr p);

    // --- tables / globals -----------------------------------------------------

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_gettable(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_rawget(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_rawgeti(IntPtr L, int idx, int n);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_createtable(IntPtr L, int narr, int nrec);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_getmetatable(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_settable(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_rawset(IntPtr L, int idx);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void lua_rawseti(IntPtr L, int idx, int n);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_setmetatable(IntPtr L, int idx);

    /// <summary>
    /// lua_next pops a key and pushes the next key and value, returning 0 when the table is
    /// exhausted. Iteration starts from a pushed nil.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_next(IntPtr L, int idx);

    // --- load / call ----------------------------------------------------------

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_pcall(IntPtr L, int nargs, int nresults, int errfunc);

    /// <summary>
    /// name must be NUL-terminated. On success the compiled chunk is pushed as a function but not
    /// run.
    /// </summary>
    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static unsafe extern int luaL_loadbuffer(IntPtr L, byte* buff, nuint sz, byte* name);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int lua_gc(IntPtr L, int what, int data);

    // --- library resolver -----------------------------------------------------

    private static int _resolverInstalled;

    /// <summary>
    /// Because the class has an explicit static constructor, it runs before the first call to any
    /// of its static members, including the extern methods.
    /// </summary>
    static LuaNative()
    {
        // Installed at first touch of the type, so a plain LuaState program gets it without
        // any explicit call.
#pragma warning disable CA2255
        InstallResolver();
#pragma warning restore CA2255
    }

    /// <summary>Install the LuaNative.Candidates() search path. Safe to call repeatedly.</summary>
    public static void InstallResolver()
    {
        // Exchange returns the previous value, so only the first caller proceeds. A second
        // SetDllImportResolver call for the same assembly would throw InvalidOperationException.
        if (Interlocked.Exchange(ref _resolverInstalled, 1) == 1)
        {
            return;
        }

        NativeLibrary.SetDllImportResolver(typeof(LuaNative).Assembly, static (name, asm, path) =>
        {
            if (name != LibraryName)
            {
                return IntPtr.Zero;
            }

            foreach (var cand in Candidates())
            {
                // A candidate that exists but fails to load, for example one built for the wrong
                // architecture, is skipped in favour of the next candidate.
                if (File.Exists(cand) && NativeLibrary.TryLoad(cand, out var handle))
                {
                    return handle;
                }
            }

            // Returning zero hands the name back to default probing; if that also fails, the first
            // P/Invoke call throws DllNotFoundException.
            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// The library's file name on this OS: <c>lua51.dll</c>, <c>liblua51.dylib</c>, or on Linux the
    /// name Debian's liblua5.1-0 installs, <c>liblua5.1.so.0</c>.
    /// </summary>
    public static string FileName => RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "lua51.dll"
        : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "liblua51.dylib"
        : "liblua5.1.so.0";

    /// <summary>Documented search path: $RENNOREX_LUA51, then next to the assembly / output dir.</summary>
    public static IEnumerable<string> Candidates()
    {
        var file = FileName;

        var env = Environment.GetEnvironmentVariable(EnvVar);
        // A whitespace-only value is treated as unset rather than yielded as a path.
        if (!string.IsNullOrWhiteSpace(env))
        {
            yield return env;
        }

        // AppContext.BaseDirectory and the assembly directory often coincide, so the same path can
        // appear twice. This is harmless because the first successful load returns.
        yield return Path.Combine(AppContext.BaseDirectory, file);
        // Assembly.Location can be empty, as in single-file publishing, and in that case this
        // candidate is skipped.
        var asmDir = Path.GetDirectoryName(typeof(LuaNative).Assembly.Location);
        if (!string.IsNullOrEmpty(asmDir))
        {
            yield return Path.Combine(asmDir, file);
        }
    }
}
