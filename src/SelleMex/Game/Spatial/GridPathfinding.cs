using System;
using System.Collections.Generic;
using SelleMex.Data.Core;

namespace SelleMex.Game.Spatial {
    /// <summary>
    /// Cost grid for A* over the map. The base layer holds the static map: a default cost per
    /// cell, roads drawn cheaper and static obstacles set to Blocked. The patch layer holds
    /// static entities placed at runtime, added up (Blocked to block, -Blocked to clear, never
    /// below 0), so a cell shared by two stays blocked until both are gone. The cost of a cell is
    /// the higher of both layers; Blocked or more is impassable. A line (a road) leaves blocked
    /// cells blocked; the other setters overwrite base cell values.
    /// </summary>
    public class GridPathfinding {
        public const int Blocked = 1000;

        readonly GridRaster grid;
        readonly int[] baseLayer;
        readonly int[] patchLayer;

        public GridPathfinding(Rect2 bounds, int gridX, int gridY, int value) {
            grid = new GridRaster(bounds, gridX, gridY);
            baseLayer = new int[grid.Count];
            patchLayer = new int[grid.Count];
            Array.Fill(baseLayer, value);
        }

        int[] Layer(bool patch) { return patch ? patchLayer : baseLayer; }

        public void SetGrid(int value, bool patch) {
            Array.Fill(Layer(patch), value);
        }

        public void SetGridLine(Vec2 from, Vec2 to, int value, bool patch) {
            int[] layer = Layer(patch);
            grid.Walk(from, to, (x, y, t) => {
                int i = y * grid.W + x;
                if (layer[i] < Blocked) layer[i] = value;
                return false;
            });
        }

        public void SetGridSphere(Vec2 pos, float scale, float radius) {
            SetGridSphere(pos, scale, radius, Blocked, false);
        }

        public void SetGridSphere(Vec2 pos, float scale, float radius, int value, bool patch) {
            int[] layer = Layer(patch);
            grid.Sphere(pos, radius * scale, i => layer[i] = patch ? Math.Max(0, layer[i] + value) : value);
        }

        public void SetGridPolygon(Vec2 pos, float rotation, Vec2 scale, Vec2[] hull, bool isHullConvex) {
            SetGridPolygon(pos, rotation, scale, hull, isHullConvex, Blocked, false);
        }

        public void SetGridPolygon(Vec2 pos, float rotation, Vec2 scale, Vec2[] hull, bool isHullConvex, int value, bool patch) {
            int[] layer = Layer(patch);
            grid.Polygon(pos, rotation, scale, hull, isHullConvex, i => layer[i] = patch ? Math.Max(0, layer[i] + value) : value);
        }

        /// <summary>
        /// Cheapest path around blocked cells; see GridRaster.AStar.
        /// </summary>
        public List<Vec2> AStarSearch(Vec2 from, Vec2 to) {
            int minCost = Blocked;
            for (int i = 0; i < baseLayer.Length; i++) minCost = Math.Min(minCost, Math.Max(baseLayer[i], patchLayer[i]));
            return grid.AStar(from, to, i => {
                int cost = Math.Max(baseLayer[i], patchLayer[i]);
                return cost >= Blocked ? -1f : cost;
            }, minCost);
        }
    }
}
