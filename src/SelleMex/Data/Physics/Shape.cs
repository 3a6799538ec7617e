/*
 * Defines protobuf-serializable collision shapes and a rectangle that shrinks over time. Shape is
 * a base type whose circle and polygon forms are registered as subtypes, so a Shape field keeps
 * its concrete type when serialized. ShrinkingBox moves each edge of MaxRect toward MinRect over
 * ShrinkTime, starting at BaseTime.
 */
using SelleMex.Data.Core;
using SelleMex.Data.Physics;
using ProtoBuf;
using System.Xml.Serialization;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Physics {
    /// <summary>
    /// Tags 100 and 101 identify the subtype on the wire and must stay unchanged for stored data to
    /// read back.
    /// </summary>
    [ProtoContract]
    [ProtoInclude(100, typeof(ShapeCircle))]
    [ProtoInclude(101, typeof(ShapePolygon))]
    public class Shape {
    }

    [ProtoContract]
    public class ShapeCircle : Shape {
        [ProtoMember(1)]
        public Vec2 Position;
        [ProtoMember(2)]
        public float Radius;
    }

    [ProtoContract]
    public class ShapePolygon : Shape {
        [ProtoMember(1, OverwriteList = true)]
        public Vec2[] Polygon;
    }

    [ProtoContract]
    public class ShrinkingBox {
        [ProtoMember(1)]
        public Rect2 MaxRect;
        [ProtoMember(2)]
        public double BaseTime;
        [ProtoMember(3)]
        public Rect2 MinRect;
        [ProtoMember(4)]
        public double ShrinkTime;

        public Rect2 CalculateAt(double time) {
            var rect = MaxRect;
            // Maps time from the range BaseTime to BaseTime+ShrinkTime onto 0 to 1. For example,
            // BaseTime 10, ShrinkTime 20 and time 20 give t 0.5, so each edge lies halfway between
            // its MaxRect and MinRect value.
            var t = (float)GameMathHelper.MapInto(time, BaseTime, BaseTime + ShrinkTime, 0, 1);
            rect.Left = GameMathHelper.MapInto(t, 0, 1, MaxRect.Left, MinRect.Left);
            rect.Right = GameMathHelper.MapInto(t, 0, 1, MaxRect.Right, MinRect.Right);
            rect.Top = GameMathHelper.MapInto(t, 0, 1, MaxRect.Top, MinRect.Top);
            rect.Bottom = GameMathHelper.MapInto(t, 0, 1, MaxRect.Bottom, MinRect.Bottom);
            return rect;
        }

        public override string ToString() {
            return string.Format("[ShrinkingBox MaxRect={0} BaseTime={1} MinRect={2} ShrinkTime={3}]", MaxRect, BaseTime, MinRect, ShrinkTime);
        }
    }
}
