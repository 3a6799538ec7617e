/*
 * Hosts Lua states through KeraLua and moves values between C# and Lua. CreateEnvironment opens a
 * state with the standard libraries and installs logging globals. Source strings are compiled in a
 * throwaway state, with the verdict cached, before they run in the target state, and named globals
 * are called in protected mode. Each Environment passes C# objects to Lua as small integer handles
 * in light userdata. A static stack of function names, pushed and popped around every call into
 * Lua, prefixes the messages that scripts log.
 */
using System.Collections.Generic;
using System;
using System.Text;
using System.Linq;
using System.Diagnostics;
using SelleMex.Game.Helpers;
using UnityEngine;
using SelleMex.Game;
using Artemis;
using KeraLua;
using log4net;


namespace SelleMex.Game.Skills
{
	public static class IEnumerableExtension
	{
		/// <summary>
		/// Each element becomes its ToString text, cut to 100 characters plus "..." when longer,
		/// followed by one space; ["ab", null] gives "ab null ", and a null sequence gives "null".
		/// </summary>
		public static string ContentToString<T>(this IEnumerable<T> l)
		{
			string str = "";
			if (l == null)
				return "null";
			foreach (var e in l) {
				string stre = e != null ? e.ToString() : "null";
				int maxlength = 100;
				if (stre.Length > maxlength)
					stre = stre.Substring(0, Math.Min(stre.Length, maxlength)) + "...";
				str += stre + " ";
			}
			return str;
		}
		/// <summary>
		/// Because Intersect removes duplicates, {1,1} against {1,1} compares an intersection of 1
		/// with a count of 2 and returns false.
		/// </summary>
		public static bool SetEquals<T>(this IEnumerable<T> a, IEnumerable<T> b)
		{
			var ca = a.Count();
			var cb = b.Count();
			return ca == cb && a.Intersect(b).Count() == ca;
		}
		/// <summary>
		/// Only a strictly greater weight replaces the pick, so ties keep the first: weights 2, 5,
		/// 5 return the second element. An empty sequence returns default(T).
		/// </summary>
		public static T FindMaxWeighted<T>(this IEnumerable<T> l, Func<T,float> f)
		{
			var t = default(T);
			float maxWeight = float.MinValue;
			foreach (var e in l) {
				float weight = f(e);
				if (weight > maxWeight) {
					t = e;
					maxWeight = weight;
				}
			}
			return t;
			
		}
	}

