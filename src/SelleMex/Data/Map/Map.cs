/*
 * Holds a protobuf-serialized map (bounds, zones, paths, areas, graphs and roads) and answers
 * spatial and name lookups over it. GetZoneQuick builds a flat zone grid through SetupGrid on
 * first use and reads it through ZoneGridIndex. The path, graph and area name lookups each build a
 * dictionary on their first call. Type-based area and path searches scan their lists on every
 * call. MapGraph stores vertices and index-linked edges that can be walked both ways; AStarSearch
 * returns vertex index paths, and VertexPathToPoints turns them into point polylines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using SelleMex.Data.Core;
using UnityEngine;
using log4net;

namespace SelleMex.Data.Map {
    [ProtoContract()]
    public class Map {
        static readonly ILog log = LogManager.GetLogger (typeof(Map));
        [ProtoMember (1)]
        public int Version;

        [ProtoMember (2)]
        public Rect2 Bounds;

        [ProtoMember (3, OverwriteList = true)]
        public List<Zone> Zones = new List<Zone> ();

        [ProtoMember (4)]
        public string AssetAudioTriggerMap;

        [ProtoMember (5)]
        public string MinimapSprite;

        [ProtoMember (6, OverwriteList = true)]
        public List<MapPath> Paths;

        [ProtoMember (7, OverwriteList = true)]
        public List<MapArea> Areas;

        [ProtoMember (8)]
        public string ExportInfo; // export tool information ~ version + date

        [ProtoMember (9, OverwriteList = true)]
        public List<MapGraph> Graphs;

        [ProtoMember (10, OverwriteList = true)]
        public List<MapRoads> Roads;

        /// <summary>
        /// Flat row-major grid of zones filled by SetupGrid; it stays null until the first
        /// GetZoneQuick call, and also when there are no zones.
        /// </summary>
        Zone[] zoneGrid;
        Vec2 zoneSize; // size of single zone
        /// <summary>
        /// Number of grid cells in one row.
        /// </summary>
        int zoneGridLineWidth;
        Rect2 zoneGridBounds;

        /// <summary>
        /// Filled on the first ...ByName call from the list as it is then, and never rebuilt, so
        /// later edits to Paths, Graphs or Areas are not seen; when names repeat, the last entry
        /// wins.
        /// </summary>
        Dictionary<string, MapPath> pathCache;
        Dictionary<string, MapGraph> graphCache;
        Dictionary<string, MapArea> areaCache;

        /// <summary>
        /// Maps a position to a row-major cell index measured from zoneGridBounds.Min. A column
        /// outside the row returns -1, but the row is not checked here, so callers compare the
        /// result with the grid length. Example: min (0,0), zone size (100,100), line width 3 and
        /// pos (250,120) give i=2, j=1 and index 5.
        /// </summary>
        int ZoneGridIndex(Vec2 pos) {
            var v = pos - zoneGridBounds.Min;
            var i = Mathf.FloorToInt (v.X / zoneSize.X);
            if ((i < 0) || (i >= zoneGridLineWidth))
                return -1;
            var j = Mathf.FloorToInt (v.Y / zoneSize.Y);
            return i + j * zoneGridLineWidth;
        }

        void SetupGrid () {
            lock (this) {
                // With no zones the grid stays null, and GetZoneQuick then returns null.
                if (Zones.Count == 0)
                    return;
                // The grid bounds start at the first zone and grow to cover every zone. The cell
                // size ends up as the size of the last zone in the list, so cells match zones only
                // when all zones have the same size.
                zoneGridBounds = Zones[0].AABB;
                foreach (var zone in Zones) {
                    zoneGridBounds.ExpandTo (zone.AABB);
                    zoneSize = zone.AABB.Size;
                }
                // Example: grid bounds of 300 by 200 with 100 by 100 zones give 3 cells per row
                // and 6 cells in all.
                zoneGridLineWidth = Mathf.FloorToInt (zoneGridBounds.Size.X / zoneSize.X);
                var zoneGridSize = Mathf.FloorToInt (zoneGridBounds.Size.X / zoneSize.X) * Mathf.FloorToInt (zoneGridBounds.Size.Y / zoneSize.Y);
                if (log.IsInfoEnabled) {
                    log.InfoFormat ("setup zone index: zones {0} bounds {1} / {2} lineSize {3} zoneSize {4}", Zones != null ? Zones.Count : -1, zoneGridBounds, Bounds, zoneGridLineWidth, zoneSize);
                }
                zoneGrid = new Zone[zoneGridSize];
                foreach (var zone in Zones) {
                    // Each zone is placed by its minimum corner; a later zone that lands in the
                    // same cell replaces the earlier one.
                    var idx = ZoneGridIndex (zone.AABB.Min);
                    // An out-of-range index is logged and the zone is left out of the grid.
                    if (idx < 0 || idx >= zoneGrid.Length) {
                        if (log.IsErrorEnabled) {
                            log.ErrorFormat ("broken idx {0} for {1}", idx, zone.AABB.Min);
                        }
                        continue;
                    }
                    zoneGrid[idx] = zone;
                }
            }
        }

        /// <summary>
        /// Returns null when there are no zones, when pos falls outside the grid, or when no zone
        /// was placed in that cell.
        /// </summary>
        public Zone GetZoneQuick (Vec2 pos) {
            if (zoneGrid == null)
                SetupGrid ();
            if (zoneGrid == null)
                return null;
            var i = ZoneGridIndex (pos);
            if ((0 <= i) && (i < zoneGrid.Length))
                return zoneGrid[i];
            return null;
        }

        public MapPath FindPathByName (string name) {
            if (Paths == null) {
                return null;
            }
            if (name == null) {
                return null;
            }
            if (pathCache == null) {
                pathCache = new Dictionary<string, MapPath> ();
                foreach (var path in Paths) {
                    pathCache[path.Name] = path;
                }
            }
            MapPath result = null;
            pathCache.TryGetValue (name, out result);
            return result;
        }

        public MapGraph FindGraphByName (string name) {
            if (Graphs == null) {
                return null;
            }
            if (name == null) {
                return null;
            }
            if (graphCache == null) {
                graphCache = new Dictionary<string, MapGraph> ();
                foreach (var graph in Graphs) {
                    graphCache[graph.Name] = graph;
                }
            }
            MapGraph result = null;
            graphCache.TryGetValue (name, out result);
            return result;
        }

        /// <summary>
        /// Lazy iterator that filters by exact string equality as the caller enumerates; a null
        /// type or a null Areas yields nothing.
        /// </summary>
        public IEnumerable<MapArea> EnumAreasByType (string type) {
            if (Areas != null) {
                if (type == null) {
                    yield break;
                }
                foreach (var area in Areas) {
                    if (area.Type == type) {
                        yield return area;
                    }
                }
            }
        }

        public MapArea FindAreaByName (string name) {
            if (Areas == null) {
                return null;
            }
            if (name == null) {
                return null;
            }
            if (areaCache == null) {
                areaCache = new Dictionary<string, MapArea> ();
                foreach (var area in Areas) {
                    areaCache[area.Name] = area;
                }
            }
            MapArea result = null;
            areaCache.TryGetValue (name, out result);
            return result;
        }

        // find any area of some type which contains pos inside
        public MapArea FindAreaByTypeThatContainsPoint (string areaType, Vec2 containedPos) {
            if (Areas == null) {
                return null;
            }
            // Returns the first match in list order, or null when no area matches.
            return Areas.Where (it => it.Type == areaType).FirstOrDefault (it => it.IsPointInside (containedPos));
        }

        // find any path of some type which contains pos inside or close to it
        public MapPath FindPathOfTypeBelowPosition (string areaType, Vec2 containedPos, float extendPathArea) {
            if (Paths == null) {
                return null;
            }
            // Bounds are recalculated for each candidate on every call and enlarged with
            // Grow(extendPathArea) before the test, so the point is checked against a box and not
            // the path line; the first match in list order wins.
            return Paths.Where (it => it.Type == areaType).FirstOrDefault (it => {
                var bb = it.CalculateBounds ();
                bb = bb.Grow (extendPathArea);
                return bb.Contains (containedPos);
            });
        }

        // find the nearest area by type whatever means of containing
        public MapArea FindNearestAreaByType (string areaType, Vec2 pos) {
            var minDist = float.MaxValue;
            MapArea result = null;
            if (Areas == null) {
                return null;
            }
            // Distance is measured to the centre of each area's bounds, not to its outline. On a
            // tie the earlier area is kept, and null is returned when no area has the type.
            foreach (var area in Areas.Where (it => it.Type == areaType)) {
                var dist = pos.DistTo (area.Bounds.Center);
                if (dist < minDist) {
                    minDist = dist;
                    result = area;
                }
            }
            return result;
        }
    }

    [ProtoContract()]
    public class MapArea {
        [ProtoMember (1)]
        public string Name;

        [ProtoMember (2, OverwriteList = true)]
        public List<Vec2> Points;

        [ProtoMember (3)]
        public Rect2 Bounds;

        [ProtoMember (4)]
        public string Type; // [Hill], [Building], etc

        public override string ToString () {
            return string.Format ("MapArea[Name={0} Points={1} Bounds={2} Type={3}]", Name, Points != null ? Points.Count : -1, Bounds, Type);
        }

        public bool IsPointInside (Vec2 containedPos) {
            // Fewer than three points cannot form a polygon, so the point counts as outside.
            if (Points == null || Points.Count < 3) {
                return false;
            }
            // The cheap bounds check runs first and the polygon test runs only when it passes, so
            // Bounds must enclose Points or points inside the polygon are missed.
            return Bounds.Contains (containedPos) && PolygonUtils.IsInsideSimplePolygon (containedPos, Points);
        }
    }

    [ProtoContract()]
    public class MapGraph {
        [ProtoContract()]
        public class Vertex {
            [ProtoMember(1)]
            public Vec2 Point;
            [ProtoMember(2, OverwriteList = true)]
            public List<int> OutEdgeIdxs;

            public override string ToString() {
                return string.Format("Vertex[Point={0} Edges={1}]", Point, OutEdgeIdxs != null ? OutEdgeIdxs.Count : 0);
            }
        }

        // Directed edges (i.e. outwards) which can be reversed (bi-directional edges)
        public interface IEdgeCost {
            float GetEdgeCost();
        }

        [ProtoContract()]
        public class Edge : IEdgeCost {
            [ProtoMember(1)]
            public float Weight;
            // Bezier curve, straight line or something
            [ProtoMember(2)]
            public float Length;
            [ProtoMember(3, OverwriteList = true)]
            public List<Vec2> Points;
            [ProtoMember(4)]
            public int SrcVertexIdx;
            [ProtoMember(5)]
            public int DstVertexIdx;

            public override string ToString() {
                return string.Format("Edge[Points={0} {1} -> {2} Len={3} Cost={4}]", Points != null ? Points.Count : 0, SrcVertexIdx, DstVertexIdx, Length, GetEdgeCost());
            }

            /// <summary>
            /// Length scaled by weight; for example, length 10 and weight 1.5 give 15.
            /// </summary>
            public float GetEdgeCost() {
                return Length * Weight;
            }
        }

        // For searching you need to transform graph into
        // simple directed graph with edge transversal
        // costs which are lightweight
        // visibility graph construction
        [ProtoMember(1)]
        public string Name;
        [ProtoMember(2, OverwriteList = true)]
        public List<Vertex> Vertices;
        [ProtoMember(3, OverwriteList = true)]
        public List<Edge> Edges;

        /// <summary>
        /// Scans the source vertex's out-edges for one whose two endpoints are the given indices in
        /// either order. An out-of-range index or a null edge list ends in the catch and returns
        /// null, the same result as finding no match.
        /// </summary>
        public Edge TryToGetEdgeBetween(int idxSrc, int idxDst) {
            try {
                var vSrc = Vertices[idxSrc];
                foreach (var idx in vSrc.OutEdgeIdxs) {
                    var edge = Edges[idx];
                    if ((edge.SrcVertexIdx == idxSrc) || (edge.DstVertexIdx == idxSrc)) {
                        if ((edge.SrcVertexIdx == idxDst) || (edge.DstVertexIdx == idxDst)) {
                            return edge;
                        }
                    }
                }
                return null;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// For each consecutive vertex pair, the connecting edge's points are appended forward when
        /// the edge starts at the first vertex of the pair and reversed otherwise; a path with
        /// fewer than two vertices gives an empty list. Example: edge 4-&gt;7 with points A,B,C
        /// walked as 7 then 4 gives C,B,A.
        /// </summary>
        public List<Vec2> VertexPathToPoints(List<int> path) {
            var result = new List<Vec2>();
            for (var i = 0; i < path.Count - 1; i++) {
                var idxSrc = path[i];
                var idxDst = path[i + 1];
                var edge = TryToGetEdgeBetween(idxSrc, idxDst);
                for (var j = 0; j < edge.Points.Count; j++) {
                    var k = edge.SrcVertexIdx == idxSrc ? j : edge.Points.Count - 1 - j;
                    result.Add(edge.Points[k]);
                }
            }
            return result;
        }

        public override string ToString() {
            return string.Format("MapGraph[Name={0}]", Name);
        }

        /// <summary>
        /// Linear scan that returns the closest vertex, the first one on ties, or -1 when there are
        /// no vertices.
        /// </summary>
        public int FindVertexIdxNear(Vec2 pos) {
            float dist = 0;
            var idx = -1;
            for (var i = 0; i < Vertices.Count; i++) {
                var v = Vertices[i];
                var d = pos.DistTo(v.Point);
                if (idx < 0 || d < dist) {
                    idx = i;
                    dist = d;
                }
            }
            return idx;
        }

        public List<int> AStarSearch(int start, int goal) {
            // Default heuristic: the straight-line distance between the two vertices, floored to
            // an int to match the integer path costs.
            return AStarSearch(start, goal, (idxSrc, idxDst) => {
                return Mathf.FloorToInt(Vertices[idxSrc].Point.DistTo(Vertices[idxDst].Point));
            });
        }

        // d3 astar for graphs
        // https://en.wikipedia.org/wiki/A*_search_algorithm
        public List<int> AStarSearch(int start, int goal, Func<int, int, int> heuristic) {
            // Path costs are integers and each edge cost is truncated, so an edge costing 3.75
            // adds 3. A vertex can be enqueued again whenever a cheaper cost to it is found.
            var path = new List<int>();
            var cameFrom = new Dictionary<int, int>();
            var costSoFar = new Dictionary<int, int>();
            var openSet = new Priority_Queue.HeapPriorityQueue<Location>(Vertices.Count);
            openSet.Enqueue(new Location(start), 0);
            // Start points to itself in cameFrom, which marks where the path reconstruction below
            // stops.
            cameFrom[start] = start;
            costSoFar[start] = 0;
            while (openSet.Count > 0) {
                var currentLocation = openSet.Dequeue();
                // The search ends when the goal is dequeued, not when it is first reached.
                if (currentLocation.Idx == goal) {
                    break;
                }
                var currentVertex = Vertices[currentLocation.Idx];
                foreach (var idxEdge in currentVertex.OutEdgeIdxs) {
                    var e = Edges[idxEdge];
                    var idxNext = (currentLocation.Idx == e.SrcVertexIdx) ? e.DstVertexIdx : e.SrcVertexIdx;
                    var stepCost = (int)e.GetEdgeCost();
                    var newCost = costSoFar[currentLocation.Idx] + stepCost;
                    if (!costSoFar.ContainsKey(idxNext) || (newCost < costSoFar[idxNext])) {
                        costSoFar[idxNext] = newCost;
                        var priority = newCost + heuristic(idxNext, goal);
                        openSet.Enqueue(new Location(idxNext), priority);
                        cameFrom[idxNext] = currentLocation.Idx;
                    }
                }
            }
            // Walks cameFrom back from goal to start. If the goal was never reached the result is
            // empty, and when start equals goal it is just [start].
            var current = goal;
            while (cameFrom.ContainsKey(current)) {
                path.Add(current);
                var prev = current;
                current = cameFrom[current];
                if (prev == current) {
                    break;
                }
            }
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Priority queue node carrying a vertex index; a new node is created for every enqueue.
        /// </summary>
        public class Location : Priority_Queue.PriorityQueueNode {
            public int Idx;

            public Location(int idx) {
                Idx = idx;
            }
        }
    }

    [ProtoContract()]
    public class MapInfo {
        [ProtoMember (1)]
        public string Id;

        [ProtoMember (2)]
        public string Url;

        [ProtoMember (3)]
        public bool IsDownloadable;

        [ProtoMember (4)]
        public bool ForceRedownload;

        [ProtoMember (5)]
        public uint BinaryHash;
    }

    [ProtoContract()]
    public class MapMarker {
        [ProtoMember (1)]
        public int Id;

        [ProtoMember (2)]
        public Vec2 Position;

        [ProtoMember (3)]
        public string Image;

        [ProtoMember (4)]
        public string Text;

        [ProtoMember (5)]
        public bool IsBlinking;

        [ProtoMember (6)]
        public string TextOwnerEntity;

        [ProtoMember (7)]
        public string TextOwnerClan;

        [ProtoMember (8)]
        public int OwnerClanId;

        [ProtoMember (9)]
        public int OwnerEntityId;

        [ProtoMember (10)]
        public string ImageSuffixOwnerClan;

        [ProtoMember (11)]
        public string ImageSuffixOwnerEntity;

        [ProtoMember (12)]
        public bool IsForcedInRange;

        [ProtoMember (13)]
        public bool IsHiddenWithinRange;

        [ProtoMember (14)]
        public string OpportunityShowed;

        [ProtoMember (15)]
        public int Layer;

        public override string ToString () {
            return string.Format ("MapMarker[Id={0} Position={1} Image={2}]", Id, Position, Image);
        }
    }
}
