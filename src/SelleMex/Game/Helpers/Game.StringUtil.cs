/*
 * Collects static string helpers for splitting, trimming, searching, shortening, templating and
 * edit distance, plus ParseString, which turns a config string into a value of a requested runtime
 * Type. ParseString dispatches on the type and recurses for array, list and nullable element
 * types, using TypeUtil.IsGenericList to recognise list types. CannonicalSplit is the shared
 * tokenizer that the int, parameter and quoted-free split helpers build on. TypeUtil keeps a
 * static per-type cache for its dictionary check.
 */
using System;

using SelleMex.Data.Skill;
using System.Linq;

namespace SelleMex.Game.Helpers
{
    /// <summary>
    /// String Utility Methods
    /// </summary>
    public static class StringUtil
    {
        
        /// <summary>
        /// Whitespace-only strings count as empty, so "  " gives true.
        /// </summary>
        public static bool IsEmpty(string s)
        {
            return (s == null || s.Trim().Length == 0);
        }

        /// <summary>
        /// Each part is checked independently and case-sensitively; an empty parts sequence gives
        /// true.
        /// </summary>
        public static bool ContainsAllParts(string s, System.Collections.Generic.IEnumerable<string> parts)
        {
            foreach(var part in parts) {
                if(!s.Contains(part)) return false;
            }
            return true;
        }

        /// <summary>
        /// Matches "foo bar" to any string containing both "foo" and "bar", ignoring case.
        /// Intended use: user input, search for everything what matches.
        /// </summary>
        public static bool MatchesLoose(string s, int startingIndex, System.Collections.Generic.IEnumerable<string> parts)
        {
            // Both sides are lower-cased so the match ignores case; parts before startingIndex are
            // skipped, and an empty part always matches.
            var lower = s.ToLower();
            foreach(var part in parts.Skip(startingIndex)) {
                if(!lower.Contains(part.ToLower())) return false;
            }
            return true;
        }

        /// <summary>
        /// Splits a string after splitChars and trims all entries. All empty entries removed.
        /// </summary>
        public static string[] CannonicalSplit(string s, params char[] splitChars)
        {
            if(s == null) return new string[0];
            // Entries are trimmed before the emptiness test, so " a,, b ," gives ["a", "b"].
            return s.Split(splitChars)
                .Select(x => x.Trim())
                .Where(x => !IsEmpty(x))
                .ToArray();
        }

        public static string[] CannonicalSplit(string s)
        {
            return CannonicalSplit(s, ',');
        }

