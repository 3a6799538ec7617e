// Stand-in for Farseer Physics 3.3-3.5 collision: AABB, Shape (circle and polygon kept internal) and their geometry.
using System;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Collision
{
    public struct AABB
    {
        public Vector2 LowerBound;
        public Vector2 UpperBound;

        public AABB(Vector2 min, Vector2 max) { LowerBound = min; UpperBound = max; }

        public AABB(Vector2 center, float width, float height)
        {
            LowerBound = center - new Vector2(width / 2, height / 2);
            UpperBound = center + new Vector2(width / 2, height / 2);
        }

        public Vector2 Center { get { return (LowerBound + UpperBound) * 0.5f; } }
        public Vector2 Extents { get { return (UpperBound - LowerBound) * 0.5f; } }

        internal bool Overlaps(ref AABB o)
        {
            return o.LowerBound.X <= UpperBound.X && o.UpperBound.X >= LowerBound.X
                && o.LowerBound.Y <= UpperBound.Y && o.UpperBound.Y >= LowerBound.Y;
        }
    }

    // A shape placed in world space: a circle (V == null) or a counter-clockwise polygon.
    internal sealed class WorldShape
    {
        internal Vector2 C;
        internal float R;
        internal Vector2[] V;
        internal AABB Box;

        internal bool Contains(Vector2 p)
        {
            if (V == null) return (p - C).LengthSquared() <= R * R;
            bool inside = false;
            for (int i = 0, j = V.Length - 1; i < V.Length; j = i++)
                if ((V[i].Y > p.Y) != (V[j].Y > p.Y) && p.X < (V[j].X - V[i].X) * (p.Y - V[i].Y) / (V[j].Y - V[i].Y) + V[i].X)
                    inside = !inside;
            return inside;
        }

        // Entry point of the segment p1-p2 into the shape (none when p1 is inside), as a fraction of p1-p2.
        internal bool RayCast(Vector2 p1, Vector2 p2, out float fraction, out Vector2 normal)
        {
            Vector2 d = p2 - p1;
            fraction = float.MaxValue;
            normal = Vector2.Zero;
            if (V == null)
            {
                Vector2 s = p1 - C;
                float b = s.LengthSquared() - R * R, c = Vector2.Dot(s, d), rr = d.LengthSquared();
                float sigma = c * c - rr * b;
                if (sigma < 0 || rr < 1e-12f) return false;
                float a = -(c + (float)Math.Sqrt(sigma));
                if (a < 0 || a > rr) return false;
                fraction = a / rr;
                normal = Vector2.Normalize(s + d * fraction);
                return true;
            }
            for (int i = 0; i < V.Length; i++)
            {
                Vector2 e = V[(i + 1) % V.Length] - V[i];
                Vector2 n = new Vector2(e.Y, -e.X);
                float denom = Vector2.Dot(n, d);
                if (denom >= 0) continue;
                float t = Vector2.Dot(n, V[i] - p1) / denom;
                if (t < 0 || t > 1 || t >= fraction) continue;
                float u = Vector2.Dot(p1 + d * t - V[i], e) / e.LengthSquared();
                if (u < 0 || u > 1) continue;
                fraction = t;
                normal = Vector2.Normalize(n);
            }
            return fraction <= 1;
        }

        // True when a and b overlap; push is the smallest move of a that separates them.
        internal static bool Overlap(WorldShape a, WorldShape b, out Vector2 push)
        {
            // Only one push vector comes out of this, where Farseer's narrow phase builds a
            // contact manifold of points and a normal for its solver.
            push = Vector2.Zero;
            if (!a.Box.Overlaps(ref b.Box)) return false;
            if (a.V == null && b.V == null)
            {
                Vector2 d = a.C - b.C;
                float len = d.Length(), r = a.R + b.R;
                if (len >= r) return false;
                push = len > 1e-6f ? d * ((r - len) / len) : new Vector2(r, 0);
                return true;
            }
            if (a.V == null) return CircleVsPolygon(a, b, out push);
            if (b.V == null)
            {
                bool hit = CircleVsPolygon(b, a, out push);
                push = -push;
                return hit;
            }
            // Separating axes of two convex polygons; the axis of least overlap gives the push.
            float best = float.MaxValue;
            foreach (var poly in new[] { a.V, b.V })
                for (int i = 0; i < poly.Length; i++)
                {
                    Vector2 e = poly[(i + 1) % poly.Length] - poly[i];
                    if (e.LengthSquared() < 1e-12f) continue;
                    Vector2 n = Vector2.Normalize(new Vector2(e.Y, -e.X));
                    Project(a.V, n, out float minA, out float maxA);
                    Project(b.V, n, out float minB, out float maxB);
                    float o1 = maxB - minA, o2 = maxA - minB;
                    if (o1 <= 0 || o2 <= 0) return false;
                    if (o1 < best) { best = o1; push = n * o1; }
                    if (o2 < best) { best = o2; push = -n * o2; }
                }
            return true;
        }

        private static void Project(Vector2[] v, Vector2 n, out float min, out float max)
        {
            min = float.MaxValue;
            max = float.MinValue;
            foreach (var p in v) { float d = Vector2.Dot(p, n); min = Math.Min(min, d); max = Math.Max(max, d); }
        }

        private static bool CircleVsPolygon(WorldShape c, WorldShape p, out Vector2 push)
        {
            float bestSq = float.MaxValue;
            Vector2 closest = c.C;
            for (int i = 0; i < p.V.Length; i++)
            {
                Vector2 a = p.V[i], e = p.V[(i + 1) % p.V.Length] - a;
                float t = e.LengthSquared() > 0 ? MathHelper.Clamp(Vector2.Dot(c.C - a, e) / e.LengthSquared(), 0, 1) : 0;
                Vector2 q = a + e * t;
                float dsq = (c.C - q).LengthSquared();
                if (dsq < bestSq) { bestSq = dsq; closest = q; }
            }
            float dist = (float)Math.Sqrt(bestSq);
            push = Vector2.Zero;
            if (p.Contains(c.C))
            {
                push = dist > 1e-6f ? (closest - c.C) * ((dist + c.R) / dist) : new Vector2(c.R, 0);
                return true;
            }
            if (dist >= c.R) return false;
            push = dist > 1e-6f ? (c.C - closest) * ((c.R - dist) / dist) : Vector2.Zero;
            return true;
        }
    }
}

