using System;

/// <summary>
/// String extension methods
/// </summary>
public static class UKStringExtension
{
    /// <summary>
    /// Counts the amount of a sub strings in a string
    /// </summary>
    /// <param name="s">Source string to scan in</param>
    /// <param name="sub">Sub string to look for</param>
    /// <returns>Found items count</returns>
    public static int CountSubstring(this string s, string sub)
    {
        // A null source counts zero matches.
        if (s == null)
        {
            return 0;
        }

        // else
        int subCnt = 0;
        int index = 0;

        while (true)
        {
            index = s.IndexOf(sub, index);
            if (index < 0)
            {
                break;
            }
            else
            {
                subCnt++;
                // Advancing by one instead of sub.Length counts overlapping matches, so "aaa"
                // holds "aa" twice.
                index++;
            }
        }

        return subCnt;
    }
}
