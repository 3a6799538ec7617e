/*
 * Tells whether another rectangle lies fully inside this one, with shared edges counting as
 * inside.
 */
using UnityEngine;


public static class UKRectExtension
{
    public static bool ContainsOther(this Rect t, Rect other)
    {
        return t.xMin <= other.xMin && other.xMax <= t.xMax
            && t.yMin <= other.yMin && other.yMax <= t.yMax;
    }
}
