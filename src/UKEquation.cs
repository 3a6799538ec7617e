/*
 * Gives a parabola that is zero at x = 0 and x = width and reaches height at width / 2.
 */
using UnityEngine;
public static class UKEquation
{
    public static float ThrowParable(float height, float width, float x)
    {
        return -4.0f * height / width / width * x * x + (4.0f * height / width) * x;
    }

}
