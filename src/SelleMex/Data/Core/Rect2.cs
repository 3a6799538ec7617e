/*
 * An axis-aligned rectangle stored as a center and half-extents with y growing upward, serialized
 * through protobuf-net. Edge setters keep the opposite edge fixed by recomputing both center and
 * extent, so Left, Right, Top, Bottom, Min and Max can be set one at a time, while Width, Height
 * and Size resize around the fixed center.
 */
using System;
using System.Linq;
using ProtoBuf;

namespace SelleMex.Data.Core {
    [ProtoContract]
    public struct Rect2 {
        [ProtoMember(1)] public Vec2 Center;
        [ProtoMember(2)] public Vec2 Extents;

        public static readonly Rect2 Zero = new Rect2(Vec2.Zero, Vec2.Zero);

        public Rect2(float left, float bottom, float right, float top) {
            // (0,0,4,2) gives Center (2,1) and Extents (2,1).
            Center = new Vec2((left + right) / 2, (bottom + top) / 2);
            Extents = new Vec2((right - left) / 2, (top - bottom) / 2);
        }

        /// <summary>
        /// extend is the half-size, not the full size.
        /// </summary>
        public Rect2(Vec2 center, Vec2 extend) {
            Center = center;
            Extents = extend;
        }

        public float Left {
            get { return Center.X - Extents.X; }
            set {
                // Reads Right before moving Center, since Right derives from Center: on 0..4, Left
                // = 1 gives Center 2.5 and Extents 1.5, and Right stays 4.
                var r = Right;
                Center.X = (value + r) / 2;
                Extents.X = (r - value) / 2;
            }
        }

        public float Right {
            get { return Center.X + Extents.X; }
            set {
                var l = Left;
                Center.X = (value + l) / 2;
                Extents.X = (value - l) / 2;
            }
        }

        public float Top {
            get { return Center.Y + Extents.Y; }
            set {
                var b = Bottom;
                Center.Y = (value + b) / 2;
                Extents.Y = (value - b) / 2;
            }
        }

        public float Bottom {
            get { return Center.Y - Extents.Y; }
            set {
                var t = Top;
                Center.Y = (value + t) / 2;
                Extents.Y = (t - value) / 2;
            }
        }

        public float Width {
            get { return Size.X; }
            // Keeps Center, so both edges move: a width of 4 centered at 2, set to 2, spans 1..3.
            set { Extents.X = value / 2; }
        }

        public float Height {
            get { return Size.Y; }
            set { Extents.Y = value / 2; }
        }

        public Vec2 Size {
            get { return Extents * 2; }
            set { Extents = value / 2; }
        }

        public Vec2 Min {
            get { return new Vec2(Left, Bottom); }
            set {
                // Each edge setter keeps its opposite edge, so assigning Min leaves Max unchanged.
                Left = value.X;
                Bottom = value.Y;
            }
        }

        public Vec2 Max {
            get { return new Vec2(Right, Top); }
            set {
                Right = value.X;
                Top = value.Y;
            }
        }

        public void ExpandTo(Vec2 p) {
            // Uses the center to pick which edge may move, and Min/Max so points already inside
            // change nothing: a zero rectangle at (0,0) expanded to (3,-2) gets Right 3, Bottom -2
            // and Center (1.5,-1).
            if (p.X < Center.X) Left = Math.Min(p.X, Left);
            else if (p.X > Center.X) Right = Math.Max(p.X, Right);
            if (p.Y < Center.Y) Bottom = Math.Min(p.Y, Bottom);
            else if (p.Y > Center.Y) Top = Math.Max(p.Y, Top);
        }

        public void ExpandTo(Rect2 r) {
            // Grows to the bounding box of both rectangles.
            Left = Math.Min(Left, r.Left);
            Bottom = Math.Min(Bottom, r.Bottom);
            Right = Math.Max(Right, r.Right);
            Top = Math.Max(Top, r.Top);
        }

        public static Rect2 operator +(Rect2 r, Vec2 translate) {
            return new Rect2(r.Center + translate, r.Extents);
        }

        public static Rect2 operator -(Rect2 r, Vec2 translate) {
            return r + (-1 * translate);
        }

        public bool Contains(Vec2 p) {
            // Edges are inclusive.
            return p.X >= Left && p.X <= Right && p.Y >= Bottom && p.Y <= Top;
        }

        public override bool Equals(object obj) {
            return obj is Rect2 && this == (Rect2)obj;
        }

        public override int GetHashCode() {
            return Center.GetHashCode() ^ Extents.GetHashCode();
        }

        public static bool operator ==(Rect2 a, Rect2 b) {
            return a.Center == b.Center
                && a.Extents == b.Extents;
        }

        public static bool operator !=(Rect2 a, Rect2 b) {
            return !(a == b);
        }

        public float Area {
            get { return Size.X * Size.Y; }
        }

        public bool Overlap(Rect2 other) {
            // Touching edges count as overlapping.
            return Left <= other.Right && other.Left <= Right
                && Bottom <= other.Top && other.Bottom <= Top;
        }

        public Rect2 Intersect(Rect2 other) {
            // 0..4 with 2..6 gives 2..4; disjoint inputs give Left above Right, so check Overlap
            // first.
            float l = Math.Max(other.Left, Left);
            float b = Math.Max(other.Bottom, Bottom);
            float r = Math.Min(other.Right, Right);
            float t = Math.Min(other.Top, Top);
            return new Rect2(l, b, r, t);
        }

        public Rect2 Grow(float extend) {
            var rv = this;
            // Each side moves out by extend, so the width grows by 2*extend; negative values
            // shrink it.
            rv.Extents += Vec2.One * extend;
            return rv;
        }

        public override string ToString() {
            return string.Format("[Center={0} Extents={1} Min={2} Max={3}]", Center, Extents, Min, Max);
        }

        public static Rect2 FromBottomLeftSize(Vec2 bottomLeft, Vec2 size) {
            // The center is bottomLeft plus half the size.
            return new Rect2(bottomLeft + size / 2, size / 2);
        }
    }
}
