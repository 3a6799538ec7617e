using UnityEngine;

/// <summary>
/// unity playerprefs boolean extension. originally unity playerprefs doesn't support boolean.
/// </summary>
public static class UKPlayerPrefs
{
    /// <summary>
    /// get boolean value from playerprefs. return defaultVal if key is not defined yet.
    /// </summary>
    public static bool GetBool(string key, bool defaultVal)
    {
        if (UnityEngine.PlayerPrefs.HasKey(key))
        {
            // Any nonzero int reads as true, so stored values such as 2 or -1 also count as true.
            return UnityEngine.PlayerPrefs.GetInt(key) != 0;
        }

        return defaultVal;
    }

    /// <summary>
    /// set boolean value to playerprefs.
    /// </summary>
    public static void SetBool(string key, bool val)
    {
        // Stored as 1 or 0 because PlayerPrefs holds only int, float and string.
        UnityEngine.PlayerPrefs.SetInt(key, val ? 1 : 0);
    }
}