namespace FarseerPhysics.Collision.Shapes
{
    /// <summary>
    /// Unlike Farseer, where CircleShape and PolygonShape are public classes with their own
    /// constructors, the base constructor and both shape classes are internal here, so a fixture
    /// can only get its shape through FixtureFactory.
    /// </summary>
    public abstract class Shape
    {
        internal Shape() { }

        public abstract int ChildCount { get; }
        public abstract void ComputeAABB(ref AABB aabb, ref Transform transform, int childIndex);

        internal abstract float Area { get; }
        internal abstract WorldShape Place(ref Transform transform);
    }

    internal sealed class CircleShape : Shape
    {
        private readonly float radius;
        private readonly Vector2 offset;

        internal CircleShape(float radius, Vector2 offset) { this.radius = radius; this.offset = offset; }

        internal float Radius { get { return radius; } }
        public override int ChildCount { get { return 1; } }
        internal override float Area { get { return MathHelper.Pi * radius * radius; } }

        public override void ComputeAABB(ref AABB aabb, ref Transform transform, int childIndex)
        {
            Vector2 c = transform.Apply(offset), r = new Vector2(radius, radius);
            aabb = new AABB(c - r, c + r);
        }

        internal override WorldShape Place(ref Transform transform)
        {
            var ws = new WorldShape { C = transform.Apply(offset), R = radius };
            ComputeAABB(ref ws.Box, ref transform, 0);
            return ws;
        }
    }

    internal sealed class PolygonShape : Shape
    {
        private readonly Vector2[] vertices;
        private readonly float area;

        internal PolygonShape(Vertices v)
        {
            // Only the vertex count is checked here, while Farseer also expects at most
            // Settings.MaxPolygonVertices corners, a setting this stub does not define.
            if (v.Count < 3) throw new ArgumentException("a polygon needs at least 3 vertices");
            vertices = v.ToArray();
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector2 a = vertices[i], b = vertices[(i + 1) % vertices.Length];
                area += (a.X * b.Y - b.X * a.Y) / 2;
            }
            if (area < 0) { Array.Reverse(vertices); area = -area; }
        }

        public override int ChildCount { get { return 1; } }
        internal override float Area { get { return area; } }

        public override void ComputeAABB(ref AABB aabb, ref Transform transform, int childIndex)
        {
            // The box is the exact bounds of the vertices, while Farseer's polygon box is widened
            // on every side by the polygon's skin radius.
            aabb = Place(ref transform).Box;
        }

        internal override WorldShape Place(ref Transform transform)
        {
            var ws = new WorldShape { V = new Vector2[vertices.Length] };
            Vector2 min = new Vector2(float.MaxValue), max = new Vector2(float.MinValue);
            for (int i = 0; i < vertices.Length; i++)
            {
                ws.V[i] = transform.Apply(vertices[i]);
                min = Vector2.Min(min, ws.V[i]);
                max = Vector2.Max(max, ws.V[i]);
            }
            ws.Box = new AABB(min, max);
            return ws;
        }
    }
}