        /// <summary>
        /// Splits a string after ',' and trims all entries and converts them to ints
        /// </summary>
        public static int[] CannonicalSplitToInt(string s)
        {
            var split = CannonicalSplit(s);
            var ids = new System.Collections.Generic.List<int>();

            foreach (var e in split)
            {
                int v = 0;
                // Entries that are not valid ints are dropped silently, so "1, x, 3" gives [1, 3]
                // and the result can be shorter than the entry count.
                if (int.TryParse(e, out v))
                    ids.Add(v);
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Searches for entry containing part, returns default or entry found if found.
        /// </summary>
        public static string FindEntryContaining(System.Collections.Generic.IEnumerable<string> list, string part, string defaultValue)
        {
            foreach(var e in list) {
                // Returns the first entry in enumeration order that contains part, compared
                // case-sensitively.
                if(e.Contains(part)) return e;
            }
            return defaultValue;
        }

        /// <summary>
        /// If s is longer that maxSize, returns the first maxSize characters with a "..." appended.
        /// </summary>
        public static string Shorten(string s, int maxSize)
        {
            if(s.Length <= maxSize) return s;
            // The result is exactly maxSize long: maxSize-3 leading characters plus "..."; for
            // example ("abcdefgh", 6) gives "abc...".
            return s.Substring(0, maxSize-3) + "...";
        }

        /// <summary>
        /// If s is longer that maxSize, returns the first maxSize characters with a "..." prepended.
        /// </summary>
        public static string ShortenHead(string s, int maxSize)
        {
            if(s.Length <= maxSize) return s;
            // Keeps the last maxSize-3 characters after the "...", so ("abcdefgh", 6) gives
            // "...fgh" and the result is maxSize long.
            return "..." + s.Substring(s.Length-maxSize+3, maxSize-3);
        }

        /// <summary>
        /// Takes a substring with a rolling window, wrapping around the end of the text.
        /// </summary>
        public static string RollingWindow(string text, int index, int len)
        {
            if(text.Length == 0) return "";
            var combined = "";
            // Indices wrap with modulo, so len may exceed the text length: ("abc", 2, 4) yields
            // "cabc".
            for(var i = index; i < index+len; ++i) {
                combined += text[i % text.Length].ToString();
            }
            return combined;
        }

        /// <summary>
        /// replaces in a text [key] with the result of evaluating the method.
        /// </summary>
        public static string ReplaceVariablesInString(string text, Func<string, System.Text.RegularExpressions.Match, string> replaceMethod)
        {
            string replacedText = text;
            // Captures the text between a '[' and the next ']' as the variable name, so names
            // cannot contain ']'.
            var regex = new System.Text.RegularExpressions.Regex(@"\[([^\]]+)\]", System.Text.RegularExpressions.RegexOptions.Multiline);
            var matches = regex.Matches(text);
            string varName, replacedVariableText;

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                varName = match.Groups[1].Value;
                replacedVariableText = replaceMethod(varName, match);

                // Replace swaps every occurrence of the same [name] at once, so later matches of a
                // repeated name find nothing left to replace, although replaceMethod is still
                // called for them.
                replacedText = replacedText.Replace("[" + varName + "]", replacedVariableText);
            }

            return replacedText;
        }

        /// <summary>
        /// keyValueParam alternates keys and values, and keys are compared by ToString; unknown
        /// names and null values become "", so ("Hi [who] [x]", "who", "Bo") gives "Hi Bo ".
        /// </summary>
        public static string ReplaceVariablesInString(string text, params object[] keyValueParam)
        {
            var param_count = keyValueParam.Length;
            return ReplaceVariablesInString(text, (key, match) => {
                for(var i = 0; i < param_count; i += 2) {
                    var param_key = keyValueParam[i];
                    var param_value = keyValueParam[i+1];

                    if(param_key != null && param_key.ToString() == key) {
                        if(param_value == null) return "";

                        return param_value.ToString();
                    }
                }

                return "";
            });
        }

        /// <summary>
        /// Creates a random string with a given prefix
        /// return string with format "<prefix><number>"
        /// </summary>
        public static string Random(string prefix)
        {
            var rnd = new System.Random();
            return prefix + System.Math.Floor(rnd.Next()*1000000f);
        }
        
        /// <summary>
        /// Returns the first word, i.e. everthing before a space.
        /// Also, returns the entire string if no space found.
        /// </summary>
        public static string GetFirstWord(string s)
        {
            // Returns everything before the first space, which is "" when the string starts with a
            // space; a string without spaces comes back whole.
            if(!s.Contains(" ")) return s;

            for(var i = 0; i < s.Length; ++i) {
                if(s[i] == ' ') return s.Substring(0, i);
            }

            return "";
        }

        /// <summary>
        /// Parses comma-separated entries with optional bracketed parameters: "sword
        /// [color=red|big], shield" yields Text "sword" with Parameters {color: red, big: null},
        /// then Text "shield" with Parameters left null. Entries are split on commas first, so
        /// parameter values cannot hold commas.
        /// </summary>
        public static System.Collections.Generic.List<SplitWithParametersEntry> CannonicalSplitWithParameters(string text)
        {
            try {
                if(!string.IsNullOrEmpty(text)) {
                    var _entries = new System.Collections.Generic.List<SplitWithParametersEntry>();

                    foreach(var part in CannonicalSplit(text)) {
                        var entry = new SplitWithParametersEntry();
                        _entries.Add(entry);

                        // Parse Color and text
                        var text_part = part;
                        string params_part = null;

                        // Check for Parameters
                        if(part.Contains("[")) {
                            text_part = part.Substring(0, part.IndexOf("[")).Trim();
                            // Takes everything from the first '[' to the end and strips brackets
                            // at both ends; the parameters inside are separated by '|'.
                            params_part = part.Substring(part.IndexOf("[")).Trim('[', ']').Trim();
                        }

                        if(params_part != null) {
                            var parameters = CannonicalSplit(params_part, '|');
                            var dic = new System.Collections.Generic.Dictionary<string, string>();
                            entry.Text = text_part;
                            entry.Parameters = dic;
                            foreach(var param in parameters) {
                                if(param.Contains("=")) {
                                    var paramParts = CannonicalSplit(param, '=');
                                    // Keys and values are trimmed and a repeated key keeps its
                                    // last value; "a=" leaves no value part, so the index fails
                                    // and the error is rethrown as a FormatException below.
                                    dic[paramParts[0]] = paramParts[1];
                                } else {
                                    dic[param] = null;
                                }
                            }
                        } else {
                            entry.Text = text_part;
                        }
                    }

                    return _entries;
                } else {
                    return new System.Collections.Generic.List<SplitWithParametersEntry>();
                }
            }
            catch(System.Exception e) {
                // Any failure inside the parse is rethrown as a FormatException carrying the input
                // text and the inner message.
                throw new System.FormatException("invalid extended string: " + (text != null ? text : "") + " / " + e.Message);
            }
        }


        public static bool IsInt(string s)
        {
            int _;
            return int.TryParse(s, out _);
        }

        public static bool IsFloat(string s)
        {
            float _;
            return float.TryParse(s, out _);
        }


        /// <summary>
        /// Checks type against each case in order. String, the numeric types and bool treat a null
        /// val as "", "0" or "false". Numbers parse with the invariant culture, so "1.5" reads the
        /// same under every locale. Arrays, lists and Nullable recurse on their element type with
        /// doSpecialStringReplacements forced on.
        /// </summary>
        public static object ParseString(Type type, string val, bool doSpecialStringReplacements = true)
        {
            if (type == typeof(string))
            {
                string newVal = val ?? "";
                if(doSpecialStringReplacements)
                    newVal = newVal.Replace("\\n", "\n");
                return newVal;
            }
            else if (type == typeof(ScalingNumber))
            {
                return ScalingNumber.FromString(val);
            }
            else if (type == typeof(short))
            {
                return short.Parse(val ?? "0", global::System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type == typeof(byte))
            {
                return byte.Parse(val ?? "0", global::System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type == typeof(int))
            {
                return int.Parse(val ?? "0", global::System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type == typeof(long))
            {
                return long.Parse(val ?? "0", global::System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type == typeof(float))
            {
                return float.Parse(val ?? "0", global::System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type == typeof(double))
            {
                return double.Parse(val ?? "0", global::System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (type == typeof(global::SelleMex.Data.Scripting.Value) ||
                     type == typeof(global::SelleMex.Data.Scripting.ValueFloat) ||
                     type == typeof(global::SelleMex.Data.Scripting.ValueBoolean) ||
                     type == typeof(global::SelleMex.Data.Scripting.ValueInteger) ||
                     type == typeof(global::SelleMex.Data.Scripting.ValueString))
            {
                return global::SelleMex.Data.Scripting.Value.FromAnyString(val);
            }
            else if (type.IsEnum)
            {
                // Enum.Parse is case-sensitive here and accepts a member name or a numeric string;
                // a null val throws.
                return Enum.Parse(type, val);
            }
            else if (type == typeof(bool))
            {
                return bool.Parse(val ?? "false");
            }
            else if (type == typeof(global::SelleMex.Data.Core.Vec2))
            {
                // Vec2 and Rect2 accept '|' or ',' between components, so "1|2" and "1, 2" both
                // give (1, 2); blank pieces are dropped before indexing.
                var parts = val.Split(new char[] { '|', ',' })
                    .Where(it => !IsNullOrWhiteSpace(it))
                    .Select(it => it.Trim()).ToArray();
                return new global::SelleMex.Data.Core.Vec2(float.Parse(parts[0], global::System.Globalization.CultureInfo.InvariantCulture),
                                                  float.Parse(parts[1], global::System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (type == typeof(global::SelleMex.Data.Core.Rect2))
            {
                var parts = val.Split(new char[] { '|', ',' })
                    .Where(it => !IsNullOrWhiteSpace(it))
                    .Select(it => it.Trim()).ToArray();
                return new global::SelleMex.Data.Core.Rect2(float.Parse(parts[0], global::System.Globalization.CultureInfo.InvariantCulture),
                                                  float.Parse(parts[1], global::System.Globalization.CultureInfo.InvariantCulture),
                                                  float.Parse(parts[2], global::System.Globalization.CultureInfo.InvariantCulture),
                                                  float.Parse(parts[3], global::System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (type == typeof(global::SelleMex.Data.Core.Vec3))
            {
                // Vec3 components are split on ',' only.
                var parts = val.Split(new char[] { ',' })
                    .Where(it => !IsNullOrWhiteSpace(it))
                    .Select(it => it.Trim()).ToArray();
                return new global::SelleMex.Data.Core.Vec3(float.Parse(parts[0], global::System.Globalization.CultureInfo.InvariantCulture),
                                                  float.Parse(parts[1], global::System.Globalization.CultureInfo.InvariantCulture),
                                                  float.Parse(parts[2], global::System.Globalization.CultureInfo.InvariantCulture));
            }
            else if (type.IsArray)
            {
                // Elements are split on ',' and parsed one by one, so "1, 2,,3" read as int[]
                // gives [1, 2, 3].
                var parts = val.Split(new char[] { ',' })
                    .Where(it => !IsNullOrWhiteSpace(it))
                    .Select(it => it.Trim()).ToArray();
                var elemType = type.GetElementType();

                var array = System.Array.CreateInstance(elemType, parts.Length);
                for (int i = 0; i < array.Length; ++i)
                    array.SetValue(ParseString(elemType, parts[i], true), i);
                return array;
            }
            else if(TypeUtil.IsGenericList(type))
            {
                var parts = val.Split(new char[] { ',' })
                    .Where(it => !IsNullOrWhiteSpace(it))
                    .Select(it => it.Trim()).ToArray();

                var list = Activator.CreateInstance(type) as System.Collections.IList;
                var elemType = type.GetGenericArguments()[0];
                foreach(var part in parts)
                    list.Add(ParseString(elemType, part, true));
                return list;
            }
            else if(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                // Both a null val and "null" in any letter case produce null; anything else parses
                // as the underlying type.
                if(val == null || val.ToLower() == "null") return null;
                return ParseString(Nullable.GetUnderlyingType(type), val, true);
            }
            else
            {
                throw new global::System.FormatException(String.Format("string {0} is not of type {1}", val, type));
            }
        }

        /// <summary>
        /// Works like string.IsNullOrWhiteSpace, built from Trim and IsNullOrEmpty.
        /// </summary>
        static bool IsNullOrWhiteSpace(string s)
        {
            return string.IsNullOrEmpty(s != null ? s.Trim() : s);
        }

        public static string HumanReadableFloat(float f)
        {
            // NaN and both infinities print as "".
            if (float.IsInfinity(f) || float.IsNaN(f) || float.IsNegativeInfinity(f) || float.IsPositiveInfinity(f))
                return "";

            // Any fraction, negative too, prints with one decimal: -1.5 prints as "-1.5" and 1.25
            // prints as "1.3".
            bool isFloat = f - (float)global::System.Math.Truncate(f) != 0;
            // Whole numbers print without a decimal point, so 3f gives "3" and -2f gives "-2".
            if (isFloat)
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0}", f);
            else
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.}", f);
        }

        public static string ReadableList(System.Collections.Generic.IEnumerable<string> list)
        {
            // A null list gives "<null>" while an empty one gives ""; null elements append
            // nothing.
            if (list == null)
                return "<null>";

            var str = new System.Text.StringBuilder();
            var first = true;
            foreach (var e in list)
            {
                if (!first)
                    str.Append(", ");
                str.Append(e);
                first = false;
            }
            return str.ToString();
        }

        /// <summary>
        /// Splits on splitChar while honouring quoted fields. Once a quote opens, any characters
        /// before it in the field are discarded, characters after the closing quote are ignored
        /// until the next separator, and the quoted content keeps its spaces. Unquoted fields are
        /// trimmed. For a, "b,c" x, d the result is a, b,c and d, and a trailing separator adds an
        /// empty last field.
        /// </summary>
        public static string[] CannonicalSplitQuoted(string s, char splitChar = ',', char quoteChar = '\"', char escapeChar = '\\')
        {
            if (s == null || s.Length == 0)
                return new string[0];

            bool quoted = false;
            bool quotedBefore = false;
            var current = new System.Text.StringBuilder();
            var words = new System.Collections.Generic.List<string>();

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (quoted)
                {
                    if (c == quoteChar)
                    {
                        quoted = false;
                    }
                    else if (c == escapeChar)
                    {
                        // Inside quotes the escape character takes the next character literally,
                        // except n and r, which become newline and carriage return.
                        i++;
                        c = s[i];
                        if (c == 'n')
                            current.Append('\n');
                        else if (c == 'r')
                            current.Append('\r');
                        else
                            current.Append(c);

                    }
                    else
                        current.Append(c);
                }
                else if (c == quoteChar)
                {
                    current = new System.Text.StringBuilder();
                    quoted = true;
                    quotedBefore = true;
                }
                else if (c == splitChar)
                {
                    if(quotedBefore)
                        words.Add(current.ToString());
                    else
                        words.Add(current.ToString().Trim());
                    current = new System.Text.StringBuilder();
                    quotedBefore = false;
                }
                else if(!quotedBefore)
                {
                    current.Append(c);
                }
            }

            if(quotedBefore)
                words.Add(current.ToString());
            else
                words.Add(current.ToString().Trim());

            return words.ToArray();
        }

        #region Enums / Lines
        /// <summary>
        /// Lines are produced lazily, so nothing runs until the caller enumerates the result.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> EnumNonEmptyLines(string content, params char[] commentLines)
        {
            // Splitting on line feed alone still handles CRLF text, because the Trim on each line
            // removes the carriage return.
            foreach (var part in content.Trim().Split((char)0x0A))
            {
                string lineContent = part.Trim();
                if (string.IsNullOrEmpty(lineContent))
                    continue; // skip empty lines

                // Only the first non-blank character of a line is tested against commentLines, so
                // with '#' the line "  # x" is skipped but "x # y" is kept.
                if (commentLines != null && commentLines.Length > 0 && commentLines.Contains(lineContent[0]))
                    continue; // comment line

                yield return lineContent;
            }
        }
        #endregion


        /// <summary>
        /// Computes edit distance with a full (n+1)x(m+1) table, where d[i,j] is the fewest
        /// single-character inserts, deletes or substitutions that turn the first i characters of s
        /// into the first j of t; "kitten" to "sitting" gives 3. The comparison is case-sensitive.
        /// </summary>
        public static int MatchLevenshtein(string s, string t)
        {
            int n = s.Length;
            int m = t.Length;
            int[,] d = new int[n + 1, m + 1];

            // Step 1
            if (n == 0)
                return m;

            if (m == 0)
                return n;

            // Step 2
            for (int i = 0; i <= n; d[i, 0] = i++)
            {
            }

            // Together with the loop above, fills the first column and row with 0..n and 0..m, the
            // cost of building from or to an empty string.
            for (int j = 0; j <= m; d[0, j] = j++)
            {
            }

            // Step 3
            for (int i = 1; i <= n; i++)
            {
                //Step 4
                for (int j = 1; j <= m; j++)
                {
                    // Step 5
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;

                    // Step 6
                    d[i, j] = System.Math.Min(
                        System.Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1),
                        d[i - 1, j - 1] + cost);
                }
            }
            // Step 7
            return d[n, m];
        }

        /// <summary>
        /// A null or empty filter matches everything; otherwise the filter is split on single
        /// spaces, and the empty pieces left by repeated spaces match any string.
        /// </summary>
        public static bool MatchesLoose(string s, string filterText)
        {
            if (!string.IsNullOrEmpty(filterText))
            {
                var parts = filterText.Split(' ');
                return MatchesLoose(s, 0, parts);
            }
            return true;
        }

        public static string UrlEncode(string text)
        {
            return UnityEngine.WWW.EscapeURL(text);
        }

        public static string UUID()
        {
            return System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Result item of CannonicalSplitWithParameters; Parameters stays null when an entry had no
        /// brackets, and a key without '=' maps to null.
        /// </summary>
        public class SplitWithParametersEntry
        {
            public string Text;
            public System.Collections.Generic.Dictionary<string, string> Parameters;
        }
    }

    public static class TypeUtil
    {
        /// <summary>
        /// Remembers the answer for each Type for the life of the process; entries are never
        /// removed.
        /// </summary>
        static System.Collections.Generic.Dictionary<Type, bool> _IsGenericDictionary_cache = new System.Collections.Generic.Dictionary<Type, bool>();
        /// <summary>
        /// Accepts a type that is IList&lt;&gt; itself or that implements it, which includes
        /// List&lt;T&gt; and arrays; unlike IsGenericDictionary, the result is not cached.
        /// </summary>
        public static bool IsGenericList(Type type)
        {
            if (type == null)
                throw new System.ArgumentNullException("type");

            Predicate<Type> interfaceTest = i => i.IsGenericType
                && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IList<>);
            return interfaceTest(type) || type.GetInterfaces().Any(i => interfaceTest(i));

        }

        public static bool IsGenericDictionary(Type type)
        {
            if (type == null)
                throw new System.ArgumentNullException("type");

            bool result = false;
            // Answers from the cache when this type was seen before; otherwise it runs the same
            // interface test as IsGenericList, against IDictionary<,>, and stores the result.
            if (_IsGenericDictionary_cache.TryGetValue(type, out result))
                return result;

            Predicate<Type> interfaceTest = i => i.IsGenericType
                && i.GetGenericTypeDefinition() == typeof(System.Collections.Generic.IDictionary<,>);
            result = interfaceTest(type) || type.GetInterfaces().Any(i => interfaceTest(i));
            _IsGenericDictionary_cache[type] = result;
            return result;
        }
    }
}
