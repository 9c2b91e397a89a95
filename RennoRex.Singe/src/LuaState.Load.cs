using System.Text;

namespace RennoRex.Singe;

public sealed partial class LuaState
{
    /// <summary>
    /// Compiles Lua source or bytecode and pushes the chunk as a function; on a syntax or memory
    /// error nothing is left on the stack and the message is returned.
    /// </summary>
    public unsafe LuaResult LoadBuffer(byte[] chunk, string chunkName)
    {
        // The chunk goes by its length; only the name needs a NUL terminator.
        var name = Encoding.UTF8.GetBytes(chunkName + "\0");
        int status;
        fixed (byte* b = chunk)
        fixed (byte* n = name)
        {
            status = LuaNative.luaL_loadbuffer(_l, b, (nuint)chunk.Length, n);
        }

        return status == LuaNative.LUA_OK ? LuaResult.Success : new LuaResult(false, PopError());
    }
}
