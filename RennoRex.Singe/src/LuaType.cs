namespace RennoRex.Singe;

/// <summary>The Lua 5.1 type tags that <see cref="LuaState.TypeOf"/> returns, as constants for case labels.</summary>
public static class LuaType
{
    public const int Nil = LuaNative.LUA_TNIL;
    public const int Boolean = LuaNative.LUA_TBOOLEAN;
    public const int Number = LuaNative.LUA_TNUMBER;
    public const int String = LuaNative.LUA_TSTRING;
}
