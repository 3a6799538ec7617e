using SelleMex.Data.Core;
using UnityEngine;

/// <summary>
/// Conversions between the game's data types and Unity's.
/// </summary>
public static class UKConversionExtension
{
    public static Color ToColor(this Col4 col)
    {
        return new Color(col.R, col.G, col.B, col.A);
    }

    public static Vector3 ToVector3(this Vec2 v)
    {
        return new Vector3(v.X, v.Y, 0);
    }

    /// <summary>
    /// The same colour with alpha a.
    /// </summary>
    public static Color SetA(this Color col, float a)
    {
        return new Color(col.r, col.g, col.b, a);
    }
}