	public static class ScriptEngine
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ScriptEngine));


		// checking if defined lua is valid, its time consuming to create a lua env and load standard libs
		// we cache results of checked code here
		private static Dictionary<string,bool> validateCodeResultMap = new Dictionary<string,bool>();

		/// <summary>
		/// Keeps every delegate handed to Lua reachable, so the garbage collector cannot reclaim it
		/// while the native state may still call it.
		/// </summary>
		private static List<LuaNativeFunction> nativeCallReferences = new List<LuaNativeFunction>();
		static uint strlen = 0;

		/// <summary>
		/// Pushes the name on construction and pops it on dispose; inside a using block the name is
		/// removed even when the call throws.
		/// </summary>
		private class CallStackInfoLuaScope : IDisposable
		{
			public CallStackInfoLuaScope(string functionName)
			{
				ScriptEngine.callStackIntoLua.Push(functionName);
			}
			protected virtual void Dispose(bool disposing)
			{
				if (disposing) {
					ScriptEngine.callStackIntoLua.Pop();
				}
			}
			public void Dispose()
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Stack enumerates from the top, so after calls into "a" then "b" the prefix reads "b &gt;
		/// a &gt; ", innermost first.
		/// </summary>
		static Stack<string> callStackIntoLua = new Stack<string>();


		private static void PushAndStoreNativeCall(Environment env, LuaNativeFunction fun)
		{
			nativeCallReferences.Add(fun);
			Lua.LuaPushStdCallCFunction(env.Ptr, fun);
		}

		private static string CallStackIntoLuaToString()
		{
			StringBuilder sb = new StringBuilder();
			foreach (var callInfo in callStackIntoLua) {
				sb.Append(callInfo);
				sb.Append(" > ");
			}
			return sb.ToString();
		}

		public class Environment : IDisposable
		{
			public IntPtr Ptr;

			private bool disposed;
			public Environment(IntPtr ptr)
			{
				Ptr = ptr;
			}
			/// <summary>
			/// The disposed flag makes repeated disposal harmless; handles are dropped before the
			/// native state is closed.
			/// </summary>
			public void Dispose()
			{
				if (!disposed) {
					disposed = true;

					FreeAllHandles();
					Lua.LuaClose(Ptr);

				}
			}


			private struct IndexRef
			{
				public int Index;
				public IndexRef(int index)
				{
					this.Index = index;
				}
			}

			/// <summary>
			/// Two-way map between objects and indexes; lookup uses the objects' Equals and
			/// GetHashCode, so equal objects share one handle.
			/// </summary>
			Dictionary<object, int> objectIndexMap = new Dictionary<object, int>();
			List<object> objectsByIndex = new List<object>();

			/// <summary>
			/// Handles are the list index plus one so zero stays reserved for null: the first
			/// object gets 1, and registering it again returns 1 again. Handles only grow until
			/// FreeAllHandles.
			/// </summary>
			public IntPtr CreateTmpHandle(object o)
			{
				if (o == null)
					return IntPtr.Zero;
				
				int currentIndex = 0;
				if (objectIndexMap.TryGetValue(o, out currentIndex))
					return new IntPtr(currentIndex + 1);

				currentIndex = objectsByIndex.Count;
				objectsByIndex.Add(o);
				objectIndexMap[o] = currentIndex;
				return new IntPtr(currentIndex + 1);
			}

			/// <summary>
			/// Zero yields null, handle 3 yields objectsByIndex[2], and a handle beyond the list
			/// also yields null.
			/// </summary>
			public object ObjFromTmpHandle(IntPtr p)
			{
				var intp = p.ToInt32();
				if (intp == 0)
					return null;
				--intp;
				if (intp >= 0 && intp < objectsByIndex.Count)
					return objectsByIndex[intp];
				return null;
			}

			public void FreeAllHandles()
			{
				objectsByIndex.Clear();
				objectIndexMap.Clear();
			}
		}

		public static Environment CreateEnvironment()
		{
			IntPtr L = Lua.LuaLNewState();
			Environment env = new Environment(L);

			Lua.LuaLOpenLibs(L);
			ScriptEngineUtils.BalanceStack(env);
			LoadGlobalUtils(env);
			return env;
		}
		/// <summary>
		/// Registers breakpoint, error, warn and info as globals. Because error replaces the
		/// standard library function, a script calling error logs its arguments and carries on
		/// instead of raising.
		/// </summary>
		public static void LoadGlobalUtils(Environment env)
		{
			if (log.IsDebugEnabled)
				log.Debug(string.Format("load global utils"));

			// Halts in an attached debugger, then pops all arguments and returns no results to
			// Lua.
			PushAndStoreNativeCall(env, (LuaState l) => {
				Debugger.Break();
				ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
				return 0;
			});
			Lua.LuaNetSetGlobal(env.Ptr, "breakpoint");

			// Converts every argument from index 1 to the top into readable text, pops them and
			// logs them after the call-stack prefix; warn and info differ only in log level.
			PushAndStoreNativeCall(env, (LuaState l) => {
				var parameters = new List<string>();
				for (int i=1; i<=Lua.LuaGetTop(l); ++i) {
					parameters.Add(ScriptEngineUtils.ToReadableString(env, i));
				}
				ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
				if (log.IsErrorEnabled)
					log.Error(CallStackIntoLuaToString() + parameters.ContentToString());
				return 0;
			});
			Lua.LuaNetSetGlobal(env.Ptr, "error");

			PushAndStoreNativeCall(env, (LuaState l) => {
				var parameters = new List<string>();
				for (int i=1; i<=Lua.LuaGetTop(l); ++i) {
					parameters.Add(ScriptEngineUtils.ToReadableString(env, i));
				}
				ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
				if (log.IsWarnEnabled)
					log.Warn(CallStackIntoLuaToString() + parameters.ContentToString());
				return 0;
			});
			Lua.LuaNetSetGlobal(env.Ptr, "warn");

			PushAndStoreNativeCall(env, (LuaState l) => {
				var parameters = new List<string>();
				for (int i=1; i<=Lua.LuaGetTop(l); ++i) {
					parameters.Add(ScriptEngineUtils.ToReadableString(env, i));
				}
				ScriptEngineUtils.LuaPop(env, Lua.LuaGetTop(l));
				if (log.IsInfoEnabled)
					log.Info(CallStackIntoLuaToString() + parameters.ContentToString());
				return 0;
			});
			Lua.LuaNetSetGlobal(env.Ptr, "info");
		}
		
		/// <summary>
		/// Null is checked as the empty string. Each distinct text is compiled once in a fresh
		/// environment with LuaLLoadString, which parses without running; both verdicts are cached,
		/// so rejected text is never retried.
		/// </summary>
		public static bool IsValidLuaCode(string code)
		{
			if (code == null)
				code = "";
			if (validateCodeResultMap.ContainsKey(code))
				return validateCodeResultMap[code];
			try {
				using (var env = CreateEnvironment()) {
					var r = Lua.LuaLLoadString(env.Ptr, code);
					if (r == 0) {
						validateCodeResultMap[code] = true;
						return true;
					}
				}
			} catch (Exception e)
			{
				log.Error(string.Format("some error in script code '{1}': {0} at {2}", StringUtil.Shorten(code, 256), e.Message, e.StackTrace));
			}
			validateCodeResultMap[code] = false;
			return false;
		}

		/// <summary>
		/// Only syntax is checked in the separate state; the code then runs in env and its returned
		/// values stay on the stack. Bad syntax and runtime failures both surface as exceptions
		/// showing the first 300 characters of the code.
		/// </summary>
		public static void RunAnyCodeAndLeaveResultOnStack(Environment env, string lua, bool ignoreInitialStackCheck)
		{
			if (IsValidLuaCode(lua)) {
				try {
					if (!ignoreInitialStackCheck)
						ScriptEngineUtils.CheckStackBalance(env);
					if (log.IsDebugEnabled)
						log.Debug(string.Format("run any code: {0} ", StringUtil.Shorten(lua, 300)));
					ScriptEngineUtils.ProtectedDoString(env, lua);
				} catch (Exception e) {
					throw new Exception(string.Format("runtime error {0}: {1} ", e.Message, StringUtil.Shorten(lua, 300)));
				}
			} else {
				throw new Exception(string.Format("could not run any code: {0} ", StringUtil.Shorten(lua, 300)));
			}
		}
		
		public static void RunAnyCode(Environment env, string lua, bool ignoreInitialStackCheck = false)
		{
			RunAnyCodeAndLeaveResultOnStack(env, lua, ignoreInitialStackCheck);
			ScriptEngineUtils.BalanceStack(env);
		}

		public static List<int> RunAnyCodeWithListIntResult(Environment env, string lua)
		{
			RunAnyCodeAndLeaveResultOnStack(env, lua, false);
			// Reading index 1 assumes the stack was balanced beforehand, which is why the initial
			// check is not skipped here.
			if (Lua.LuaGetTop(env.Ptr) == 0)
				throw new Exception(string.Format("missing bool return value: {0}", lua));
			var intList = ScriptEngineUtils.ToListInt(env, 1);
			ScriptEngineUtils.LuaPop(env, 1);
			return intList;
		}

		public static bool RunAnyCodeWithBoolResult(Environment env, string lua)
		{
			RunAnyCodeAndLeaveResultOnStack(env, lua, false);
			if (Lua.LuaGetTop(env.Ptr) == 0)
				throw new Exception(string.Format("missing bool return value: {0}", lua));
			// Follows Lua truth rules: only nil and false read as false, so a script returning 0
			// yields true.
			var boolRes = Lua.LuaToBoolean(env.Ptr, 1) != 0;
			ScriptEngineUtils.LuaPop(env, 1);
			return boolRes;
		}

		public static int RunAnyCodeWithIntResult(Environment env, string lua)
		{
			RunAnyCodeAndLeaveResultOnStack(env, lua, false);
			if (Lua.LuaGetTop(env.Ptr) == 0)
				throw new Exception(string.Format("missing int return value: {0}", lua));
			// The cast truncates toward zero: 2.9 becomes 2 and -2.9 becomes -2.
			int intRes = (int)Lua.LuaNetToNumber(env.Ptr, 1);
			ScriptEngineUtils.LuaPop(env, 1);
			return intRes;
		}

		public static string RunAnyCodeWithStringResult(Environment env, string lua)
		{
			RunAnyCodeAndLeaveResultOnStack(env , lua, false);
			if (Lua.LuaGetTop(env.Ptr) == 0)
				throw new Exception(string.Format("missing string return value: {0}", lua));				
			var strRes = Lua.LuaToLString(env.Ptr, 1, out strlen).ToString();
			ScriptEngineUtils.LuaPop(env, 1);
			return strRes;
		}


		/// <summary>
		/// Fetches the global, pushes each argument and calls it in protected mode expecting one
		/// result. A Lua error, including calling a name that holds no function, is logged and
		/// reported as false, so the caller cannot tell failure from a real false.
		/// </summary>
		public static bool CallWithBoolResult(Environment env, string functionName, params object[] args)
		{
			using (new CallStackInfoLuaScope(functionName)) {

				Lua.LuaNetGetGlobal(env.Ptr, functionName);
				for (int i = 0; i < args.Length; ++i)
					ScriptEngineUtils.PushAny(env, args[i]);
				
			
				try {
					var status = Lua.LuaNetPCall(env.Ptr, args.Length, 1, 0);
					if (status > 0) {
						LogFunctionCallError(env, functionName, args);
						ScriptEngineUtils.BalanceStack(env);
						return false;
					}
					bool luaRes = ScriptEngineUtils.ToBool(env, 1);
					ScriptEngineUtils.BalanceStack(env);
					return luaRes;
				} catch (Exception e) {
					log.ErrorFormat("error catched calling {0}: {1} | {2} | {3}", functionName, e.Message, e.Source, e.InnerException);
					ScriptEngineUtils.BalanceStack(env);
					return false;
				}

			}
		}


		/// <summary>
		/// Reads the error message at index 1 and lists the arguments, writing an entity as its
		/// text plus its ACTemplate template in brackets, or ??? when it has none.
		/// </summary>
		private static void LogFunctionCallError(ScriptEngine.Environment env, string functionName, object[] args)
		{
			var errorOnTheTop = ScriptEngineUtils.ToReadableString(env, 1);
			StringBuilder sb = new StringBuilder();
			foreach (var o in args) {
				if (o == null)
					sb.Append("NULL,");
				else if (o is Entity) {
					string template = "???";
					var entity = o as Entity;
					if (entity != null) {
						if (entity.HasComponent<ACTemplate>())
							template = entity.GetComponent<ACTemplate>().Template;
					}

					sb.AppendFormat("{0}[{1}],", o, template);
				} else
					sb.Append(o);
			}
			log.ErrorFormat ("error returned calling {0}({2}): {1}", functionName, errorOnTheTop, sb.ToString());
		}

		public static int CallWithIntResult(Environment env, string functionName, params object[] args)
		{
			using (new CallStackInfoLuaScope(functionName)) {

				Lua.LuaNetGetGlobal(env.Ptr, functionName);
				for (int i = 0; i < args.Length; ++i)
					ScriptEngineUtils.PushAny(env, args[i]);
				
				try {
					var status = Lua.LuaNetPCall(env.Ptr, args.Length, 1, 0);
					if (status > 0) {
						LogFunctionCallError(env, functionName, args);
						ScriptEngineUtils.BalanceStack(env);
						return 0;
					}
				
					int intRes = ScriptEngineUtils.ToInt(env, 1);
					ScriptEngineUtils.BalanceStack(env);
					return intRes;
				} catch (Exception e) {
					log.ErrorFormat("error catched calling {0}: {1} | {2} | {3}", functionName, e.Message, e.Source, e.InnerException);
					ScriptEngineUtils.BalanceStack(env);
					return 0;
				}
			}
		}

		/// <summary>
		/// Requests no results, so a successful call leaves nothing behind and needs no balancing;
		/// only the failure paths balance the stack.
		/// </summary>
		public static void Call(ScriptEngine.Environment env, string functionName, params object[] args)
		{
			using (new CallStackInfoLuaScope(functionName)) {
				Lua.LuaNetGetGlobal(env.Ptr, functionName);
				for (int i = 0; i < args.Length; ++i)
					ScriptEngineUtils.PushAny(env, args[i]);
				
				try {
					int status;
					if ((status = Lua.LuaNetPCall(env.Ptr, args.Length, 0, 0)) > 0) {
						LogFunctionCallError(env, functionName, args);
						ScriptEngineUtils.BalanceStack(env);
						return;
					}
					
					return;
				} catch (Exception e) {
					log.ErrorFormat("error catched calling {0}: {1} | {2} | {3}", functionName, e.Message, e.Source, e.InnerException);
					ScriptEngineUtils.BalanceStack(env);
					return;
				}
			}
		}

		/// <summary>
		/// Leaves one table on the stack holding, at keys 1 to n, a {handle, position} table per
		/// entity; a null list gives an empty table. Each LuaSetTable with -3 stores the key and
		/// value into the table beneath them.
		/// </summary>
		public static void PushListEnityToStack(ScriptEngine.Environment env, List<Entity> entities)
		{
			ScriptEngineUtils.LuaNewTable(env);
			int luaIndex = 1;
			if (entities != null)
			{
				foreach (var e in entities)
				{
					Lua.LuaPushNumber(env.Ptr, luaIndex);
					PushEntityPosTableToStack(env, e);
					Lua.LuaSetTable(env.Ptr, -3);
					++luaIndex;
				}
			}
		}

		public static void PushEntityPosTableToStack(ScriptEngine.Environment env, Entity e)
		{
			ScriptEngineUtils.LuaNewTable(env);
			Lua.LuaPushNumber(env.Ptr, 1);
			Lua.LuaPushLightUserData(env.Ptr, env.CreateTmpHandle(e));
			Lua.LuaSetTable(env.Ptr, -3);
			Lua.LuaPushNumber(env.Ptr, 2);
			ScriptEngineUtils.PushVec2ToStack(env, e.GetPosition());
			Lua.LuaSetTable(env.Ptr, -3);
		}

		/// <summary>
		/// Pushes two separate values, handle then position, rather than a table, so callers must
		/// account for two stack slots.
		/// </summary>
		public static void PushEntityPosTupleToStack(ScriptEngine.Environment env, Entity e)
		{
			Lua.LuaPushLightUserData(env.Ptr, env.CreateTmpHandle(e));
			ScriptEngineUtils.PushVec2ToStack(env, e.GetPosition());
		}


	}
}
