using System;
using KeraLua;
using SelleMex.Data;
using SelleMex.Data.Scripting;
using System.Collections.Generic;
using SelleMex.Game;

namespace SelleMex.Game.Skills
{
	// A way to intentionally run scripts over and over to see the emitted states (etc)
	// It Uses its own ScriptEngine.Environment so as to not accidentally overwrite the outside stuff.
	public class SkillPlaypen
	{
		public ScriptEngine.Environment Env;

		// Held here so native Lua keeps valid callbacks for the lifetime of this playpen.
		private KeraLua.LuaNativeFunction setFunction;
		private KeraLua.LuaNativeFunction getFunction;

		public SkillPlaypen()
		{
			Env = ScriptEngine.CreateEnvironment();

			// Lua "set"(dict, key, value): reads all three arguments before clearing the stack,
			// then stores value under key and returns nothing.
			Lua.LuaPushStdCallCFunction(Env.Ptr, setFunction = delegate (KeraLua.LuaState L) {
				Dictionary <string, string>d = ScriptEngineUtils.ToObject<Dictionary<string,string>>(Env, 1);
				string k = ScriptEngineUtils.ToReadableString(Env, 2);
				string v = ScriptEngineUtils.ToReadableString(Env, 3);
				// pop all of them!
				ScriptEngineUtils.LuaPop(Env, Lua.LuaGetTop((IntPtr)L));

				d[k] = v;
				return 0;
			});
			Lua.LuaNetSetGlobal(Env.Ptr, "set");

			// Lua "get"(dict, key): clears the stack and pushes the stored value as its single
			// result; an unknown key throws KeyNotFoundException.
			Lua.LuaPushStdCallCFunction(Env.Ptr, getFunction = delegate (KeraLua.LuaState L) {
				Dictionary<string, string> d = ScriptEngineUtils.ToObject<Dictionary<string, string>>(Env, 1);
				string k = ScriptEngineUtils.ToReadableString(Env, 2);
				// pop all of them!
				ScriptEngineUtils.LuaPop(Env, Lua.LuaGetTop((IntPtr)L));

				ScriptEngineUtils.Push(Env, d[k]);
				return 1;
			});
			Lua.LuaNetSetGlobal(Env.Ptr, "get");

			// use to eliminate the "key not existing on dictionary" warning that triggers
            // on the first code instance run in a new env
			ScriptEngine.RunAnyCode(Env, "\n\n", false);
		}

		public void RunCode(string lua)
		{
			ScriptEngine.RunAnyCode(Env, lua, false);
		}
	}
}
