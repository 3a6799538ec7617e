/*
 * Tests whether a point lies in a polygon, finds its winding order, and transforms or bounds its
 * vertices; a polygon is a Vec2 sequence closed by an implied edge from the last vertex back to
 * the first. The simple-polygon tests count a winding number, so either vertex order works, while
 * the convex test first finds the order with IsPolygonCW and then checks the point against each
 * edge's outward normal. Null input or fewer than three vertices contains nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelleMex.Data.Core {
    public static class PolygonUtils {

        public static bool IsPolygonCW(Vec2[] polygon) {
            // Sums (dx)*(y sum) over every edge, the closing one included; the total is positive
            // for clockwise order with y up: (0,0),(0,1),(1,1),(1,0) sums to 2. Zero-area input
            // sums to 0 and reports false.
            float sum = 0;
            for(int i = 0; i < polygon.Length; i++) {
                var a = polygon[(i + 0) % polygon.Length];
                var b = polygon[(i + 1) % polygon.Length];
                sum += (b.X - a.X) * (b.Y + a.Y);
            }
            return sum > 0;
        }

        /// <summary>
        /// Twice the signed area of triangle P0,P1,P2: positive when P2 lies left of the line from
        /// P0 to P1, negative when right, zero when collinear.
        /// </summary>
        static float isLeft(Vec2 P0, Vec2 P1, Vec2 P2) {
            return (P1.X - P0.X) * (P2.Y - P0.Y) - (P2.X - P0.X) * (P1.Y - P0.Y);
        }

        public static bool IsInsideSimplePolygon(Vec2 point, Vec2[] simplePolygon) {
            if (simplePolygon == null || simplePolygon.Length < 3) return false;
            int wn = 0;
            var n = simplePolygon.Length;
            for(int i = 0; i < n; i++) {
                var a = simplePolygon[(i + 0) % n];
                var b = simplePolygon[(i + 1) % n];
                // The half-open test a.Y <= point.Y < b.Y counts each edge crossing the horizontal
                // through point once, +1 going up with point on its left and -1 going down with
                // point on its right, so a vertex at point.Y is not counted twice.
                if (a.Y <= point.Y) {
                    if (b.Y > point.Y && isLeft(a, b, point) > 0) wn++;
                } else {
                    if (b.Y <= point.Y && isLeft(a, b, point) < 0) wn--;
                }
            }
            return wn != 0;
        }

        /// <summary>
        /// Scales about the origin, then rotates by the negated angle because RotateDeg turns
        /// counterclockwise: (1,0) at 90 degrees clockwise becomes about (0,-1).
        /// </summary>
        public static Vec2[] RotateAndScale(float rotationInDegCW, Vec2 scale, IEnumerable<Vec2> simplePolygon) {
            return simplePolygon
                .Select(it => it.Scale(scale.X, scale.Y).RotateDeg(-rotationInDegCW))
                .ToArray();
        }

        public static bool IsInsideSimplePolygon(Vec2 point, List<Vec2> simplePolygon) {
            if (simplePolygon == null || simplePolygon.Count < 3) return false;
            int wn = 0;
            var n = simplePolygon.Count;
            for(int i = 0; i < n; i++) {
                var a = simplePolygon[(i + 0) % n];
                var b = simplePolygon[(i + 1) % n];
                if (a.Y <= point.Y) {
                    if (b.Y > point.Y && isLeft(a, b, point) > 0) wn++;
                } else {
                    if (b.Y <= point.Y && isLeft(a, b, point) < 0) wn--;
                }
            }
            return wn != 0;
        }

        public static bool IsInsideConvexPolygon(Vec2 point, Vec2[] convexPolygon) {
            if (convexPolygon == null || convexPolygon.Length < 3) return false;
            var isClockwise = IsPolygonCW(convexPolygon);
            for(int i = 0; i < convexPolygon.Length; i++) {
                var p0 = convexPolygon[(i + 0) % convexPolygon.Length];
                var p1 = convexPolygon[(i + 1) % convexPolygon.Length];
                // Reversing the edge for clockwise input makes CalculateNormal, a 90 degree
                // clockwise turn, point outward in both windings; a positive dot means outside,
                // and points on an edge (dot 0) count as inside.
                var p01 = isClockwise ? p0 - p1 : p1 - p0;
                var dot = Vec2.Dot(point - p0, p01.CalculateNormal());
                if(dot > 0) return false;
            }
            return true;
        }

        static bool IsInsideConvexPolygon_isLeft(Vec2 a, Vec2 b, Vec2 point) {
            return ((b.X - a.X) * (point.Y - a.Y) - (point.X - a.X) * (b.Y - a.Y)) > 0;
        }

        public static Rect2 AABBOfConvexPolygon(Vec2[] convexPolygon) {
            if (convexPolygon == null || convexPolygon.Length < 1) throw new ArgumentException("convex polygon does not contain points");
            // Starts as a zero-size rectangle at the first vertex and grows to cover each vertex;
            // nothing in the loop needs convexity.
            var rv = new Rect2(convexPolygon[0], Vec2.Zero);
            foreach(var it in convexPolygon) {
                rv.ExpandTo(it);
            }
            return rv;
        }

    }
}
