// Stand-in for the old static KeraLua API (Lua.LuaGetTop(ptr) style): each call hands on to the served KeraLua 1.4.11 package (Lua 5.4).
extern alias KeraLuaPackage;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Native = KeraLuaPackage::KeraLua.Lua;
using NativeFunction = KeraLuaPackage::KeraLua.LuaFunction;
using NativeType = KeraLuaPackage::KeraLua.LuaType;
using Registry = KeraLuaPackage::KeraLua.LuaRegistry;

namespace KeraLua
{
    // Not static so that a holder class can derive from it and reach the static calls through its own name.
    public class Lua
    {
        protected Lua() { }

        // The package objects of the states made here, kept alive until LuaClose.
        static readonly ConcurrentDictionary<IntPtr, Native> states = new ConcurrentDictionary<IntPtr, Native>();
        // Every delegate handed to Lua as a C function; Lua holds only its native pointer.
        static readonly List<NativeFunction> functions = new List<NativeFunction>();

        // A C# exception must not unwind through Lua's native frames, and a lua_error (longjmp) raised
        // from managed code breaks the runtime's later exception handling. So every pushed function is
        // wrapped in a Lua closure: the C# side returns the marker `fail` and the message, and the
        // closure raises that as a Lua error, which the enclosing pcall reports.
        const string WrapKey = "KeraLua.wrap", FailKey = "KeraLua.fail";
        const string WrapChunk = @"
local error, fail = error, {}
local function check(first, ...)
    if first == fail then error((...), 2) end
    return first, ...
end
return fail, function(f) return function(...) return check(f(...)) end end";

        static Native Get(IntPtr luaState)
        {
            Native lua;
            return states.TryGetValue(luaState, out lua) ? lua : Native.FromIntPtr(luaState);
        }

        public static IntPtr LuaLNewState()
        {
            var lua = new Native(false);
            states[lua.Handle] = lua;
            return lua.Handle;
        }

        public static void LuaClose(IntPtr luaState)
        {
            Native lua;
            if (states.TryRemove(luaState, out lua))
                lua.Dispose();
        }

        public static void LuaLOpenLibs(IntPtr luaState)
        {
            var lua = Get(luaState);
            lua.OpenLibs();
            lua.LoadString(WrapChunk);
            lua.Call(0, 2);
            lua.SetField((int)Registry.Index, WrapKey);
            lua.SetField((int)Registry.Index, FailKey);
        }

        // luaL_loadstring: the chunk is its own name in messages.
        public static int LuaLLoadString(IntPtr luaState, string chunk)
        {
            return (int)Get(luaState).LoadBuffer(Encoding.UTF8.GetBytes(chunk), chunk);
        }

        public static int LuaNetPCall(IntPtr luaState, int nArgs, int nResults, int errfunc)
        {
            return (int)Get(luaState).PCall(nArgs, nResults, errfunc);
        }

        public static void LuaNetSetGlobal(IntPtr luaState, string name) { Get(luaState).SetGlobal(name); }

        public static void LuaNetGetGlobal(IntPtr luaState, string name) { Get(luaState).GetGlobal(name); }

        public static int LuaGetTop(IntPtr luaState) { return Get(luaState).GetTop(); }

        public static void LuaSetTop(IntPtr luaState, int newTop) { Get(luaState).SetTop(newTop); }

        public static int LuaType(IntPtr luaState, int index) { return (int)Get(luaState).Type(index); }

        public static CharPtr LuaTypeName(IntPtr luaState, int type)
        {
            return new CharPtr(Get(luaState).TypeName((NativeType)type));
        }

        public static void LuaCreateTable(IntPtr luaState, int narr, int nrec) { Get(luaState).CreateTable(narr, nrec); }

        public static void LuaSetTable(IntPtr luaState, int index) { Get(luaState).SetTable(index); }

        public static int LuaNext(IntPtr luaState, int index) { return Get(luaState).Next(index) ? 1 : 0; }

        public static void LuaPushNil(IntPtr luaState) { Get(luaState).PushNil(); }

        public static void LuaPushValue(IntPtr luaState, int index) { Get(luaState).PushCopy(index); }

        public static void LuaPushNumber(IntPtr luaState, double number) { Get(luaState).PushNumber(number); }

        public static void LuaPushBoolean(IntPtr luaState, int value) { Get(luaState).PushBoolean(value != 0); }

        public static void LuaPushString(IntPtr luaState, string str)
        {
            // Like lua_pushstring(NULL), a null string pushes nil.
            if (str == null)
                Get(luaState).PushNil();
            else
                Get(luaState).PushBuffer(Encoding.UTF8.GetBytes(str));
        }

        public static void LuaPushLightUserData(IntPtr luaState, IntPtr udata) { Get(luaState).PushLightUserData(udata); }

        public static void LuaPushStdCallCFunction(IntPtr luaState, LuaNativeFunction fn)
        {
            NativeFunction function = ptr => Invoke(fn, ptr);
            lock (functions)
                functions.Add(function);
            var lua = Get(luaState);
            if (lua.GetField(Registry.Index, WrapKey) == NativeType.Function) {
                lua.PushCFunction(function);
                lua.Call(1, 1);
            } else {
                // Libraries not opened: the bare function, which returns nil and the message on an exception.
                lua.Pop(1);
                lua.PushCFunction(function);
            }
        }

        static int Invoke(LuaNativeFunction fn, IntPtr ptr)
        {
            string error;
            try {
                return fn(new LuaState(ptr));
            } catch (Exception e) {
                error = e.GetType().Name + ": " + e.Message;
            }
            var lua = Get(ptr);
            lua.GetField(Registry.Index, FailKey);
            lua.PushBuffer(Encoding.UTF8.GetBytes(error));
            return 2;
        }

        public static double LuaNetToNumber(IntPtr luaState, int index) { return Get(luaState).ToNumber(index); }

        public static int LuaToBoolean(IntPtr luaState, int index) { return Get(luaState).ToBoolean(index) ? 1 : 0; }

        // lua_tolstring, but a number is converted on a copy, so a key read during LuaNext stays valid.
        // Values that are neither strings nor numbers give "" with length 0.
        public static CharPtr LuaToLString(IntPtr luaState, int index, out uint strLen)
        {
            var lua = Get(luaState);
            bool number = lua.Type(index) == NativeType.Number;
            if (number) {
                lua.PushCopy(index);
                index = -1;
            }
            var bytes = lua.ToBuffer(index, false);
            if (number)
                lua.Pop(1);
            strLen = bytes == null ? 0 : (uint)bytes.Length;
            return new CharPtr(bytes == null ? "" : Encoding.UTF8.GetString(bytes));
        }

        public static IntPtr LuaToUserData(IntPtr luaState, int index) { return Get(luaState).ToUserData(index); }
    }
}
