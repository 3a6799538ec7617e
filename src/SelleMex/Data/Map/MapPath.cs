/*
 * Holds serialized map data: polyline paths, a road node graph, and zones with a ground grid and
 * splat settings. MapPath answers geometric queries over its points, and its index lookups go
 * through GetPointByIndex, which wraps on looping paths and clamps otherwise, so edge searches and
 * distance walks may step past either end. Zone maps world positions to relative 0..1 coordinates
 * across its AABB and then to cells of its ZoneGround, which keeps a palette of distinct ground
 * types and a byte grid of palette indices offset by one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using SelleMex.Data.Core;
using UnityEngine;

namespace SelleMex.Data.Map
{

    [ProtoContract]
    public class MapPath
    {
        [ProtoMember(1)]
        public string Name;
        [ProtoMember(2, OverwriteList = true)]
        public List<Vec2> Points;
        [ProtoMember(3)]
        public bool IsLooping;
        [ProtoMember(4)]
        public string Type;

        public override string ToString()
        {
            return string.Format("MapPath[Name={0} Points={1} IsLooping={2}]", Name, Points != null ? Points.Count : -1, IsLooping);
        }

        public Rect2 CalculateBounds()
        {
            var result = new Rect2();
            if (Points == null || Points.Count == 0)
            {
                result = Rect2.Zero;
            }
            else
            {
                // The bounds start as a zero-size rectangle at the first point and each later
                // point is passed to ExpandTo; no points gives Rect2.Zero.
                result = new Rect2(Points[0], Vec2.Zero);
                for (var i = 1; i < Points.Count; i++)
                {
                    result.ExpandTo(Points[i]);
                }
            }
            return result;
        }

        /// <summary>
        /// Find the Nearest Point to a Position
        /// </summary>
        /// <param name="pos">Position.</param>
        public UKTuple<int, Vec2> FindNearest(Vec2 pos)
        {
            // Strict < below keeps the first of equally near points; with null or no points the
            // result stays (-1, Vec2.Zero).
            var dist = float.MaxValue;
            var index = -1;
            var point = Vec2.Zero;
            if (Points != null && Points.Count > 0)
            {
                for (var i = 0; i < Points.Count; i++)
                {
                    var testdist = pos.DistTo(Points[i]);
                    if (testdist < dist)
                    {
                        dist = testdist;
                        index = i;
                        point = Points[i];
                    }
                }
            }

            return new UKTuple<int, Vec2>(index, point);
        }

        public static float MinPointEdgeDistance(Vec2 p, Vec2 v, Vec2 w)
        {
            // Return minimum distance between line segment vw and point p
            var l2 = v.To(w).SqMagnitude;  // i.e. |w-v|^2 -  avoid a sqrt
            // A zero-length segment is just the point v, and the division below needs a nonzero
            // l2.
            if (l2 == 0.0) return p.DistTo(v);   // v == w case
            // Consider the line extending the segment, parameterized as v + t (w - v).
            // We find projection of point p onto the line.
            // It falls where t = [(p-v) . (w-v)] / |w-v|^2
            var t = Vec2.Dot(p - v, w - v) / l2;
            // t outside 0..1 means the projection lies off the segment, so the nearer endpoint is
            // used. Example: p=(1,1), v=(0,0), w=(2,0) gives l2=4, dot 2, t=0.5, projection (1,0)
            // and the distance from p to (1,0).
            if (t < 0.0) return p.DistTo(v);       // Beyond the 'v' end of the segment
            if (t > 1.0) return p.DistTo(w);  // Beyond the 'w' end of the segment
            var projection = v + t * (w - v);  // Projection falls on the segment
            return p.DistTo(projection);
        }

        /// <summary>
        /// Walk the edges from a starting point on and return the first edge whose successor is not nearer to a Position
        /// </summary>
        /// <param name="pos">Position.</param>
        public UKTuple<int, Vec2> FindNextLocallyNearestEdge(int startingPointIndex, Vec2 pos)
        {
            var dist = float.MaxValue;
            var index = -1;
            var point = Vec2.Zero;
            // Measures the edge from pointIndex to pointIndex+1 and stops at the first edge not
            // strictly nearer than the previous one, so it finds a local minimum. Example: start 2
            // with edge distances 5, 3, 4 returns index 3. The returned index is unwrapped and can
            // exceed Points.Count on a looping path; GetPointByIndex handles that.
            for (var i = 0; i < Points.Count; i++)
            {
                var pointIndex = startingPointIndex + i;
                var vec1 = GetPointByIndex(pointIndex);
                var vec2 = GetPointByIndex(pointIndex + 1);
                var testdist = MinPointEdgeDistance(pos, vec1, vec2);
                if (testdist < dist)
                {
                    dist = testdist;
                    index = pointIndex;
                    point = GetPointByIndex(pointIndex);
                }
                else
                {
                    return new UKTuple<int, Vec2>(index, point);
                }
            }

            return new UKTuple<int, Vec2>(index, point);
        }

        /// <summary>
        /// Find the Nearest Edge to a Position
        /// </summary>
        /// <param name="pos">Position.</param>
        public UKTuple<int, Vec2> FindNearestEdge(Vec2 pos)
        {
            var dist = float.MaxValue;
            var index = -1;
            var point = Vec2.Zero;
            // Edge i joins point i and i+1. On a looping path the last edge closes back to
            // Points[0]; on an open path i+1 is clamped, so the last edge has zero length and
            // measures distance to the last point alone. Ties keep the lower index.
            for (var i = 0; i < Points.Count; i++)
            {
                var vec1 = GetPointByIndex(i);
                var vec2 = GetPointByIndex(i + 1);
                var testdist = MinPointEdgeDistance(pos, vec1, vec2);
                if (testdist < dist)
                {
                    dist = testdist;
                    index = i;
                    point = Points[i];
                }
            }

            return new UKTuple<int, Vec2>(index, point);
        }

        public Vec2 GetNextPointWithDistanceStartingByIndex(int index, float dist)
        {
            if (Points == null || Points.Count == 0) return Vec2.Zero;
            if (Points.Count == 1) return Points[0];

            var x = GetPointByIndex(index);
            // Compares straight-line distance from the starting point, not distance along the
            // path. Because i starts at 0, a dist of 0 or less returns the starting point itself.
            // An open path repeats its clamped last point, and if nothing is far enough the result
            // is Vec2.Zero.
            for (var i = 0; i < Points.Count; i++)
            {
                var potential = GetPointByIndex(index + i);
                if (x.DistTo(potential) >= dist)
                {
                    return potential;
                }
            }
            return Vec2.Zero;
        }

        public Vec2 GetPointByIndex(int index)
        {
            if (Points == null || Points.Count == 0) return Vec2.Zero;
            if (Points.Count == 1) return Points[0];
            // An open path clamps: with 4 points index -3 gives Points[0] and index 10 gives
            // Points[3].
            if (!IsLooping)
            {
                return Points[Mathf.Clamp(index, 0, Points.Count - 1)];
            }


            // A looping path wraps: with 4 points index -1 becomes 3 and index 9 becomes 9 % 4 =
            // 1. Negatives are lifted first because % keeps the sign of a negative index.
            while (index < 0)
            {
                index += Points.Count;
            }
            return Points[index % Points.Count];
        }
    }

    /// <summary>
    /// Road network: nodes with a position and a list of connection values, plus one path width and
    /// border for the whole network.
    /// </summary>
    [ProtoContract]
    public class MapRoads
    {
        [ProtoMember(1)]
        public string Name;

        [ProtoContract()]
        public class Node
        {
            [ProtoMember(1)]
            public Vec2 Position;
            [ProtoMember(2, OverwriteList = true)]
            public List<int> ConnectedViaIndex;

            public override string ToString()
            {
                var sb = new System.Text.StringBuilder();
                // Each connection value gets a trailing separator, e.g. [1, 4] gives "1 | 4 | ".
                ConnectedViaIndex.ForEach(it => { sb.AppendFormat("{0} | ", it); });

                return string.Format("[Node Position={0} Conns={1}]", Position, sb.ToString());
            }
        }

        [ProtoMember(2, OverwriteList = true)]
        public List<Node> Nodes;

        [ProtoMember(3)]
        public float WidthPath;

        [ProtoMember(4)]
        public float BorderPath;
    }

    /// <summary>
    /// One rectangular area of the map; AABB gives its world extent, and its asset, trigger,
    /// entity, collision and polygon lists start empty rather than null.
    /// </summary>
    [ProtoContract]
    public class Zone
    {
        [ProtoMember(1)]
        public Rect2 AABB; // overall size

        [ProtoMember(2, OverwriteList = true)]
        public List<StaticAssetInstances> AssetInstances = new List<StaticAssetInstances>();


        [ProtoMember(3)]
        public string TerrainAsset; // terrain of this zone
        [ProtoMember(4, OverwriteList = true)]
        public List<Trigger> Triggers = new List<Trigger>();
        [ProtoMember(6, OverwriteList = true)]
        public List<InitialEntity> InitialEntityPositions = new List<InitialEntity>();
        [ProtoMember(7)]
        public ZoneGround Ground;

        [ProtoMember(9)]
        public BiomeType Biome;

        [ProtoMember(10, IsRequired = false)]
        public string OpportunitySolved;

        [ProtoMember(11, IsRequired = false)]
        public ZoneSplat ZoneSplat;

        [ProtoMember(12, OverwriteList = true, IsRequired = false)]
        public List<CollisionInformation> CollisionInformations = new List<CollisionInformation>();

        [ProtoMember(13, OverwriteList = true, IsRequired = false)]
        public List<PolygonAsset> PolygonAssets = new List<PolygonAsset>();

        public enum BiomeType
        {
            DESERT,
            HIGHLAND,
            SWAMP,
            SNOW
        }

        public float Width
        {
            get { return AABB.Width; }
        }

        public float Height
        {
            get { return AABB.Height; }
        }

        /// <summary>
        ///     Takem a world position and transpose it so that relative coordinates are returned.
        ///     The returned values are between 0.0 and 1.0f, where 0 is the minimal bound on that axii (e.g. left/bottom) and
        ///     1.0f is the maximum one.
        ///     This means that param world may be not only in range of this zone but anywhere in the world.
        /// </summary>
        public Vec2 GetRelativeFromPosition(Vec2 world)
        {
            // Example: AABB.Min (100,200), width 50 and height 100 turn world (125,250) into
            // (0.5,0.5); positions outside the zone give values below 0 or above 1.
            var rel = world - AABB.Min;
            return new Vec2(rel.X/AABB.Width, rel.Y/AABB.Height);
        }

        /// <summary>
        ///     The reverse of getting the relative positions. Calculates a world position by providing a relative position in the
        ///     zones coordinates.
        ///     If rel is between 0.0f and 1.0f (the normal case when staying within the zone) then the returned world position
        ///     will be coordinates relative to the zone.
        ///     For values of rel outside 0.0f-1.0f range extrapolates the world position outside the zone.
        /// </summary>
        public Vec2 GetPositionFromRelative(Vec2 rel)
        {
            return new Vec2(AABB.Left + rel.X*AABB.Width, AABB.Bottom + rel.Y*AABB.Height);
        }

        public StaticAssetInstances FindStaticAssetInstances(string asset)
        {
            if (AssetInstances != null)
            {
                return AssetInstances.FirstOrDefault(it => it.Asset == asset);
            }
            return null;
        }

        public ZoneGround.Type GetGroundTypeAt(Vec2 world)
        {
            var rel = GetRelativeFromPosition(world);
            // The relative position is scaled to grid cells and floored, so rel (0.5,0.25) on a 64
            // by 32 grid is cell (32,8), and rel.X = -0.01 lands in cell -1 rather than 0.
            var x = Mathf.FloorToInt(rel.X*Ground.Width);
            var y = Mathf.FloorToInt(rel.Y*Ground.Height);
            return Ground.GetTypeAt(x, y);
        }

        public void SetGroundTypeAt(Vec2 world, ZoneGround.Type type)
        {
            var rel = GetRelativeFromPosition(world);
            var x = Mathf.FloorToInt(rel.X*Ground.Width);
            var y = Mathf.FloorToInt(rel.Y*Ground.Height);
            Ground.SetTypeAt(x, y, type);
        }
    }

    [ProtoContract]
    public class ZoneGround
    {
        /// <summary>
        /// Types is a palette of distinct ground types; TypeGrid stores per cell the palette index
        /// plus one, so 0 marks a cell with no type set.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        public List<Type> Types;

        [ProtoMember(2)]
        public ByteField2 TypeGrid;

        /// <summary>
        /// Not a ProtoMember, so it is not serialized; after deserialization it holds the default
        /// Type unless set again.
        /// </summary>
        public ZoneGround.Type OutOfFieldType;

        public ZoneGround()
        {
        }

        public ZoneGround(int width, int height, ZoneGround.Type OutOfFieldType)
        {
            // A new grid starts all 0, so every cell reads as OutOfFieldType until SetTypeAt
            // writes it.
            TypeGrid = new ByteField2(width, height, 0);
            this.OutOfFieldType = OutOfFieldType;
        }

        [ProtoContract]
        public struct Type
        {
            [ProtoMember(1)]
            public int GroundId; // e.g. 0 for grass, 1 for sand, ...
            [ProtoMember(2)]
            public int VisibilityGroup;

            [ProtoMember(3)]
            public float MovementSpeedModifier;

            [ProtoMember(4)]
            public bool HasRoad; // is a road on this ground
            [ProtoMember(5)]
            public bool HasGrass; // is grass on this ground

            /// <summary>
            /// Types.IndexOf in SetTypeAt relies on this equality, so equal types share one palette
            /// entry.
            /// </summary>
            public override bool Equals(object obj)
            {
                return obj is Type && this == (Type)obj;
            }

            public override int GetHashCode()
            {
                return GroundId.GetHashCode() ^ VisibilityGroup.GetHashCode() ^ MovementSpeedModifier.GetHashCode() ^ HasRoad.GetHashCode() ^ HasGrass.GetHashCode();
            }

            public static bool operator ==(Type a, Type b)
            {
                return a.GroundId == b.GroundId
                    && a.VisibilityGroup == b.VisibilityGroup
                    && Math.Abs(a.MovementSpeedModifier - b.MovementSpeedModifier) < float.Epsilon
                    && a.HasGrass == b.HasGrass
                    && a.HasRoad == b.HasRoad;
            }

            public static bool operator !=(Type a, Type b)
            {
                return !(a == b);
            }

            public override string ToString()
            {
                return string.Format("[ZoneGround.Type GroundId={0} VisGroup={1} HasRoad={2} HasGras={3}]", GroundId,
                    VisibilityGroup, HasRoad, HasGrass);
            }
        }

        public void SetTypeAt(int x, int y, ZoneGround.Type t)
        {
            if (Types == null)
            {
                Types = new List<Type>();
            }
            // Reuses the palette entry of an equal type or appends a new one; writing grass then
            // sand gives Types [grass, sand] and cells storing 1 and 2.
            var index = Types.IndexOf(t);
            if (index < 0)
            {
                Types.Add(t);
                index = Types.Count - 1;
            }
            // The palette index must fit in a byte, otherwise an exception is thrown before the
            // grid changes.
            if ((byte)index != index)
            {
                throw new Exception("there are too many different types in this ground");
            }
            TypeGrid.SetAt(x, y, (byte)(index + 1));
        }

        public Type GetTypeAt(int x, int y)
        {
            var typei = 0;
            if (TypeGrid != null)
            {
                typei = TypeGrid.GetAt(x, y);
            }
            // A stored 0, a missing grid, a missing palette or a value past the palette's end all
            // fall back to OutOfFieldType.
            if (Types != null && typei - 1 >= 0 && typei - 1 < Types.Count)
            {
                return Types[typei - 1];
            }
            return OutOfFieldType;
        }

        public int Width
        {
            get
            {
                // Without a grid Width and Height are 0, so Zone's cell mapping yields cell 0 and
                // GetTypeAt returns OutOfFieldType.
                if (TypeGrid == null) return 0;
                return TypeGrid.Width;
            }
        }

        public int Height
        {
            get
            {
                if (TypeGrid == null) return 0;
                return TypeGrid.Height;
            }
        }

        public override string ToString()
        {
            return string.Format("ZoneGround[Types={0} TypeGrid={1}]", Types != null ? Types.Count : 0, TypeGrid);
        }
    }

    /// <summary>
    /// Serialized splat settings for a zone; ToString reports only SplatCount, not the lists.
    /// </summary>
    [ProtoContract]
    public class ZoneSplat
    {
        [ProtoMember(1)]
        public int SplatCount;

        [ProtoMember(2, OverwriteList = true)]
        public List<byte[]> SplatPngs;

        [ProtoMember(3, OverwriteList = true)]
        public List<string> TexNames;

        [ProtoMember(4)]
        public Vec3 Down;

        [ProtoMember(5)]
        public float GlobalScale;

        [ProtoMember(6)]
        public float BlendDepth;

        [ProtoMember(7)]
        public float HeightDepth;

        [ProtoMember(8, OverwriteList = true)]
        public List<float> TexDepths;

        [ProtoMember(9, OverwriteList = true)]
        public List<float> TexHeights;

        [ProtoMember(10)]
        public float Border;

        [ProtoMember(11)]
        public Vec4 MoveDisplacement;

        [ProtoMember(12, OverwriteList = true)]
        public List<Vec4> Moves;

        public override string ToString()
        {
            return string.Format("ZoneSplat[SplatCount={0}]", SplatCount);
        }
    }
}
