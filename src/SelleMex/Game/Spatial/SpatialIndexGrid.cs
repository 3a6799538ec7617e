using System;
using System.Collections.Generic;
using SelleMex.Data.Core;

namespace SelleMex.Game.Spatial {
    /// <summary>
    /// Square grid of cellCount x cellCount cells from root. An object is filed in the cell of its
    /// position; positions outside the grid go to the nearest border cell. Objects are found
    /// again by Equals, so value types (footsteps) can be removed with an equal copy.
    /// </summary>
    public class SpatialIndexGrid : ISpatialIndex {
        readonly int count;
        readonly Vec2 root;
        readonly List<ISpatialObject>[] cells;
        // Largest radius ever added; queries widen their cell range by it.
        float maxRadius;

        public SpatialIndexGrid(float cellSize, int cellCount, Vec2 root) {
            CELL_SIZE = cellSize;
            count = Math.Max(1, cellCount);
            this.root = root;
            cells = new List<ISpatialObject>[count * count];
            for (int i = 0; i < cells.Length; i++) cells[i] = new List<ISpatialObject>();
        }

        public float CELL_SIZE { get; private set; }

        int Coord(float v, float origin) {
            return (int)Math.Clamp(Math.Floor((v - origin) / CELL_SIZE), 0, count - 1);
        }

        List<ISpatialObject> CellAt(Vec2 p) {
            return cells[Coord(p.Y, root.Y) * count + Coord(p.X, root.X)];
        }

        public void AddObject(ISpatialObject obj) {
            CellAt(obj.SpatialPosition()).Add(obj);
            maxRadius = Math.Max(maxRadius, obj.SpatialRadius());
        }

        public void RemoveObject(ISpatialObject obj) {
            CellAt(obj.SpatialPosition()).Remove(obj);
        }

        /// <summary>
        /// The object already reports its new position; oldPosition finds the cell it is filed in.
        /// </summary>
        public void NotifyObjectMove(ISpatialObject obj, Vec2 oldPosition) {
            List<ISpatialObject> from = CellAt(oldPosition), to = CellAt(obj.SpatialPosition());
            if (from != to && from.Remove(obj)) to.Add(obj);
        }

        /// <summary>
        /// Adds every object whose circle touches the query circle (distance at most the sum of
        /// both radii).
        /// </summary>
        public void Query(Vec2 pos, float radius, UKList<ISpatialObject> result) {
            float reach = radius + maxRadius;
            for (int y = Coord(pos.Y - reach, root.Y); y <= Coord(pos.Y + reach, root.Y); y++)
                for (int x = Coord(pos.X - reach, root.X); x <= Coord(pos.X + reach, root.X); x++)
                    foreach (ISpatialObject o in cells[y * count + x]) {
                        float r = radius + o.SpatialRadius();
                        if (pos.SqDistTo(o.SpatialPosition()) <= r * r) result.Add(o);
                    }
        }

        public void Clear() {
            foreach (List<ISpatialObject> c in cells) c.Clear();
            maxRadius = 0;
        }
    }
}
