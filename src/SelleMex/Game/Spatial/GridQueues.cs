using System;
using System.Collections.Generic;
using SelleMex.Data.Core;

namespace SelleMex.Game.Spatial {
    /// <summary>
    /// Square grid of bounded queues, laid out like SpatialIndexGrid. A cell keeps at most
    /// cellCapacity objects; adding more drops the oldest ones and reports each through
    /// EvObjectDropped.
    /// </summary>
    public class GridQueues {
        readonly float cellSize;
        readonly int count;
        readonly Vec2 root;
        readonly int cellCapacity;
        readonly Queue<ISpatialObject>[] cells;

        public event Action<ISpatialObject> EvObjectDropped;

        public GridQueues(float cellSize, int gridSizeInCells, Vec2 root, int cellCapacity) {
            this.cellSize = cellSize;
            count = Math.Max(1, gridSizeInCells);
            this.root = root;
            this.cellCapacity = Math.Max(0, cellCapacity);
            cells = new Queue<ISpatialObject>[count * count];
        }

        int Coord(float v, float origin) {
            return (int)Math.Clamp(Math.Floor((v - origin) / cellSize), 0, count - 1);
        }

        public void AddObject(ISpatialObject obj) {
            Vec2 p = obj.SpatialPosition();
            int i = Coord(p.Y, root.Y) * count + Coord(p.X, root.X);
            Queue<ISpatialObject> queue = cells[i] ?? (cells[i] = new Queue<ISpatialObject>());
            queue.Enqueue(obj);
            while (queue.Count > cellCapacity) {
                ISpatialObject dropped = queue.Dequeue();
                if (EvObjectDropped != null) EvObjectDropped(dropped);
            }
        }
    }
}
