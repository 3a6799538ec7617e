/*
 * Static helpers that move values between C# and the Lua state behind env.Ptr, using KeraLua's
 * stack API. The To* readers look at one stack index and convert the value by its Lua type. They
 * return 0, false, null, an empty list or default(T) when the index is above the top or the type
 * doesn't fit. The Push* and SetGlobal* writers build each value, tables included, on top of the
 * stack, and the SetGlobal variants then pop it into a global. Arbitrary C# objects cross as light
 * userdata handles made by env.CreateTmpHandle and turned back by env.ObjFromTmpHandle. Several
 * GetGlobal* readers read slot 1, so callers keep the stack empty between calls; BalanceStack and
 * CheckStackBalance clear or verify that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KeraLua;
using log4net;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Game.Helpers;
using UnityEngine;

namespace SelleMex.Game.Skills
{
    /// <summary>
    /// Holds no state besides the logger and strlen; every method takes the environment whose Ptr
    /// is the Lua state to operate on.
    /// </summary>
    public static class ScriptEngineUtils
    {
        /// <summary>
        /// Used for the ToObject type-mismatch error, the dictionary fallback warning and the stack
        /// imbalance warning.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(ScriptEngineUtils));

        /// <summary>
        /// Receives the length out-parameter of every LuaToLString call in this class; being
        /// static, the one slot is shared by all callers, and no shown code reads it back.
        /// </summary>
        static uint strlen = 0;

        #region script helpers

        public static void LuaNewTable(ScriptEngine.Environment env)
        {
            // Pushes a new empty table with no preallocated array or hash slots; the Push*ToStack
            // helpers then fill it in place.
            Lua.LuaCreateTable(env.Ptr, 0, 0);
        }

        public static void LuaPop(ScriptEngine.Environment env, int n)
        {
            // A negative index to lua_settop counts from the top, so -n-1 drops exactly n values:
            // with top 5 and n 2, settop(-3) leaves top 3. With n 0, settop(-1) changes nothing.
            Lua.LuaSetTop(env.Ptr, -n - 1);
        }

        // convert the top of the stack to int
        public static int ToInt(ScriptEngine.Environment env, int idx)
        {
            // Reads the value at idx, which need not be the top; an index above the top counts as
            // missing and yields 0. Numbers are cast, so 2.9 gives 2 and -2.9 gives -2. Booleans
            // return LuaToBoolean's int result as is. Strings go through int.Parse, which throws
            // on text such as "1.5" or "abc".
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return 0;
            }

            switch (Lua.LuaType(env.Ptr, idx))
            {
                case (int)LuaType.Nil:
                    return 0;
                case (int)LuaType.Boolean:
                    return Lua.LuaToBoolean(env.Ptr, idx);
                case (int)LuaType.Number:
                    return (int)Lua.LuaNetToNumber(env.Ptr, idx);
                case (int)LuaType.String:
                    return int.Parse(Lua.LuaToLString(env.Ptr, idx, out strlen).ToString());
                default:
                    return 0;
            }
        }

        // convert the top of the stack to type T
        public static T ToObject<T>(this ScriptEngine.Environment env, int idx)
        {
            // Only light userdata is accepted: it holds a handle from CreateTmpHandle (see
            // PushObject and SetGlobalObject), which ObjFromTmpHandle maps back to the C# object.
            // Missing slots and nil return default(T) quietly; any other Lua type logs an error
            // first. If the handle lookup or the cast to T throws, the catch also returns
            // default(T), so a caller can't tell a wrong type from a missing value.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return default(T);
            }

            int luaType = Lua.LuaType(env.Ptr, idx);
            if (luaType == (int)LuaType.Nil)
            {
                return default(T);
            }

            if (luaType != (int)LuaType.LightUserData)
            {
                if (log.IsErrorEnabled)
                {
                    log.ErrorFormat("object at idx {0} is not of type {1}", idx, typeof(T));
                }
                return default(T);
            }

            try
            {
                IntPtr handle = Lua.LuaToUserData(env.Ptr, idx);
                return (T)env.ObjFromTmpHandle(handle);
            }
            catch
            {
                return default(T);
            }
        }

        // convert the top of the stack to any
        public static object ToAny(ScriptEngine.Environment env, int idx)
        {
            // Picks the C# type from the Lua type: booleans become bool, numbers double, strings
            // string, and tables are read by ToVec2 from their first two entries. Both kinds of
            // userdata go through ToObject<object>; nil, functions and threads give null.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return null;
            }

            switch (Lua.LuaType(env.Ptr, idx))
            {
                case (int)LuaType.LightUserData:
                case (int)LuaType.UserData:
                    return ToObject<object>(env, idx);
                case (int)LuaType.Boolean:
                    return Lua.LuaToBoolean(env.Ptr, idx) != 0;
                case (int)LuaType.Number:
                    return Lua.LuaNetToNumber(env.Ptr, idx);
                case (int)LuaType.String:
                    {
                        return Lua.LuaToLString(env.Ptr, idx, out strlen).ToString();
                    }
                case (int)LuaType.Table:
                    return ToVec2(env, idx);
                default:
                    return null;
            }
        }

        // convert the top of the stack to float
        public static float ToFloat(ScriptEngine.Environment env, int idx)
        {
            // Same shape as ToInt but for float. Numbers narrow from double to float, so 0.1 loses
            // precision. Booleans come back as LuaToBoolean's int widened to float. A string that
            // float.Parse rejects throws.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return 0;
            }

            switch (Lua.LuaType(env.Ptr, idx))
            {
                case (int)LuaType.Nil:
                    return 0;
                case (int)LuaType.Boolean:
                    return Lua.LuaToBoolean(env.Ptr, idx);
                case (int)LuaType.Number:
                    return (float)Lua.LuaNetToNumber(env.Ptr, idx);
                case (int)LuaType.String:
                    // float.Parse uses the invariant culture, so "1.5" reads the same whatever the
                    // machine's decimal separator is.
                    return float.Parse(Lua.LuaToLString(env.Ptr, idx, out strlen).ToString(), System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return 0;
            }
        }

        // convert the top of the stack to bool
        public static bool ToBool(ScriptEngine.Environment env, int idx)
        {
            // Lua truthiness is not used here: the number 0 reads as false. A string is true only
            // if, lower-cased, it is "1", "true", "yes" or "x", so "TRUE" is true while "0" and
            // "no" are false. Tables, functions and userdata read as false.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return false;
            }

            int luaType = Lua.LuaType(env.Ptr, idx);
            switch (luaType)
            {
                case (int)LuaType.Nil:
                    return false;
                case (int)LuaType.Boolean:
                    return Lua.LuaToBoolean(env.Ptr, idx) != 0;
                case (int)LuaType.Number:
                    return Lua.LuaNetToNumber(env.Ptr, idx) != 0;
                case (int)LuaType.String:
                    {
                        string s = Lua.LuaToLString(env.Ptr, idx, out strlen).ToString().ToLower();
                        return s == "1" || s == "true" || s == "yes" || s == "x";
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Absent input gives three different results: an empty list when idx is above the top,
        /// null when the slot is nil, and an empty list for any other non-table type. idx has to be
        /// a positive index, because pushing the nil key below shifts every negative index by one.
        /// </summary>
        public static List<int> ToListInt(ScriptEngine.Environment env, int idx)
        {
            List<int> l = new List<int>();
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return l;
            }

            int luaType = Lua.LuaType(env.Ptr, idx);
            if (luaType == (int)LuaType.Nil)
            {
                return null;
            }
            if (luaType == (int)LuaType.Table)
            {
                // lua_next needs a starting nil key. Each round leaves key and value on top; the
                // value is read at -1 and popped so the key stays for the next call, and the final
                // call pops the key itself, leaving the stack as it was. Each value is cast to
                // int, so a plain array {1.5, 2} gives [1, 2].
                Lua.LuaPushNil(env.Ptr);
                while (Lua.LuaNext(env.Ptr, idx) != 0)
                {
                    l.Add((int)Lua.LuaNetToNumber(env.Ptr, -1));
                    LuaPop(env, 1);
                }
            }

            return l;
        }

        // either convert the table or create a list of string from a canonical string
        public static List<string> ToListStringFromTableOrCannonicalString(ScriptEngine.Environment env, int idx)
        {
            // Accepts four shapes for one parameter. A boolean becomes "True" or "False" by C#
            // bool formatting, and a number becomes its float text in the current culture. A
            // string is split by StringUtil.CannonicalSplit, and a table is read by ToListString.
            // Nil, out-of-range indices and other types give an empty list rather than null.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return new List<string>();
            }

            int luaType = Lua.LuaType(env.Ptr, idx);
            switch (luaType)
            {
                case (int)LuaType.Boolean:
                    return new List<string>() { ToBool(env, idx).ToString() };
                case (int)LuaType.Number:
                    return new List<string>() { ToFloat(env, idx).ToString() };
                case (int)LuaType.String:
                    {
                        return StringUtil.CannonicalSplit(Lua.LuaToLString(env.Ptr, idx, out strlen).ToString()).ToList();
                    }
                case (int)LuaType.Table:
                    {
                        return ToListString(env, idx);
                    }
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// Reads each value of the table at idx as a string, in lua_next order, popping each value
        /// so the stack ends as it began. A missing index gives an empty list and nil gives null.
        /// idx must be positive for the same reason as in ToListInt.
        /// </summary>
        public static List<string> ToListString(ScriptEngine.Environment env, int idx)
        {
            List<string> l = new List<string>();
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return l;
            }

            int luaType = Lua.LuaType(env.Ptr, idx);
            if (luaType == (int)LuaType.Nil)
            {
                return null;
            }
            Lua.LuaPushNil(env.Ptr);
            while (Lua.LuaNext(env.Ptr, idx) != 0)
            {
                l.Add(Lua.LuaToLString(env.Ptr, -1, out strlen).ToString());
                LuaPop(env, 1);
            }

            return l;
        }

        /// <summary>
        /// Builds a Lua sequence {s1, s2, ...} with keys 1..n and leaves it on top of the stack. A
        /// null list gives an empty table, so callers always get exactly one new value.
        /// </summary>
        public static void PushListStringToStack(ScriptEngine.Environment env, IEnumerable<string> l)
        {
            LuaNewTable(env);
            int i = 1;
            if (l != null)
            {
                foreach (string s in l)
                {
                    // After the key and value are pushed, the table sits at -3; LuaSetTable stores
                    // the pair and pops both, so the table is back on top for the next entry.
                    Lua.LuaPushNumber(env.Ptr, i);
                    Lua.LuaPushString(env.Ptr, s);
                    Lua.LuaSetTable(env.Ptr, -3);
                    i++;
                }
            }
        }

        /// <summary>
        /// Same layout as PushListStringToStack but with float values; a null list gives an empty
        /// table.
        /// </summary>
        public static void PushListFloatToStack(ScriptEngine.Environment env, IEnumerable<float> l)
        {
            LuaNewTable(env);
            int i = 1;
            if (l != null)
            {
                foreach (float f in l)
                {
                    Lua.LuaPushNumber(env.Ptr, i);
                    Lua.LuaPushNumber(env.Ptr, f);
                    Lua.LuaSetTable(env.Ptr, -3);
                    i++;
                }
            }
        }

        /// <summary>
        /// Encodes a Vec2 as the two-element sequence {X, Y}, the shape ToVec2 reads back: Vec2(3,
        /// 4) becomes {3, 4}.
        /// </summary>
        public static void PushVec2ToStack(ScriptEngine.Environment env, Vec2 v)
        {
            LuaNewTable(env);
            Lua.LuaPushNumber(env.Ptr, 1);
            Lua.LuaPushNumber(env.Ptr, v.X);
            Lua.LuaSetTable(env.Ptr, -3);
            Lua.LuaPushNumber(env.Ptr, 2);
            Lua.LuaPushNumber(env.Ptr, v.Y);
            Lua.LuaSetTable(env.Ptr, -3);
        }

        /// <summary>
        /// Pushes ints as Lua numbers under keys 1..n; Push, SetGlobal and PushAny use it for int
        /// lists and arrays.
        /// </summary>
        public static void PushListIntToStack(ScriptEngine.Environment env, IEnumerable<int> l)
        {
            LuaNewTable(env);
            int i = 1;
            if (l != null)
            {
                foreach (int s in l)
                {
                    Lua.LuaPushNumber(env.Ptr, i);
                    Lua.LuaPushNumber(env.Ptr, s);
                    Lua.LuaSetTable(env.Ptr, -3);
                    i++;
                }
            }
        }

        /// <summary>
        /// Count() walks the sequence once to size the table, and the loop then walks it again.
        /// Each element goes through PushAny, so nested lists, dictionaries and objects are
        /// converted recursively.
        /// </summary>
        public static void PushListOfAnyToStack(ScriptEngine.Environment env, IEnumerable<object> l)
        {
            Lua.LuaCreateTable(env.Ptr, 0, l.Count());
            int i = 1;
            foreach (var value in l)
            {
                Lua.LuaPushNumber(env.Ptr, i);
                PushAny(env, value);
                Lua.LuaSetTable(env.Ptr, -3);
                i++;
            }
        }

        /// <summary>
        /// Turns a string-keyed dictionary into a Lua table with string keys, converting each value
        /// with PushAny, and leaves it on top.
        /// </summary>
        public static void PushTableOfAnyToStack(ScriptEngine.Environment env, Dictionary<string, object> t)
        {
            Lua.LuaCreateTable(env.Ptr, 0, t.Count);
            foreach (KeyValuePair<string, object> pair in t)
            {
                Lua.LuaPushString(env.Ptr, pair.Key);
                PushAny(env, pair.Value);
                Lua.LuaSetTable(env.Ptr, -3);
            }
        }

        /// <summary>
        /// Pushes the global, copies it out as a string and pops it again, so the stack height is
        /// unchanged. ReplaceVariablesInString calls it once for each %name% placeholder.
        /// </summary>
        public static string GetGlobalString(ScriptEngine.Environment env, string name)
        {
            Lua.LuaNetGetGlobal(env.Ptr, name);
            // Index -1 is the top of the stack, where the global was just pushed, so values
            // already on the stack do not matter.
            string ret = Lua.LuaToLString(env.Ptr, -1, out strlen).ToString();
            LuaPop(env, 1);
            return ret;
        }

        // this only works with simple types
        public static T GetGlobalObject<T>(ScriptEngine.Environment env, string name)
        {
            // This reads slot 1 and so expects an empty stack on entry.
            Lua.LuaNetGetGlobal(env.Ptr, name);
            // ToObject accepts only light userdata, so a global holding a plain number or string
            // logs an error and returns default(T).
            T o = ToObject<T>(env, 1);
            LuaPop(env, 1);
            return o;
        }

        public static float GetGlobalFloat(ScriptEngine.Environment env, string name)
        {
            Lua.LuaNetGetGlobal(env.Ptr, name);
            // Reads slot 1 rather than -1, so this is the global's value only when the stack was
            // empty before the call.
            float ret = (float)Lua.LuaNetToNumber(env.Ptr, 1);
            LuaPop(env, 1);
            return ret;
        }

        public static bool GetGlobalBool(ScriptEngine.Environment env, string name)
        {
            Lua.LuaNetGetGlobal(env.Ptr, name);
            // Uses Lua truthiness through LuaToBoolean, unlike ToBool: only nil and false are
            // false, so a global set to 0 or "no" reads as true. Like GetGlobalFloat, it reads
            // slot 1 and needs an empty stack.
            bool ret = Lua.LuaToBoolean(env.Ptr, 1) != 0;
            LuaPop(env, 1);
            return ret;
        }

        public static int GetGlobalInt(ScriptEngine.Environment env, string name)
        {
            // Truncates toward zero, so 3.7 gives 3. Going through float also rounds large values:
            // 16777217 becomes 16777216.
            return (int)GetGlobalFloat(env, name);
        }

        public static List<string> GetGlobalStringList(ScriptEngine.Environment env, string name)
        {
            Lua.LuaNetGetGlobal(env.Ptr, name);
            // An undefined global is nil, so ToListString returns null for it; the list is read
            // from slot 1, which needs an empty stack on entry.
            List<string> l = ToListString(env, 1);
            LuaPop(env, 1);
            return l;
        }

        public static List<int> GetGlobalIntList(ScriptEngine.Environment env, string name)
        {
            Lua.LuaNetGetGlobal(env.Ptr, name);
            // An undefined global gives null and a non-table value gives an empty list; like the
            // other slot-1 readers, this needs an empty stack on entry.
            List<int> l = ToListInt(env, 1);
            LuaPop(env, 1);
            return l;
        }

        public static void SetGlobal(ScriptEngine.Environment env, string name, bool value)
        {
            // LuaNetSetGlobal pops the pushed value into the global, so each SetGlobal overload
            // leaves the stack height unchanged.
            Lua.LuaPushBoolean(env.Ptr, value ? 1 : 0);
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void SetGlobal(ScriptEngine.Environment env, string name, float value)
        {
            Lua.LuaPushNumber(env.Ptr, value);
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void SetGlobal(ScriptEngine.Environment env, string name, IEnumerable<int> value)
        {
            PushListIntToStack(env, value);
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        /// <summary>
        /// Values may be any type PushAny handles, including nested dictionaries and lists.
        /// </summary>
        public static void SetGlobal(ScriptEngine.Environment env, string name, Dictionary<string, object> value)
        {
            PushTableOfAnyToStack(env, value);
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void SetGlobal(ScriptEngine.Environment env, string name, IEnumerable<string> value)
        {
            PushListStringToStack(env, value);
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void PushKeyValues(ScriptEngine.Environment env, Dictionary<string, object> keyValues)
        {
            // Has the same effect as PushTableOfAnyToStack: one string-keyed table is left on top.
            Lua.LuaCreateTable(env.Ptr, 0, keyValues.Count);
            foreach (KeyValuePair<string, object> pair in keyValues)
            {
                Lua.LuaPushString(env.Ptr, pair.Key);
                PushAny(env, pair.Value);
                Lua.LuaSetTable(env.Ptr, -3);
            }
        }

        /// <summary>
        /// Builds a two-level table. Each outer key is pushed by PushAny, so an int key stays a
        /// number key and an object key becomes a light userdata handle. Each key maps to the table
        /// PushKeyValues builds. For {5: {"hp": 10}} under name "items", Lua sees items[5].hp ==
        /// 10.
        /// </summary>
        public static void SetGlobalTableOfKeyValues(ScriptEngine.Environment env, string name, Dictionary<object, Dictionary<string, object>> tableOfKeyValues)
        {
            Lua.LuaCreateTable(env.Ptr, 0, tableOfKeyValues.Count);
            foreach (KeyValuePair<object, Dictionary<string, object>> pair in tableOfKeyValues)
            {
                PushAny(env, pair.Key);
                PushKeyValues(env, pair.Value);
                Lua.LuaSetTable(env.Ptr, -3);
            }
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void SetGlobal(ScriptEngine.Environment env, string name, string value)
        {
            Lua.LuaPushString(env.Ptr, value);
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void SetGlobalObject(ScriptEngine.Environment env, string name, object value)
        {
            // The global holds the light userdata handle from CreateTmpHandle, which ToObject and
            // GetGlobalObject map back with ObjFromTmpHandle.
            Lua.LuaPushLightUserData(env.Ptr, env.CreateTmpHandle(value));
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void SetGlobalNil(ScriptEngine.Environment env, string name)
        {
            // Assigning nil removes the global, so later reads treat the name as undefined.
            Lua.LuaPushNil(env.Ptr);
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void Push(ScriptEngine.Environment env, bool value)
        {
            Lua.LuaPushBoolean(env.Ptr, value ? 1 : 0);
        }

        public static void Push(ScriptEngine.Environment env, int value)
        {
            // LuaPushNumber stores a double, which holds every int exactly, so ToInt reads the
            // same value back.
            Lua.LuaPushNumber(env.Ptr, value);
        }

        public static void Push(ScriptEngine.Environment env, double value)
        {
            Lua.LuaPushNumber(env.Ptr, value);
        }

        public static void Push(ScriptEngine.Environment env, float value)
        {
            Lua.LuaPushNumber(env.Ptr, value);
        }

        public static void Push(ScriptEngine.Environment env, IEnumerable<int> value)
        {
            PushListIntToStack(env, value);
        }

        public static void PushObject(ScriptEngine.Environment env, object value)
        {
            // Pushes the handle from CreateTmpHandle as light userdata; ToObject resolves it back
            // to the object.
            Lua.LuaPushLightUserData(env.Ptr, env.CreateTmpHandle(value));
        }

        public static void Push(ScriptEngine.Environment env, IEnumerable<string> value)
        {
            PushListStringToStack(env, value);
        }

        public static void Push(ScriptEngine.Environment env, string value)
        {
            // A null string becomes nil instead of reaching LuaPushString.
            if (value == null)
            {
                Lua.LuaPushNil(env.Ptr);
                return;
            }
            Lua.LuaPushString(env.Ptr, value);
        }

        public static void PushNil(ScriptEngine.Environment env)
        {
            Lua.LuaPushNil(env.Ptr);
        }

        /// <summary>
        /// Dispatches on the exact runtime type, in this order: null to nil; int, short and byte to
        /// a number; then float, double, bool and string; Vec2 to {X, Y}; dictionaries;
        /// List&lt;float&gt;, float[], List&lt;int&gt; and int[] to sequences; enums to their
        /// number. Anything else, such as long, uint or List&lt;string&gt;, becomes a light
        /// userdata handle via PushObject. Every branch pushes exactly one value.
        /// </summary>
        public static void PushAny(ScriptEngine.Environment env, object o)
        {
            if (o == null)
            {
                PushNil(env);
                return;
            }

            System.Type t = o.GetType();
            if (t == typeof(Int32) || t == typeof(short) || t == typeof(byte))
            {
                Push(env, Convert.ToInt32(o));
                return;
            }
            if (t == typeof(float))
            {
                Push(env, (float)o);
                return;
            }
            if (t == typeof(double))
            {
                Push(env, (double)o);
                return;
            }
            if (t == typeof(bool))
            {
                Push(env, (bool)o);
                return;
            }
            if (t == typeof(string))
            {
                Push(env, (string)o);
                return;
            }
            if (t == typeof(Vec2))
            {
                PushVec2ToStack(env, (Vec2)o);
                return;
            }
            // TypeUtil.IsGenericDictionary decides this branch, and PushGenericDictionary then
            // handles only five concrete dictionary types.
            if (TypeUtil.IsGenericDictionary(t))
            {
                PushGenericDictionary(env, o);
                return;
            }
            // special casing all these types are inefficient ..!
            if (t == typeof(List<float>))
            {
                PushListFloatToStack(env, (List<float>)o);
                return;
            }
            if (t == typeof(float[]))
            {
                PushListFloatToStack(env, (float[])o);
                return;
            }
            if (t == typeof(List<int>))
            {
                PushListIntToStack(env, (List<int>)o);
                return;
            }
            if (t == typeof(int[]))
            {
                PushListIntToStack(env, (int[])o);
                return;
            }
            if (t.IsEnum)
            {
                // An enum value goes in as its number, so a member declared as 2 is pushed as 2.
                Push(env, (int)o);
                return;
            }
            PushObject(env, o);
        }

        /// <summary>
        /// Both key and value go through PushAny, so a Dictionary&lt;string, object&gt; holding
        /// another dictionary produces nested tables.
        /// </summary>
        private static void PushGenericDictionary<K, V>(ScriptEngine.Environment env, Dictionary<K, V> t)
        {
            Lua.LuaCreateTable(env.Ptr, 0, t.Count);
            foreach (KeyValuePair<K, V> pair in t)
            {
                PushAny(env, pair.Key);
                PushAny(env, pair.Value);
                Lua.LuaSetTable(env.Ptr, -3);
            }
        }

        private static void PushGenericDictionary(ScriptEngine.Environment env, object o)
        {
            // Each supported closed Dictionary type is tested and cast in turn. Any other one,
            // e.g. Dictionary<int, string>, logs a warning and pushes nil, so the caller still
            // gets exactly one stack value.
            if (o is Dictionary<string, int>)
            {
                PushGenericDictionary(env, o as Dictionary<string, int>);
            }
            else if (o is Dictionary<string, float>)
            {
                PushGenericDictionary(env, o as Dictionary<string, float>);
            }
            else if (o is Dictionary<string, string>)
            {
                PushGenericDictionary(env, o as Dictionary<string, string>);
            }
            else if (o is Dictionary<string, object>)
            {
                PushGenericDictionary(env, o as Dictionary<string, object>);
            }
            else if (o is Dictionary<string, ItemDefinition.ContextCommandPopup>)
            {
                PushGenericDictionary(env, o as Dictionary<string, ItemDefinition.ContextCommandPopup>);
            }
            else
            {
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("failed to push dictionary {0} -> fallback to nil", o);
                }
                PushNil(env);
            }
        }

        // convert the value at idx to a readable string
        public static string ToReadableString(this ScriptEngine.Environment env, int idx)
        {
            // Returns null for a missing slot or nil, and lower-case "true" or "false" for
            // booleans. Light userdata gives the resolved object's ToString, and numbers give the
            // double's text. Tables, functions, userdata and threads give only the type name.
            // ProtectedDoString uses this to read Lua's error value.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return null;
            }

            int luaType = Lua.LuaType(env.Ptr, idx);
            switch (luaType)
            {
                case (int)LuaType.Nil:
                    return null;
                case (int)LuaType.Boolean:
                    return string.Format("{0}", Lua.LuaToBoolean(env.Ptr, idx) != 0).ToLower();
                case (int)LuaType.LightUserData:
                    object rs = ToAny(env, idx);
                    if (null == rs)
                    {
                        return null;
                    }

                    return rs.ToString();
                case (int)LuaType.Number:
                    return Lua.LuaNetToNumber(env.Ptr, idx).ToString();
                case (int)LuaType.String:
                    {
                        string s = Lua.LuaToLString(env.Ptr, idx, out strlen).ToString();
                        if (null == s)
                        {
                            return "null";
                        }

                        return s.ToString();
                    }
                case (int)LuaType.Table:
                    return string.Format("table");
                case (int)LuaType.Function:
                    return string.Format("function");
                case (int)LuaType.UserData:
                    return string.Format("userdata");
                case (int)LuaType.Thread:
                    return string.Format("thread");
                default:
                    return string.Format("unknown");
            }
        }

        public static string DumpStack(ScriptEngine.Environment env)
        {
            // Lists the slots from 1, the bottom, to the top, one line each such as "2 - number -
            // 3.5". Only string slots are read with LuaToLString, so the dump leaves every stack
            // value as it was.
            string msg = "";
            msg += string.Format("gettop={0}\n", Lua.LuaGetTop(env.Ptr));
            for (int i = 1; i <= Lua.LuaGetTop(env.Ptr); i++)
            {
                switch (Lua.LuaType(env.Ptr, i))
                {
                    case (int)LuaType.Nil:
                        msg += string.Format("{0} - nil\n", i);
                        break;
                    case (int)LuaType.Boolean:
                        msg += string.Format("{0} - bool - {1}\n", i, Lua.LuaToBoolean(env.Ptr, i) != 0);
                        break;
                    case (int)LuaType.LightUserData:
                        msg += string.Format("{0} - lightuserdata\n", i);
                        break;
                    case (int)LuaType.Number:
                        msg += string.Format("{0} - number - {1}\n", i, Lua.LuaNetToNumber(env.Ptr, i));
                        break;
                    case (int)LuaType.String:
                        msg += string.Format("{0} - string - {1}\n", i, Lua.LuaToLString(env.Ptr, i, out strlen));
                        break;
                    case (int)LuaType.Table:
                        msg += string.Format("{0} - table\n", i);
                        break;
                    case (int)LuaType.Function:
                        msg += string.Format("{0} - function\n", i);
                        break;
                    case (int)LuaType.UserData:
                        msg += string.Format("{0} - userdata\n", i);
                        break;
                    case (int)LuaType.Thread:
                        msg += string.Format("{0} - thread\n", i);
                        break;
                    default:
                        msg += string.Format("{0} - unknown\n", i);
                        break;
                }
            }
            return msg;
        }

        public static bool CheckParameterCount(ScriptEngine.Environment env, int count)
        {
            // True only when the stack holds exactly count values, so extra values fail just as
            // missing ones do.
            if (Lua.LuaGetTop(env.Ptr) == count)
            {
                return true;
            }
            return false;
        }

        public static bool CheckParameterCountAndCleanStackIfWrong(ScriptEngine.Environment env, int count)
        {
            if (Lua.LuaGetTop(env.Ptr) == count)
            {
                return true;
            }
            // On a mismatch the stack is emptied: LuaPop with the full height n becomes
            // settop(-n-1), so with 3 values settop(-4) leaves none.
            LuaPop(env, Lua.LuaGetTop(env.Ptr));
            return false;
        }

        public static void BalanceStack(ScriptEngine.Environment env)
        {
            // Discards every value left on the stack; does nothing when the stack is already
            // empty.
            if (Lua.LuaGetTop(env.Ptr) > 0)
            {
                Lua.LuaSetTop(env.Ptr, 0);
            }
        }

        public static void CheckStackBalance(ScriptEngine.Environment env)
        {
            // Logs a warning and then throws when anything is left on the stack; two leftover
            // values give a message ending in "-> 2".
            if (0 != Lua.LuaGetTop(env.Ptr))
            {
                string msg = string.Format("omg lua stack is inbalanced -> {0}", Lua.LuaGetTop(env.Ptr));
                log.Warn(msg);
                throw new Exception(msg);
            }
        }

        public static string ReplaceVariablesInString(ScriptEngine.Environment env, string text)
        {
            string replaced = text;
            // Each %name% placeholder is replaced by the global's string form, so "HP %hp%/%max%"
            // with hp 10 and max 20 gives "HP 10/20". A name can't contain %, so in "50% and 60%"
            // the text " and 60" is taken as a global name.
            foreach (System.Text.RegularExpressions.Match match in new System.Text.RegularExpressions.Regex("%([^%]+)%", System.Text.RegularExpressions.RegexOptions.Multiline).Matches(text))
            {
                string globalName = match.Groups[1].Value;
                // GetGlobalString reads the top of the stack, so this substitution works with
                // values already on the stack.
                string globalValue = GetGlobalString(env, globalName);
                // Replace swaps every occurrence at once. A repeated placeholder is therefore
                // resolved on its first match, and later matches of the same name find nothing
                // left to replace.
                replaced = replaced.Replace("%" + globalName + "%", globalValue);
            }
            return replaced;
        }

        public static void PushScriptValue(ScriptEngine.Environment env, ScriptValue v)
        {
            // Pushes exactly one value for any ScriptValue: the matching Lua type for booleans,
            // strings, numbers and Vec2 (as {X, Y}), and nil for any other ValueType.
            if (v.Type == ScriptValue.ValueType.BOOLEAN)
            {
                Lua.LuaPushBoolean(env.Ptr, v.BooleanValue ? 1 : 0);
                return;
            }
            if (v.Type == ScriptValue.ValueType.STRING)
            {
                Lua.LuaPushString(env.Ptr, v.StringValue);
                return;
            }
            if (v.Type == ScriptValue.ValueType.NUMBER)
            {
                Lua.LuaPushNumber(env.Ptr, v.NumberValue);
                return;
            }
            if (v.Type == ScriptValue.ValueType.VEC2)
            {
                PushVec2ToStack(env, v.Vec2Value);
                return;
            }
            Lua.LuaPushNil(env.Ptr);
        }

        public static void ProtectedDoString(ScriptEngine.Environment env, string lua)
        {
            try
            {
                // LuaLLoadString compiles the chunk and pushes it as a function, or pushes an
                // error message and returns non-zero.
                int status = Lua.LuaLLoadString(env.Ptr, lua);
                if (0 != status)
                {
                    throw new Exception("failed to load string: " + lua);
                }

                // Runs the chunk with no arguments and no message handler. With LUA_MULTRET as the
                // result count, every value the chunk returns stays on the stack for the caller to
                // pop or balance.
                status = Lua.LuaNetPCall(env.Ptr, 0, ScriptEngineDefines.LUA_MULTRET, 0);
                if (0 != status)
                {
                    throw new Exception("failed to load string: " + lua);
                }
            }
            catch (Exception e)
            {
                // Both throws above land here. After a failed load or call, Lua leaves its error
                // value on top, so that text replaces the generic message; the error value itself
                // stays on the stack after the throw.
                int top = Lua.LuaGetTop(env.Ptr);
                throw new Exception(top > 0 ? ToReadableString(env, top) : "no message on stack, " + e.Message);
            }
        }

        public static Vec2 ToVec2(ScriptEngine.Environment env, int idx)
        {
            // Reads the first two entries of the table at idx, in lua_next order, as X and Y, so
            // {3, 4} gives Vec2(3, 4). idx must be positive, since the nil key pushed below shifts
            // negative indices.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return default(Vec2);
            }

            Vec2 v = new Vec2();
            Lua.LuaPushNil(env.Ptr);
            Lua.LuaNext(env.Ptr, idx);
            v.X = (float)Lua.LuaNetToNumber(env.Ptr, -1);
            // Popping only the value keeps the key on top, which the next LuaNext needs to find
            // the following entry.
            ScriptEngineUtils.LuaPop(env, 1);
            Lua.LuaNext(env.Ptr, idx);
            v.Y = (float)Lua.LuaNetToNumber(env.Ptr, -1);
            ScriptEngineUtils.LuaPop(env, 1);
            // Pops the second key; with the value popped above, the stack is back to its height on
            // entry when the table has at least two entries.
            ScriptEngineUtils.LuaPop(env, 1);
            return v;
        }

        public static Vec2 ToVec2OrZero(ScriptEngine.Environment env, int idx)
        {
            // Two empty cases differ: an index above the top gives default(Vec2), while an
            // explicit nil gives Vec2.Zero. Anything else is read as a table by ToVec2.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return default(Vec2);
            }

            if (Lua.LuaType(env.Ptr, idx) == (int)LuaType.Nil)
            {
                return Vec2.Zero;
            }

            return ToVec2(env, idx);
        }

        public static void SetGlobalVec2(ScriptEngine.Environment env, string name, Vec2 v)
        {
            // Stores the same {X, Y} table PushVec2ToStack builds, so ToVec2 can read the global
            // back.
            PushVec2ToStack(env, v);
            Lua.LuaNetSetGlobal(env.Ptr, name);
        }

        public static void CopyGlobal(ScriptEngine.Environment env, string fromVariable, string toVariable)
        {
            // The get pushes the source value and the set pops it, so the stack is unchanged. A
            // table is copied by reference, so both globals then name the same table.
            Lua.LuaNetGetGlobal(env.Ptr, fromVariable);
            Lua.LuaNetSetGlobal(env.Ptr, toVariable);
        }

        public static bool IsNil(ScriptEngine.Environment env, int idx)
        {
            // Compares the raw type code with nil and does no range check; IsParameterSet adds
            // that check before calling this.
            return (LuaType.Nil == (LuaType)Lua.LuaType(env.Ptr, idx));
        }

        public static bool IsParameterSet(ScriptEngine.Environment env, int idx)
        {
            // A parameter counts as set only if its slot exists and isn't nil, so passing nil
            // explicitly reads the same as leaving it out.
            if (idx > Lua.LuaGetTop(env.Ptr))
            {
                return false;
            }

            return !IsNil(env, idx);
        }

        #endregion
    }
}
