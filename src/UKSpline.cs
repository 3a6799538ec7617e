using UnityEngine;

/// <summary>
/// Spline interpolation of the Unity kit.
/// </summary>
public static class UKSpline
{
    /// <summary>
    /// Cubic Hermite curve from p1 (t = 0) to p2 (t = 1); the tangents at p1 and p2 are taken
    /// from their neighbours p0 and p3 (Catmull-Rom).
    /// </summary>
    public static Vector3 HermiteInterpolate(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;
        Vector3 m1 = (p2 - p0) * 0.5f;
        Vector3 m2 = (p3 - p1) * 0.5f;
        return p1 * (2 * t3 - 3 * t2 + 1) + m1 * (t3 - 2 * t2 + t) + p2 * (-2 * t3 + 3 * t2) + m2 * (t3 - t2);
    }
}
