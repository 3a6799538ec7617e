/*
 * Converts between the game's scripting Value and Context objects and Lua stack values, in both
 * directions. _PushContext and PushValue build Lua values from Values, recursing through PushTable
 * for tables, while _ToContext and ToValue read Lua values back, recursing through ToTable. Tables
 * travel as two parallel arrays, values first and keys second. ParseTableFromLuaString evaluates
 * table text in one shared environment, and DumpStack renders a stack as text for debugging.
 */
using KeraLua;
using System.Text;
using System.Collections.Generic;
using SelleMex.Data.Scripting;
using Artemis;

namespace SelleMex.Game.Skills {
	using ValueType = SelleMex.Data.Scripting.ValueType;

	public static class ScriptEngineContext {
		/// <summary>
		/// Leaves one new table on the stack holding each ValueMap entry; with a null map the table
		/// stays empty.
		/// </summary>
		public static void _PushContext(ScriptEngine.Environment env, SelleMex.Data.Scripting.Context context, EntityWorld world) {
			ScriptEngineUtils.LuaNewTable(env);
			if (context.ValueMap != null) {
				foreach (var pair in context.ValueMap) {
					Lua.LuaPushString(env.Ptr, pair.Key);
					PushValue(env, pair.Value, world);
					// The table sits at -3, under the key and value just pushed.
					Lua.LuaSetTable(env.Ptr, -3);
				}
			}
		}

		/// <summary>
		/// Receives string lengths from LuaToLString; nothing here reads it.
		/// </summary>
		static uint strlen = 0;

		public static void PushValue(ScriptEngine.Environment env, Value value, EntityWorld world) {
			if (value == null) {
				Lua.LuaPushNil(env.Ptr);
			}
			else {
				switch (value.Type) {
					case ValueType.BOOLEAN:
						// AsInteger is passed straight through as the boolean, so zero gives false
						// and any other number gives true.
						Lua.LuaPushBoolean(env.Ptr, value.AsInteger());
						break;
					case ValueType.ENTITY:
						Lua.LuaPushLightUserData(env.Ptr, env.CreateTmpHandle(value.AsEntity(world)));
						break;
					case ValueType.FLOAT:
						Lua.LuaPushNumber(env.Ptr, value.AsFloat());
						break;
					case ValueType.INTEGER:
						// Integers become Lua numbers, and ToValue reads every number back as
						// FLOAT, so the INTEGER type is lost on a round trip.
						Lua.LuaPushNumber(env.Ptr, value.AsInteger());
						break;
					case ValueType.STRING:
						Lua.LuaPushString(env.Ptr, value.AsString());
						break;
					case ValueType.TABLE:
						var tab = value.AsTable();
						PushTable(env, tab.a, tab.b, world);
						break;
					default:
						Lua.LuaPushNil(env.Ptr);
						break;
				}
			}
		}

		public static void _ToContext(ScriptEngine.Environment env, SelleMex.Data.Scripting.Context context, int idx) {
			context.Clear();
			// An index past the top leaves the context empty and pops nothing.
			if (idx > Lua.LuaGetTop(env.Ptr)) {
				return;
			}

			if (Lua.LuaType(env.Ptr, idx) == LuaNatives.LUA_TTABLE) {
				// The index is made absolute because the pushes inside the loop shift relative
				// indices; with top 5, -1 becomes 5.
				if (idx < 0) idx = Lua.LuaGetTop(env.Ptr) + idx + 1;
				Lua.LuaPushNil(env.Ptr);
				while (Lua.LuaNext(env.Ptr, idx) != 0) {
					//获取 key 到栈中
					Lua.LuaPushValue(env.Ptr, -2);
					var key = Lua.LuaToLString(env.Ptr, -1, out strlen).ToString();
					ScriptEngineUtils.LuaPop(env, 1);
					//获取 value 到栈中
					context.Set(key, ToValue(env, -1));
					//弹出 value, 保留 key, 下次循环继续
					ScriptEngineUtils.LuaPop(env, 1);
				}
			}
			// One element is popped from the top whether or not a table was read.
			ScriptEngineUtils.LuaPop(env, 1);
		}

		public static Value ToValue(ScriptEngine.Environment env, int idx) {
			if (idx > Lua.LuaGetTop(env.Ptr)) {
				return null;
			}

			// Nil, functions and other types fall through to null.
			switch (Lua.LuaType(env.Ptr, idx)) {
				case LuaNatives.LUA_TSTRING:
					return Value.String(ScriptEngineUtils.ToReadableString(env, idx));
				case LuaNatives.LUA_TNUMBER:
					return Value.Float(ScriptEngineUtils.ToFloat(env, idx));
				case LuaNatives.LUA_TTABLE:
					var tab = ToTable(env, idx);
					return Value.Table(tab.a, tab.b);
				case LuaNatives.LUA_TBOOLEAN:
					return Value.Boolean(ScriptEngineUtils.ToBool(env, idx));
				case LuaNatives.LUA_TLIGHTUSERDATA:
					return Value.Entity(ScriptEngineUtils.ToObject<Entity>(env, idx));
			}
			return null;
		}

