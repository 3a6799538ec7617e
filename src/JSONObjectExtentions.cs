/*
 * Null-tolerant lookups on a JSONObject that fall back to a caller-given default.
 */
using System;
using System.Globalization;
using Boomlagoon.JSON;

public static class JSONObjectExtentions
{
    /// <summary>
    /// Parses the value's Str as an invariant-culture integer. A null object, a missing key or
    /// unparsable text such as "12.5" or "abc" all give defaultVal.
    /// </summary>
    public static long GetLongFromStrOrDefault(this JSONObject self, String key, long defaultVal)
    {
        if (self != null && self.ContainsKey(key))
        {
            long value = 0;
            if (Int64.TryParse(self.GetValue(key).Str, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            return defaultVal;
        }
        return defaultVal;
    }

    /// <summary>
    /// A null object or a missing key gives defaultVal; otherwise the stored string is returned.
    /// </summary>
    public static string GetStringOrDefault(this JSONObject self, String key, String defaultVal)
    {
        if (self != null && self.ContainsKey(key))
        {
            return self.GetString(key);
        }
        else
        {
            return defaultVal;
        }
    }
}
