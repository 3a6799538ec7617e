// Stand-in for Triangle.NET (beta API): triangulates the polygon rings given by the input segments by ear clipping.
using System;
using System.Collections.Generic;
using TriangleNet.Data;
using TriangleNet.Geometry;

namespace TriangleNet.Geometry
{
    public class Point
    {
        internal Point(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }
    }

    public class InputGeometry
    {
        internal readonly List<double> Xs, Ys;
        internal readonly List<int[]> Segments = new List<int[]>();

        public InputGeometry(int capacity) { Xs = new List<double>(capacity); Ys = new List<double>(capacity); }

        public void AddPoint(double x, double y) { Xs.Add(x); Ys.Add(y); }
        public void AddSegment(int p0, int p1) { Segments.Add(new[] { p0, p1 }); }
    }
}

namespace TriangleNet.Data
{
    public class Vertex : Point
    {
        internal Vertex(double x, double y) : base(x, y) { }
    }

    public class Triangle
    {
        private readonly Vertex[] vertices;

        internal Triangle(Vertex a, Vertex b, Vertex c) { vertices = new[] { a, b, c }; }

        public Vertex GetVertex(int index) { return vertices[index]; }
    }
}

namespace TriangleNet
{
    public class Mesh
    {
        public ICollection<Triangle> Triangles { get; } = new List<Triangle>();

        // Each closed chain of segments is one polygon whose interior is covered by counter-clockwise
        // triangles; without segments the points in their given order form the polygon. Holes are not supported.
        public void Triangulate(InputGeometry input)
        {
            // Triangle.NET builds a constrained Delaunay triangulation, and with points alone it
            // covers their convex hull. This stub clips ears instead, so its triangles can have
            // other shapes, and points without segments are taken as one polygon in list order.
            Triangles.Clear();
            var vertices = new List<Vertex>();
            for (int i = 0; i < input.Xs.Count; i++) vertices.Add(new Vertex(input.Xs[i], input.Ys[i]));

            var rings = new List<List<int>>();
            if (input.Segments.Count == 0)
            {
                var all = new List<int>();
                for (int i = 0; i < vertices.Count; i++) all.Add(i);
                rings.Add(all);
            }
            var next = new Dictionary<int, List<int>>();
            void Link(int a, int b)
            {
                if (!next.TryGetValue(a, out var list)) next[a] = list = new List<int>();
                list.Add(b);
            }
            foreach (var s in input.Segments)
            {
                if (s[0] != s[1]) { Link(s[0], s[1]); Link(s[1], s[0]); }
            }
            var used = new HashSet<int>();
            foreach (var s in input.Segments)
            {
                if (s[0] == s[1] || used.Contains(s[0])) continue;
                var ring = new List<int>();
                for (int cur = s[0]; cur >= 0 && used.Add(cur); )
                {
                    ring.Add(cur);
                    int step = -1;
                    foreach (int n in next[cur]) if (!used.Contains(n)) { step = n; break; }
                    cur = step;
                }
                if (ring.Count >= 3) rings.Add(ring);
            }

            foreach (var ring in rings)
            {
                var xs = new List<double>();
                var ys = new List<double>();
                foreach (int i in ring) { xs.Add(vertices[i].X); ys.Add(vertices[i].Y); }
                foreach (var t in EarClip.Run(xs, ys, 1e-12))
                    Triangles.Add(new Triangle(vertices[ring[t[0]]], vertices[ring[t[1]]], vertices[ring[t[2]]]));
            }
        }
    }

    // Ear clipping of one simple polygon ring; also used by the Farseer stand-in's Triangulate.
    internal static class EarClip
    {
        // Returns index triples into the ring, each counter-clockwise. Collinear corners (|cross| <= eps) are
        // dropped; if a self-intersecting ring leaves no clean ear, the first convex corner is cut anyway.
        internal static List<int[]> Run(IList<double> xs, IList<double> ys, double eps)
        {
            var result = new List<int[]>();
            var idx = new List<int>();
            double area = 0;
            for (int i = 0; i < xs.Count; i++)
            {
                idx.Add(i);
                int j = (i + 1) % xs.Count;
                area += xs[i] * ys[j] - xs[j] * ys[i];
            }
            if (area < 0) idx.Reverse();

            Func<int, int, int, double> cross = (a, b, c) => (xs[b] - xs[a]) * (ys[c] - ys[a]) - (ys[b] - ys[a]) * (xs[c] - xs[a]);
            while (idx.Count >= 3)
            {
                int n = idx.Count, cut = -1, convex = -1;
                for (int i = 0; i < n && cut < 0; i++)
                {
                    int a = idx[(i + n - 1) % n], b = idx[i], c = idx[(i + 1) % n];
                    double cr = cross(a, b, c);
                    if (Math.Abs(cr) <= eps) { idx.RemoveAt(i); cut = -2; break; }
                    if (cr < 0) continue;
                    if (convex < 0) convex = i;
                    bool empty = true;
                    foreach (int p in idx)
                    {
                        if (p == a || p == b || p == c) continue;
                        bool corner = (xs[p] == xs[a] && ys[p] == ys[a]) || (xs[p] == xs[b] && ys[p] == ys[b]) || (xs[p] == xs[c] && ys[p] == ys[c]);
                        if (!corner && cross(a, b, p) >= 0 && cross(b, c, p) >= 0 && cross(c, a, p) >= 0) { empty = false; break; }
                    }
                    if (empty) cut = i;
                }
                if (cut == -2) continue;
                if (cut < 0) cut = convex;
                if (cut < 0) break;
                result.Add(new[] { idx[(cut + n - 1) % n], idx[cut], idx[(cut + 1) % n] });
                idx.RemoveAt(cut);
            }
            return result;
        }
    }
}
