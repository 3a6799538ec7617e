/*
 * Stores time-stamped points, each with a payload, in ascending time order and returns a
 * Hermite-spline position for any time. AddPointInTime appends or uses a binary search to insert.
 * GetPointAt returns the end points for times outside the stored range and otherwise interpolates
 * between the bracketing pair using four neighbouring points. SafeRemovePointsBefore trims old
 * points from the front, and OnDrawGizmos draws the same curve in segments with a sphere per
 * point. All members share the one sorted points list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// UKHermitePathAndTime
/// 離散した時刻毎のポイントを補間して、時刻と対応するポイントを取り出す
/// </summary>
public class UKHermitePathAndTime<T>
{
    /// <summary>
    /// One sample: its time, its position, and a payload of type T that the interpolation never
    /// reads.
    /// </summary>
    public struct PointInTime
    {
        public float Time;
        public Vector3 Point;
        public T Param;
    }

    public IEnumerable<PointInTime> EnumPoints()
    {
        foreach (PointInTime p in points)
            yield return p;
    }

    /// <summary>
    /// Kept in ascending Time order by AddPointInTime; the binary search and every lookup depend on
    /// that order.
    /// </summary>
    private List<PointInTime> points = new List<PointInTime>();

    public void AddPointInTime(float time, Vector3 point, T param)
    {
        // Appending is the fast path when the new time is later than the last; an equal or earlier
        // time goes through the search so the order is kept.
        if (points.Count == 0 || points[points.Count - 1].Time < time)
        {
            points.Add(new PointInTime() { Time = time, Point = point, Param = param});
        }
        else
        {
            // 挿入位置を探す
            int index = FindIndexOfBiggestTimeLowerThan(time);
            // Inserting after the found index puts the new point after the latest time not above
            // it; a time below the first stored time makes the search throw instead.
            points.Insert(index + 1, new PointInTime() { Time = time, Point = point, Param = param });
        }
    }

    private PointInTime GetClampedAtIndex(int i)
    {
        // Clamping lets the search read index mid + 1 at the end of the list, where it gets the
        // last point again.
        return points[Mathf.Clamp(i , 0, points.Count - 1)];
    }

    /// <summary>
    /// time以下の最大timeを探す。見つからない時は、indexoutrangeexceptionを飛ばす
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    private int FindIndexOfBiggestTimeLowerThan(float time)
    {
        // ちゃんと補間できない時はExceptionを飛ばす
        if (points.Count == 0)
            throw new IndexOutOfRangeException();

        if (points[points.Count - 1].Time < time)
            // 全部の時間が時間経過より小さいなら、薄すぐそれが答え
            return points.Count - 1;

        // 二分探索で探す
        int low = 0;
        int high = points.Count - 1;

        while (high >= low)
        {
            int mid = (low + high) / 2;
            PointInTime prev = GetClampedAtIndex(mid);
            PointInTime next = GetClampedAtIndex(mid + 1);

            // Example with times 0, 1, 2, 3 and time 1.5: mid is 1, and prev 1 and next 2 bracket
            // the time, so 1 is returned.
            if (prev.Time <= time && next.Time >= time)
            {
                return mid;
            }
            else if (points[mid].Time < time)
            {
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        throw new IndexOutOfRangeException();
    }

    /// <summary>
    /// 最後のtimeを越えて場合、最後のポイントを返す
    /// 最初のtimeより前場合、最初のポイントを返す
    /// 配列にアクセスしない
    /// </summary>
    /// <param name="time"></param>
    /// <returns></returns>
    public Vector3 GetPointAt(float time)
    {
        if (points.Count == 0)
            throw new IndexOutOfRangeException();

        if (points.Count == 1)
            return points[0].Point;

        if (time <= points[0].Time)
            return points[0].Point;

        if (time >= points[points.Count - 1].Time)
            return points[points.Count - 1].Point;


        // 指定した時間の前のポイントインデックスを探す
        int i0 = FindIndexOfBiggestTimeLowerThan(time);
        int i1 = i0 + 1;

        // Time is rescaled against the bracketing pair's times into the range 0 to 1, the
        // parameter the Hermite call takes.
        float mapped = UKMathHelper.MapIntoRange(time, points[i0].Time, points[i1].Time, 0.0f, 1.0f);

        // Outer neighbours are clamped, so the first and last segments reuse their end point as
        // the missing neighbour.
        Vector3 p0 = points[Mathf.Clamp(i0 - 1, 0, points.Count - 1)].Point;
        Vector3 p1 = points[i0].Point;
        Vector3 p2 = points[i1].Point;
        Vector3 p3 = points[Mathf.Clamp(i1 + 1, 0, points.Count - 1)].Point;

        return UKSpline.HermiteInterpolate(p0, p1, p2, p3, mapped);
    }

    /// <summary>
    /// timeが含む範囲の中に、最低でも４つ以上のPointInTimeが含まれた状態で
    /// 残して、指定した時間より前のポイントを削除する
    /// できるだけ大きな時刻を含むPointInTimeを削除し損ねたものにする
    /// </summary>
    public void SafeRemovePointsBefore(float time)
    {
        // 最低でも4つは残す<= !!

        while (points.Count > 5 && points[1].Time < time)
        {
            // Point 0 goes only while point 1 is also earlier than time, so the latest point
            // before time stays. Example: with times 0 to 6 and time 2.5, points 0 and 1 are
            // removed and 2 to 6 remain, and the count never drops below five.
            points.RemoveAt(0);
        }
    }


    public float TimeBegin
    {
        get 
        {
            // With no points the list indexer throws here, as it does in TimeEnd.
            return points[0].Time;
        }
    }
    public float TimeEnd
    {
        get
        {
            return points[points.Count - 1].Time;
        }
    }



    #region Draw

    private void OnDrawGizmosStep(int i0, int i1, int i2, int i3, int steps)
    {
        // clamp
        int count = points.Count;
        i0 = Mathf.Clamp(i0, 0, count - 1);
        i1 = Mathf.Clamp(i1, 0, count - 1);
        i2 = Mathf.Clamp(i2, 0, count - 1);
        i3 = Mathf.Clamp(i3, 0, count - 1);

        // Draws the segment from i1 to i2 as steps straight lines between successive samples of
        // the same spline GetPointAt uses.
        for (int i = 1; i <= steps; i++)
        {
            float t0 = UKMathHelper.MapIntoRange(i - 1, 0, steps, 0.0f, 1.0f);
            float t1 = UKMathHelper.MapIntoRange(i, 0, steps, 0.0f, 1.0f);

            Vector3 p0 = UKSpline.HermiteInterpolate(points[i0].Point, points[i1].Point, points[i2].Point, points[i3].Point, t0);
            Vector3 p1 = UKSpline.HermiteInterpolate(points[i0].Point, points[i1].Point, points[i2].Point, points[i3].Point, t1);

            Gizmos.DrawLine(p0, p1);

        }
    }

    public void OnDrawGizmos(int steps, float radius, Color lineColor, Color textColor)
    {
        if (points == null || points.Count < 2)
            return;

        // One color is set for both the curve lines and the spheres.
        Gizmos.color = lineColor;
        for (int i = 0; i < points.Count; i++)
        {
            // For the last i, indices i + 1 and i + 2 clamp to the last point.
            OnDrawGizmosStep(i - 1, i, i + 1, i + 2, steps);

            // 点は球で書いておく
            Gizmos.DrawSphere(points[i].Point, radius);
        }
    }
    #endregion
}
