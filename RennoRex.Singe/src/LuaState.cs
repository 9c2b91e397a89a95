using System.Runtime.InteropServices;
using System.Text;

namespace RennoRex.Singe;

/// <summary>Thrown by the error-surfacing wrapper for a raised host-side failure.</summary>
public sealed class LuaHostError : Exception
{
    /// <summary>
    /// The message becomes the Lua error text verbatim, with no "host error:" prefix.
    /// </summary>
    public LuaHostError(string message) : base(message) { }
}

/// <summary>Result of executing Lua source.</summary>
public readonly record struct LuaResult(bool Ok, string? Error)
{
    public static readonly LuaResult Success = new(true, null);
}

/// <summary>
/// Managed handle to a Lua 5.1 state, built on pure P/Invoke.
///
/// # Host-function boundary
///
/// <see cref="Register"/> wraps a raw <see cref="LuaNative.lua_CFunction"/> so that:
/// <list type="bullet">
///   <item>a managed exception of type <see cref="LuaHostError"/> (or any exception, mapped as
///   "host error: …") becomes a RETURNED LUA ERROR — it does NOT escape into Lua C frames;</item>
///   <item>the delegate is kept alive for the lifetime of the state (<see cref="_keepAlive"/>),
///   so the GC cannot reap a delegate Lua still holds a pointer to;</item>
///   <item>it returns a fixed number of results via a tiny Lua wrapper factory.</item>
/// </list>
/// </summary>
public sealed partial class LuaState : IDisposable
{
    private IntPtr _l;

    public LuaState(bool openLibs = true)
    {
        _l = LuaNative.luaL_newstate();
        if (_l == IntPtr.Zero)
        {
            throw new InvalidOperationException("luaL_newstate failed");
        }

        if (openLibs)
        {
            LuaNative.luaL_openlibs(_l);
        }

        // Wrapper factory: (f, n) -> a Lua function that calls `f` with ... and raises the
        // message when `f` returns the error sentinel first, else returns exactly n results.
        string factory =
            "local ERR = ...\r\n" +
            "return function(f, n)\r\n" +
            "  if n == 0 then\r\n" +
            "    return function(...)\r\n" +
            "      local a, b = f(...)\r\n" +
            "      if a == ERR then error(b, 2) end\r\n" +
            "    end\r\n" +
            "  elseif n == 1 then\r\n" +
            "    return function(...)\r\n" +
            "      local a, b = f(...)\r\n" +
            "      if a == ERR then error(b, 2) end\r\n" +
            "      return a\r\n" +
            "    end\r\n" +
            "  else\r\n" +
            "    return function(...)\r\n" +
            "      local a, b = f(...)\r\n" +
            "      if a == ERR then error(b, 2) end\r\n" +
            "      return a, b\r\n" +
            "    end\r\n" +
            "  end\r\n" +
            "end";
        // The chunk receives the sentinel as its vararg and returns the factory function.
        if (!LoadString(factory, "=hostwrap").Ok)
        {
            throw new InvalidOperationException("wrapper factory failed to load");
        }

        // Field initializers run before this body, so _errToken is already set. Light userdata
        // compares by pointer value, so only a value carrying this exact pointer matches ERR.
        LuaNative.lua_pushlightuserdata(_l, _errToken);
        if (LuaNative.lua_pcall(_l, 1, 1, 0) != LuaNative.LUA_OK)
        {
            throw new InvalidOperationException("wrapper factory failed to run");
        }

        // The copy is consumed by setfield and SetTop(0) drops the original, so the constructor
        // leaves the stack empty.
        LuaNative.lua_pushvalue(_l, -1);
        lua_setfield(_l, LuaNative.LUA_REGISTRYINDEX, "rennorex.wrap");
        SetTop(0);
    }

    private readonly List<LuaNative.lua_CFunction> _keepAlive = new();
    /// <summary>
    /// Used only as an identity the wrapper compares against; it is never dereferenced.
    /// </summary>
    private readonly IntPtr _errToken = new(0x5E1D0001); // RennoRex error sentinel

