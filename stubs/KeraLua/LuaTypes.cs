// Stand-in for the old KeraLua value types (LuaState, LuaNativeFunction, CharPtr, LuaNatives, LuaType) used with the static Lua calls.
using System;

namespace KeraLua
{
    public struct LuaState
    {
        readonly IntPtr ptr;

        internal LuaState(IntPtr ptr) { this.ptr = ptr; }

        public static implicit operator IntPtr(LuaState luastate) { return luastate.ptr; }
    }

    public delegate int LuaNativeFunction(LuaState luaState);

    // The text of a Lua string, copied out of the Lua state.
    public class CharPtr
    {
        readonly string str;

        internal CharPtr(string str) { this.str = str; }

        public override string ToString() { return str; }
    }

    // Lua 5.4 type tags.
    public static class LuaNatives
    {
        public const int LUA_TBOOLEAN = 1;
        public const int LUA_TLIGHTUSERDATA = 2;
        public const int LUA_TNUMBER = 3;
        public const int LUA_TSTRING = 4;
        public const int LUA_TTABLE = 5;
    }

    public enum LuaType
    {
        Nil = 0,
        Boolean = 1,
        LightUserData = 2,
        Number = 3,
        String = 4,
        Table = 5,
        Function = 6,
        UserData = 7,
        Thread = 8
    }
}
