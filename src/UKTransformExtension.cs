/*
 * Puts a transform back to parent-relative defaults: zero local position, unit local scale and
 * identity local rotation.
 */
using UnityEngine;

/// <summary>
/// transform メソッドを拡張するクラス
/// </summary>
public static class UKTransformExtension
{
    /// <summary>
    /// localposition,localscale,localrotationをリセット
    /// </summary>
    public static void ResetTransformLocal(this Transform transform)
    {
        transform.localPosition = Vector3.zero;
        transform.localScale = Vector3.one;
        transform.localRotation = Quaternion.identity;
    }
}
