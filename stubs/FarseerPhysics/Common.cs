// Stand-in for Farseer Physics 3.3-3.5 common parts: Settings, Transform, Vertices, Triangulate, Controller/Joint.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FarseerPhysics
{
    public static class Settings
    {
        // When set, a step is split so that no dynamic circle moves more than its radius at a time.
        public static bool ContinuousPhysics = true;
    }
}

namespace FarseerPhysics.Controllers
{
    public abstract class Controller
    {
    }
}

namespace FarseerPhysics.Dynamics.Joints
{
    public abstract class Joint
    {
    }
}

namespace FarseerPhysics.Common
{
    public struct Transform
    {
        internal Vector2 Position;
        internal float Angle;

        internal Vector2 Apply(Vector2 v)
        {
            if (Angle == 0) return v + Position;
            float c = (float)Math.Cos(Angle), s = (float)Math.Sin(Angle);
            return new Vector2(c * v.X - s * v.Y + Position.X, s * v.X + c * v.Y + Position.Y);
        }
    }

    public class Vertices : List<Vector2>
    {
        public Vertices() { }

        internal Vertices(IEnumerable<Vector2> points) : base(points) { }
    }
}

namespace FarseerPhysics.Common.Decomposition
{
    public enum TriangulationAlgorithm
    {
        Earclip,
        Delauny,
    }

    public static class Triangulate
    {
        // Both algorithms give the same answer here: a convex polygon comes back whole (counter-clockwise),
        // any other is cut into triangles by ear clipping. Corners within tolerance of collinear are dropped
        // and, with discardAndFixInvalid, parts of area below tolerance too. Throws when nothing is left.
        public static List<Vertices> ConvexPartition(Vertices vertices, TriangulationAlgorithm algorithm, bool discardAndFixInvalid = true, float tolerance = 0.001f)
        {
            if (vertices == null || vertices.Count < 3) throw new ArgumentException("a polygon needs at least 3 vertices");
            var xs = new List<double>();
            var ys = new List<double>();
            foreach (var v in vertices) { xs.Add(v.X); ys.Add(v.Y); }
            var tris = TriangleNet.EarClip.Run(xs, ys, tolerance);

            var ring = new Vertices(vertices);
            double area = 0;
            for (int i = 0; i < ring.Count; i++) area += Cross(ring[i], ring[(i + 1) % ring.Count], Vector2.Zero);
            if (area < 0) ring.Reverse();
            bool convex = true;
            for (int i = 0; i < ring.Count && convex; i++)
                convex = Cross(ring[i], ring[(i + 1) % ring.Count], ring[(i + 2) % ring.Count]) >= -tolerance;

            var result = new List<Vertices>();
            if (convex && tris.Count > 0)
                result.Add(ring);
            else
                foreach (var t in tris)
                {
                    var part = new Vertices { vertices[t[0]], vertices[t[1]], vertices[t[2]] };
                    if (!discardAndFixInvalid || Math.Abs(Cross(part[0], part[1], part[2])) / 2 >= tolerance) result.Add(part);
                }
            if (result.Count == 0) throw new ArgumentException("the polygon has no area to partition");
            return result;
        }

        private static float Cross(Vector2 a, Vector2 b, Vector2 c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }
    }
}