    [DllImport(LuaNative.LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_setfield")]
    private static extern unsafe void lua_setfield(IntPtr L, int idx, byte* k);

    [DllImport(LuaNative.LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "lua_getfield")]
    private static extern unsafe void lua_getfield(IntPtr L, int idx, byte* k);

    private static unsafe void SetFieldRaw(IntPtr l, int idx, string name)
    {
        // lua_setfield takes a C string, so the name is NUL-terminated here. A name with an
        // embedded NUL is cut off at it.
        var bytes = Encoding.UTF8.GetBytes(name + "\0");
        fixed (byte* p = bytes)
        {
            lua_setfield(l, idx, p);
        }
    }

    private static void lua_setfield(IntPtr l, int idx, string k) => SetFieldRaw(l, idx, k);

    private static unsafe void lua_getfield(IntPtr l, int idx, string k)
    {
        var bytes = Encoding.UTF8.GetBytes(k + "\0");
        fixed (byte* p = bytes)
        {
            lua_getfield(l, idx, p);
        }
    }

    public IntPtr Handle => _l;

    /// <summary>
    /// Repeat calls are harmless. Delegates are released only after lua_close, when no state can
    /// still call them.
    /// </summary>
    public void Dispose()
    {
        if (_l != IntPtr.Zero)
        {
            LuaNative.lua_close(_l);
            _l = IntPtr.Zero;
        }

        _keepAlive.Clear();
    }

    public int Top => LuaNative.lua_gettop(_l);
    public void SetTop(int n) => LuaNative.lua_settop(_l, n);
    /// <summary>
    /// settop(-n-1) drops n values; for example, Pop() is settop(-2), which removes one value.
    /// </summary>
    public void Pop(int n = 1) => LuaNative.lua_settop(_l, -n - 1);

    public int TypeOf(int idx) => LuaNative.lua_type(_l, idx);

    /// <summary>
    /// Also true for LUA_TNONE, so an index above the top counts as nil.
    /// </summary>
    public bool IsNil(int idx) => LuaNative.lua_type(_l, idx) <= LuaNative.LUA_TNIL;
    /// <summary>
    /// Also true for strings convertible to numbers, such as "12".
    /// </summary>
    public bool IsNumber(int idx) => LuaNative.lua_isnumber(_l, idx) != 0;
    public bool IsString(int idx) => LuaNative.lua_isstring(_l, idx) != 0;
    public bool IsFunction(int idx) => LuaNative.lua_type(_l, idx) == LuaNative.LUA_TFUNCTION;
    public bool IsTable(int idx) => LuaNative.lua_type(_l, idx) == LuaNative.LUA_TTABLE;

    public double ToNumber(int idx) => LuaNative.lua_tonumber(_l, idx);
    public bool ToBoolean(int idx) => LuaNative.lua_toboolean(_l, idx) != 0;

    public void PushValue(int idx) => LuaNative.lua_pushvalue(_l, idx);

    public void PushNil() => LuaNative.lua_pushnil(_l);

    public void PushNumber(double d) => LuaNative.lua_pushnumber(_l, d);

    public void PushBoolean(bool b) => LuaNative.lua_pushboolean(_l, b ? 1 : 0);

    public void Insert(int idx) => LuaNative.lua_insert(_l, idx);

    public void Remove(int idx) => LuaNative.lua_remove(_l, idx);

    public void NewTable(int narr = 0, int nrec = 0) => LuaNative.lua_createtable(_l, narr, nrec);

    /// <summary>
    /// The explicit length keeps embedded NULs. Lua copies the bytes, so pinning is needed only for
    /// the call.
    /// </summary>
    public unsafe void PushString(string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        fixed (byte* p = bytes)
        {
            LuaNative.lua_pushlstring(_l, p, (nuint)bytes.Length);
        }
    }

    public string TypeName(int idx)
    {
        return LuaNative.lua_type(_l, idx) switch
        {
            LuaNative.LUA_TNONE => "no value",
            LuaNative.LUA_TNIL => "nil",
            LuaNative.LUA_TBOOLEAN => "boolean",
            LuaNative.LUA_TLIGHTUSERDATA => "userdata",
            LuaNative.LUA_TNUMBER => "number",
            LuaNative.LUA_TSTRING => "string",
            LuaNative.LUA_TTABLE => "table",
            LuaNative.LUA_TFUNCTION => "function",
            LuaNative.LUA_TUSERDATA => "userdata",
            LuaNative.LUA_TTHREAD => "thread",
            _ => "?",
        };
    }

    /// <summary>
    /// Returns null for anything but strings and numbers. A number at idx is replaced by its string
    /// form on the stack, which matters while iterating with lua_next.
    /// </summary>
    public unsafe string? ToStringValue(int idx)
    {
        var p = LuaNative.lua_tolstring(_l, idx, out var len);
        if (p == null)
        {
            return null;
        }

        return Encoding.UTF8.GetString(p, (int)len);
    }

    /// <summary>
    /// Goes through gettable, so an __index metamethod on the globals table can run;
    /// GlobalIsFunction uses the raw lookup instead.
    /// </summary>
    public void GetGlobal(string name) => lua_getfield(_l, LuaNative.LUA_GLOBALSINDEX, name);

    public void SetGlobal(string name) => lua_setfield(_l, LuaNative.LUA_GLOBALSINDEX, name);

    public void GetField(int idx, string name) => lua_getfield(_l, idx, name);

    public void SetField(int idx, string name) => lua_setfield(_l, idx, name);

    /// <summary>raw global lookup (no metamethods), pushed on the stack.</summary>
    public void RawGetGlobal(string name)
    {
        // lua_getfield uses gettable, which can invoke __index; use rawget on the globals table.
        PushString(name);
        // rawget pops the key and pushes the value, so the net effect is one pushed value.
        LuaNative.lua_rawget(_l, LuaNative.LUA_GLOBALSINDEX);
    }

    public void SetMetatable(int idx) => LuaNative.lua_setmetatable(_l, idx);

    public bool GetMetatable(int idx) => LuaNative.lua_getmetatable(_l, idx) != 0;

    public void RawGetI(int idx, int n) => LuaNative.lua_rawgeti(_l, idx, n);

    public void RawSetI(int idx, int n) => LuaNative.lua_rawseti(_l, idx, n);

    public int ObjLen(int idx) => (int)LuaNative.lua_objlen(_l, idx);

    // Convenience accessors.

    public double? GetGlobalNumber(string name)
    {
        GetGlobal(name);
        // Numeric strings yield null here, unlike IsNumber.
        double? r = TypeOf(-1) == LuaNative.LUA_TNUMBER ? ToNumber(-1) : (double?)null;
        Pop();
        return r;
    }

    public string? GetGlobalString(string name)
    {
        GetGlobal(name);
        // Converting a number in place is harmless here because the value is popped right after.
        var r = TypeOf(-1) is LuaNative.LUA_TSTRING or LuaNative.LUA_TNUMBER ? ToStringValue(-1) : null;
        Pop();
        return r;
    }

    public bool GlobalIsFunction(string name)
    {
        RawGetGlobal(name);
        var r = IsFunction(-1);
        Pop();
        return r;
    }

    public LuaResult LoadString(string code, string chunkName)
    {
        return LoadBuffer(Encoding.UTF8.GetBytes(code), chunkName);
    }

    /// <summary>
    /// Non-string error objects get a description instead, for example "(error object is a table
    /// value)".
    /// </summary>
    private string PopError()
    {
        var msg = ToStringValue(-1);
        if (msg == null)
        {
            msg = "(error object is a " + TypeName(-1) + " value)";
        }

        Pop();
        return msg;
    }

    /// <summary>pcall the function at `nargs` under it. On error pops and returns the message.</summary>
    public LuaResult PCall(int nargs, int nresults, bool traceback = true)
    {
        // Absolute index of the function; for example, Top 5 with nargs 2 puts it at 3.
        var funcIdx = Top - nargs;
        var errfunc = 0;
        if (traceback)
        {
            // Use debug.traceback as the message handler when available.
            GetField(LuaNative.LUA_GLOBALSINDEX, "debug");
            if (TypeOf(-1) == LuaNative.LUA_TTABLE)
            {
                GetField(-1, "traceback");
                LuaNative.lua_remove(_l, -2);
                if (IsFunction(-1))
                {
                    // The handler takes the function's slot and the function moves up one; for
                    // example, handler at 3, function at 4.
                    LuaNative.lua_insert(_l, funcIdx);
                    errfunc = funcIdx;
                    funcIdx++;
                }
                else
                {
                    Pop();
                }
            }
            else
            {
                Pop();
            }
        }

        var status = LuaNative.lua_pcall(_l, nargs, nresults, errfunc);
        if (errfunc != 0)
        {
            // The handler sits below the results or the message, so removing it shifts them down
            // by one either way.
            LuaNative.lua_remove(_l, errfunc);
        }

        if (status == LuaNative.LUA_OK)
        {
            return LuaResult.Success;
        }

        // On error only the message is left above the original base, and popping it restores the
        // stack to below the function.
        return new LuaResult(false, PopError());
    }

    public LuaResult DoString(string code, string chunkName = "=chunk")
    {
        var load = LoadString(code, chunkName);
        if (!load.Ok)
        {
            return load;
        }

        // Results are discarded.
        return PCall(0, 0);
    }

    /// <summary>
    /// Push a raw host function behind the error-surfacing wrapper onto the stack.
    /// Caller pops or stores it.
    /// </summary>
    public void PushHostFunction(Func<LuaState, int> fn, int results = 1)
    {
        // Keep the delegate alive for the life of the state.
        LuaNative.lua_CFunction raw = L => Dispatch(L, fn);
        // Lua holds only the raw function pointer; this list is what keeps the delegate reachable.
        _keepAlive.Add(raw);

        // Push the raw function.
        LuaNative.lua_pushcclosure(_l, Marshal.GetFunctionPointerForDelegate(raw), 0);
        // Call the Lua wrapper factory: wrap(raw, results) -> fixed-arity Lua function.
        GetField(LuaNative.LUA_REGISTRYINDEX, "rennorex.wrap");
        // Stack order must be wrap, raw, results for the 2-argument call. It nets one pushed
        // value: the fixed-arity Lua function.
        LuaNative.lua_insert(_l, -2);
        // 0 gives no results and 1 gives one; any other value gives two, so more than two host
        // results are never passed through.
        PushNumber(results);
        // On failure the delegate stays in _keepAlive until Dispose.
        if (LuaNative.lua_pcall(_l, 2, 1, 0) != LuaNative.LUA_OK)
        {
            throw new InvalidOperationException("wrap failed: " + PopError());
        }
    }

    public void Register(string name, Func<LuaState, int> fn, int results = 1)
    {
        PushHostFunction(fn, results);
        SetGlobal(name);
    }

    /// <summary>Register a wrapped function as a field of a table at index <paramref name="tableIdx"/>.</summary>
    public void RegisterField(int tableIdx, string name, Func<LuaState, int> fn, int results = 1)
    {
        // tableIdx may be a negative (stack-relative) index.
        if (tableIdx < 0 && tableIdx > LuaNative.LUA_REGISTRYINDEX)
        {
            // A relative index is made absolute first because PushHostFunction pushes a value; for
            // example, Top 3 and -1 become 3.
            tableIdx = Top + tableIdx + 1;
        }

        PushHostFunction(fn, results);
        SetField(tableIdx, name);
    }

    private int Dispatch(IntPtr L, Func<LuaState, int> fn)
    {
        // L can differ from the main state, for example a coroutine. The finally restores the
        // outer handle so nested or later calls use the right state.
        var saved = _l;
        _l = L;
        try
        {
            // The return value is the count of values the host function pushed. The wrapper reads
            // at most the first two.
            return fn(this);
        }
        catch (LuaHostError e)
        {
            // Return the error sentinel and message; the Lua wrapper raises it. Never unwind into Lua C frames.
            return ReturnError(e.Message);
        }
        catch (Exception e)
        {
            return ReturnError($"host error: {e.GetType().Name}: {e.Message}");
        }
        finally
        {
            _l = saved;
        }
    }

    private int ReturnError(string message)
    {
        // Dropping the frame's arguments leaves the sentinel and message as the only two results.
        LuaNative.lua_settop(_l, 0);
        LuaNative.lua_pushlightuserdata(_l, _errToken);
        PushString(message);
        // The wrapper sees a == ERR and calls error(b, 2), which reports the error at the caller
        // of the wrapped function.
        return 2;
    }

    // ----- checks (used inside a Func<LuaState,int>) ------------------------

    public double CheckNumber(int idx, string fn)
    {
        if (LuaNative.lua_isnumber(_l, idx) == 0)
        {
            // idx is printed as the argument number, which matches only for positive indices
            // within a host function's frame.
            throw new LuaHostError($"bad argument #{idx} to '{fn}' (number expected, got {TypeName(idx)})");
        }

        // Numeric strings pass and are converted.
        return LuaNative.lua_tonumber(_l, idx);
    }

    public string CheckString(int idx, string fn)
    {
        // Numbers pass too; ToStringValue then converts the number to a string in place on the
        // stack.
        if (LuaNative.lua_isstring(_l, idx) == 0)
        {
            throw new LuaHostError($"bad argument #{idx} to '{fn}' (string expected, got {TypeName(idx)})");
        }

        return ToStringValue(idx)!;
    }
}
