/*
 * Translates text keys through a static table of TextEntry items and runs the result through
 * registered filters. The _ and __ entry points differ only in whether a missing key raises
 * EvTranslationMissingCallback, and both go through tWithFilterAndCache. That method caches
 * filtered results for calls without arguments and calls Translate every time otherwise. Translate
 * tries an exact entry first, then the first entry whose parameter pattern matches the key, then
 * {{...}} references inside the key, and finally returns the key itself. Texts may embed
 * {{otherKey}} references, which Resolve translates recursively through _.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text;
using log4net;

namespace SelleMex.Utils {
    public static class Tr {

        static readonly ILog log = LogManager.GetLogger(typeof(Tr));

        static Dictionary<string, TextEntry> textMap = new Dictionary<string, TextEntry>();
        /// <summary>
        /// Holds filtered results for argument-free calls only. A result for a missing key is
        /// cached too, so for such calls the missing callback fires once per key until that cache
        /// entry is cleared, and a __ call that fills the entry first stops a later _ call from
        /// firing it.
        /// </summary>
        static Dictionary<string, string> cache = new Dictionary<string, string>();

        public delegate void TranslationChanged(string key, string value);
        public delegate void TranslationMissing(string key);

        public static event TranslationChanged EvTranslationChanged;
        public static event TranslationMissing EvTranslationMissingCallback;

        /// <summary>
        /// When set, Translate replaces every non-empty key with Dork output before any table
        /// lookup, although results already in the cache are still returned.
        /// </summary>
        public static bool IsDorkDork = false;

        static List<Func<string, string>> filters = new List<Func<string, string>>();

        public static void AddFilter(Func<string, string> f) {
            filters.Add(f);
            // Cached results were made with the previous set of filters, so all of them are
            // dropped.
            cache.Clear();
        }

        public static void RemoveFilter(Func<string, string> f) {
            filters.Remove(f);
            cache.Clear();
        }

        class TextEntry {
            public bool HasParameterInText;
            public bool HasParameterInKey;
            public string Key;
            public string Text;
            public string StaticPrefix;
            Regex fuzzyKeyRegex;
            public TextEntry(string key, string text) {
                this.Key = key;
                this.Text = text;
                this.HasParameterInText = Regex.IsMatch(text, @"\{[0-9]+\}");
                this.HasParameterInKey = Regex.IsMatch(key, @"\{[0-9]+\}");
                this.StaticPrefix = Tr.ExtractStaticPrefix(key);

                if (HasParameterInKey) {
                    // Example: the key "Hit {0} for {1}" splits into "Hit ", " for " and "",
                    // giving a pattern that escapes the literal parts and puts (.*) between them.
                    // The pattern is unanchored and greedy, so "Hit a for b for c" captures "a for
                    // b" and "c". Captures are positional, so the digits in the key do not reorder
                    // them.
                    var splittedKey = Regex.Split(key, @"\{[0-9]+\}");
                    if (splittedKey.Length >= 2) {
                        var fuzzyKeySB = new StringBuilder();
                        fuzzyKeySB.Append(Regex.Escape(splittedKey[0]));
                        for (int i = 1; i < splittedKey.Length; i++) {
                            fuzzyKeySB.AppendFormat(@"(.*)", i - 1);
                            fuzzyKeySB.Append(Regex.Escape(splittedKey[i]));
                        }
                        fuzzyKeyRegex = new Regex(fuzzyKeySB.ToString(), RegexOptions.None);
                    }
                }
            }
            public string Replace(object[] args) {
                if (HasParameterInText && args != null && args.Length > 0) {
                    var t = Text;
                    for (var i = 0; i < args.Length; ++i) {
                        // Example: the text "Got {0} of {1}" with args 3 and null becomes "Got 3
                        // of NULL"; extra args are ignored, and unmatched placeholders stay as
                        // written.
                        t = t.Replace("{" + i + "}", args[i] != null ? args[i].ToString() : "NULL");
                    }
                    return Tr.Resolve(t);
                } else {
                    return Tr.Resolve(Text);                    
                }
            }
            public bool MatchesFuzzy(string key) {
                if (HasParameterInKey && fuzzyKeyRegex != null) {
                    return fuzzyKeyRegex.IsMatch(key);
                } else {
                    return key == Text;
                }
            }
            public string ReplaceFuzzy(string key) {
                string ret;
                try {
                    if (HasParameterInKey && fuzzyKeyRegex != null) {
                        var matches = fuzzyKeyRegex.Matches(key);
                        // Throws if the pattern does not match; the catch below then logs the
                        // failure and returns the untranslated key.
                        var args = new string[matches[0].Groups.Count - 1];
                        for (int j = 0; j < args.Length; j++) {
                            args[j] = matches[0].Groups[j + 1].Value;
                        }
                        ret = this.Replace(args);
                    } else {
                        ret = Text;
                    }
                } catch {
                    if (log.IsErrorEnabled) {
                        log.ErrorFormat("failed to translate key {0} text {1}", this.Text, key);
                    }
                    ret = key;
                }
                return ret;
            }
        }

        private static string ExtractStaticPrefix(string text) {
            if (text.Contains("{")) {
                // Example: "Hp {0}" gives "Hp ".
                return text.Split(new[] { '{' }, 2)[0];
            } else {
                return text;
            }
        }

        private static string ApplyFilters(string t) {
            if (t != null) {
                if (filters != null) {
                    for (int i = 0; i < filters.Count; i++) {
                        Func<string, string> f = filters[i];
                        if (f != null) {
                            t = f(t);
                        }
                    }
                }
            }
            return t;
        }

        private static string Resolve(string t) {
            // Example: "Go {{north}}" becomes "Go " followed by the result of _("north"), which is
            // itself cached and filtered; the inner key cannot contain a closing brace.
            if (Regex.IsMatch(t, @"\{\{[^}]+\}\}")) {
                return Regex.Replace(t, @"\{\{[^}]+\}\}", m => {
                    return _(m.Value.TrimStart('{').TrimEnd('}'));
                });
            } else {
                return t;
            }
        }

        public static IEnumerable<UKTuple<string, string>> EnumEntries() {
            // Lazily evaluated, so enumerating reads the live table and pairs each key with its
            // raw text before any replacement.
            return from x in textMap select new UKTuple<string, string>(x.Key, x.Value.Text);
        }

        public static void ClearCache() {
            cache.Clear();
        }
        static public void Clear() {
            cache.Clear();
            textMap.Clear();
        }
        static public void Set(string key, string text) {
            var entry = new TextEntry(key, text);
            textMap[key] = entry;
            // Only the cached result for this exact key is dropped.
            if (cache.ContainsKey(key)) {
                cache.Remove(key);
            }
            if (EvTranslationChanged != null) {
                // Receives the raw text, not its translated form.
                EvTranslationChanged(key, text);
            }
        }
        static public string _(this string key, params object[] args) {
            return tWithFilterAndCache(key, true, args);
        }
        static public string __(string key, params object[] args) {
            return tWithFilterAndCache(key, false, args);
        }

        static string tWithFilterAndCache(string key, bool notifyMissing, params object[] args) {
            // Null and empty keys are returned unchanged, and nothing is cached for them.
            if (string.IsNullOrEmpty(key)) {
                if (log.IsDebugEnabled) {
                    log.DebugFormat("empty translation key");
                }
                return key;
            }

            if (args.Length == 0) {
                string ret = null;
                if (cache.TryGetValue(key, out ret)) {
                    return ret;
                }
                ret = ApplyFilters(Translate(key, notifyMissing, args));
                cache[key] = ret;
                return ret;
            } else {
                return ApplyFilters(Translate(key, notifyMissing, args));
            }
        }

        static string Translate(string key, bool notifyMissing, params object[] args) {
            if (string.IsNullOrEmpty(key)) {
                if (log.IsDebugEnabled) {
                    log.DebugFormat("empty translation key");
                }
                return key;
            }

            if (IsDorkDork) {
                return Dork(key);
            }

            TextEntry entry;
            if (textMap.TryGetValue(key, out entry)) {
                return entry.Replace(args);
            }

            // Dictionary enumeration order decides which entry wins when several match. On this
            // path the passed args are not used; the captures taken from the key fill the
            // placeholders instead.
            foreach (var pair in textMap) {
                if (pair.Value.MatchesFuzzy(key)) {
                    return pair.Value.ReplaceFuzzy(key);
                }
            }

            // A key that only carries {{...}} references is resolved piece by piece and is never
            // reported as missing.
            if (key.Contains("{{")) {
                return Resolve(key);
            }

            if (notifyMissing) {
                if (EvTranslationMissingCallback != null) {
                    EvTranslationMissingCallback(key);
                }
            }

            if (textMap.TryGetValue(key, out entry)) {
                return entry.Replace(args);
            }

            return key;
        }


        private static string Dork(string t) {
            if (string.IsNullOrEmpty(t)) {
                return "%&!";
            }
            // Example: "open the door" becomes "Dork dork dork.".
            string[] words = t.Split(' ');
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < words.Length; i++) {
                if (i > 0) {
                    sb.Append(" ");
                }
                if (i == 0) {
                    sb.Append("Dork");
                } else {
                    sb.Append("dork");
                }
            }
            sb.Append(".");
            return sb.ToString();
        }
    }
}