		/// <summary>
		/// Lists slots from 1 upward as index and type code, then the value, or the type name for
		/// non-scalar types.
		/// </summary>
		public static string DumpStack(System.IntPtr L) {
			var sb = new StringBuilder();
			sb.AppendLine("<BOTTOM>");
			int top = Lua.LuaGetTop(L);
			for (int i = 1; i <= top; i++) {
				int t = Lua.LuaType(L, i);
				sb.AppendFormat("[{0}:{1}] ", i, t);
				switch (t) {
					case LuaNatives.LUA_TSTRING:
						sb.AppendFormat("'{0}'", Lua.LuaToLString(L, i, out strlen).ToString());
						break;
					case LuaNatives.LUA_TBOOLEAN:
						sb.AppendFormat("{0}", Lua.LuaToBoolean(L, i) != 0 ? "true" : "false");
						break;
					case LuaNatives.LUA_TNUMBER:
						sb.AppendFormat("{0}", Lua.LuaNetToNumber(L, i));
						break;
					default:
						sb.AppendFormat("{0}", Lua.LuaTypeName(L, t));
						break;
				}
				sb.Append("\n");
			}
			sb.AppendLine("<TOP>");
			return sb.ToString();
		}

		public static Value ParseTableFromLuaString(string luaTable) {
			// The check below reads slot 1, so the stack must hold only the pushed global.
			ScriptEngineUtils.BalanceStack(parsingEnv);
			// Assigns the text to a global so the evaluated table can be read back; if the script
			// fails, the global is left nil and null is returned.
			ScriptEngineUtils.ProtectedDoString(parsingEnv, "t = nil");
			ScriptEngineUtils.ProtectedDoString(parsingEnv, "t = " + luaTable);
			Lua.LuaNetGetGlobal(parsingEnv.Ptr, "t");
			if (Lua.LuaType(parsingEnv.Ptr, 1) != LuaNatives.LUA_TTABLE) {
				ScriptEngineUtils.LuaPop(parsingEnv, 1);
				return null;
			}
			var tab = ToTable(parsingEnv, 1);
			ScriptEngineUtils.LuaPop(parsingEnv, 1);
			return Value.Table(tab.a, tab.b);
		}

		/// <summary>
		/// Created once and reused by every ParseTableFromLuaString call.
		/// </summary>
		static ScriptEngine.Environment parsingEnv = ScriptEngine.CreateEnvironment();

		/// <summary>
		/// Returns values in the first slot and keys in the second, with keys[i] paired to
		/// values[i]; nested tables recurse through ToValue.
		/// </summary>
		static UKTuple<Value[], Value[]> ToTable(ScriptEngine.Environment env, int idx) {
			var keys = new List<Value>();
			var values = new List<Value>();

			if (idx > Lua.LuaGetTop(env.Ptr)) {
				return new UKTuple<Value[], Value[]>(values.ToArray(), keys.ToArray());
			}

			int tabIdx = idx;
			if (idx < 0) {
				tabIdx = Lua.LuaGetTop(env.Ptr) + idx + 1;
			}

			Lua.LuaPushNil(env.Ptr);
			while (Lua.LuaNext(env.Ptr, tabIdx) != 0) {
				keys.Add(ToValue(env, -2));
				values.Add(ToValue(env, -1));
				// Only the value is popped; the key stays for the next LuaNext, which removes it
				// when the table ends.
				ScriptEngineUtils.LuaPop(env, 1);
			}

			return new UKTuple<Value[], Value[]>(values.ToArray(), keys.ToArray());
		}

		static void PushTable(ScriptEngine.Environment env, Value[] values, Value[] keys, EntityWorld world) {
			if (values == null) {
				Lua.LuaPushNil(env.Ptr);
				return;
			}

			// With missing keys or fewer keys than values, all keys are dropped for 1-based
			// indices: three values and two keys give {1=v1, 2=v2, 3=v3}. Extra keys are ignored.
			bool defaultKey = keys == null || keys.Length < values.Length;
			ScriptEngineUtils.LuaNewTable(env);
			int idx = 1;
			foreach (var value in values) {
				if (defaultKey) {
					Lua.LuaPushNumber(env.Ptr, idx);
				}
				else {
					PushValue(env, keys[idx - 1], world);
				}
				PushValue(env, value, world);
				// Leaves the finished table on the stack.
				Lua.LuaSetTable(env.Ptr, -3);
				idx++;
			}
		}
	}
}
