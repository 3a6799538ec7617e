// Stand-in for Enyim.Collections RTree<T>: a plain list of entries searched by bounding-box overlap.
using System;
using System.Collections.Generic;

namespace Enyim.Collections
{
    public class Envelope
    {
        internal readonly double X1, Y1, X2, Y2;

        public Envelope(double x1, double y1, double x2, double y2)
        {
            X1 = Math.Min(x1, x2); Y1 = Math.Min(y1, y2);
            X2 = Math.Max(x1, x2); Y2 = Math.Max(y1, y2);
        }

        // Touching edges count as overlapping.
        internal bool Intersects(Envelope o) { return o.X1 <= X2 && o.X2 >= X1 && o.Y1 <= Y2 && o.Y2 >= Y1; }
    }

    public class RTreeNode<T>
    {
        internal readonly Envelope Envelope;

        internal RTreeNode(T data, Envelope envelope) { Data = data; Envelope = envelope; }

        public T Data { get; private set; }
    }

    public class RTree<T>
    {
        private readonly List<RTreeNode<T>> nodes = new List<RTreeNode<T>>();

        // maxEntries shapes the nodes of a real tree; a flat list has no use for it.
        public RTree(int maxEntries = 9) { }

        public void Insert(T data, Envelope bounds) { nodes.Add(new RTreeNode<T>(data, bounds)); }

        public IEnumerable<RTreeNode<T>> Search(Envelope envelope) { return nodes.FindAll(n => n.Envelope.Intersects(envelope)); }

        // Removes the entry of data stored at bounds (the one whose box overlaps them), else any entry of data.
        public void Remove(T data, Envelope bounds)
        {
            var eq = EqualityComparer<T>.Default;
            int i = nodes.FindIndex(n => eq.Equals(n.Data, data) && n.Envelope.Intersects(bounds));
            if (i < 0) i = nodes.FindIndex(n => eq.Equals(n.Data, data));
            if (i >= 0) nodes.RemoveAt(i);
        }

        public void Clear() { nodes.Clear(); }
    }
}
