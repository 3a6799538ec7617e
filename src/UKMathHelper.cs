using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Small geometry helpers of the Unity kit.
/// </summary>
public static class UKMathHelper
{
    /// <summary>
    /// The element at index taken modulo the count, so -1 is the last and Count the first.
    /// </summary>
    public static T GetWrapped<T>(this List<T> list, int index)
    {
        int count = list.Count;
        return list[((index % count) + count) % count];
    }

    /// <summary>
    /// Maps value linearly from [fromMin, fromMax] to [toMin, toMax] (no clamping).
    /// </summary>
    public static float MapIntoRange(float value, float fromMin, float fromMax, float toMin, float toMax)
    {
        return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
    }

    /// <summary>
    /// Crossing point of the lines through a0-a1 and b0-b1; null when parallel or, with
    /// segmentsOnly, when the crossing lies outside either segment.
    /// </summary>
    public static Vector2? IntersectLines(Vector2 a0, Vector2 a1, Vector2 b0, Vector2 b1, bool segmentsOnly)
    {
        Vector2 da = a1 - a0;
        Vector2 db = b1 - b0;
        float denominator = da.x * db.y - da.y * db.x;
        if (denominator == 0)
        {
            return null;
        }
        Vector2 ab = b0 - a0;
        float t = (ab.x * db.y - ab.y * db.x) / denominator;
        float u = (ab.x * da.y - ab.y * da.x) / denominator;
        if (segmentsOnly && (t < 0 || t > 1 || u < 0 || u > 1))
        {
            return null;
        }
        return a0 + da * t;
    }

    public static float MinDistanceToLineSegment(Vector2 lineStart, Vector2 lineEnd, Vector2 point)
    {
        Vector2 line = lineEnd - lineStart;
        float lengthSquared = Vector2.Dot(line, line);
        if (lengthSquared == 0)
        {
            return Vector2.Distance(lineStart, point);
        }
        float t = Mathf.Clamp01(Vector2.Dot(point - lineStart, line) / lengthSquared);
        return Vector2.Distance(lineStart + line * t, point);
    }
}
