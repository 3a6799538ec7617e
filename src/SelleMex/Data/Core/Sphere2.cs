/*
 * A circle given by center Position and Radius, serialized through protobuf-net; Contains and
 * Overlap use the true distance between centers with boundaries inclusive, and AABB gives the
 * enclosing square.
 */
using ProtoBuf;

namespace SelleMex.Data.Core {
    [ProtoContract]
    public struct Sphere2 {
        [ProtoMember(1)] public Vec2 Position;
        [ProtoMember(2)] public float Radius;

        public static readonly Sphere2 Zero = new Sphere2(Vec2.Zero, 0);

        public float Diameter {
            get { return Radius * 2f; }
            set { Radius = value / 2f; }
        }

        public Sphere2(Vec2 position, float radius) {
            Position = position;
            Radius = radius;
        }

        public Rect2 AABB() {
            // Radius serves as both half-extents, so the square's side equals the diameter.
            return new Rect2(Position, new Vec2(Radius, Radius));
        }

        public bool Contains(Vec2 p) {
            return Position.DistTo(p) <= Radius;
        }

        public override bool Equals(object obj) {
            return obj is Sphere2 && this == (Sphere2)obj;
        }

        public override int GetHashCode() {
            // XOR hash; equal circles hash equal.
            return Position.GetHashCode() ^ Radius.GetHashCode();
        }

        public static bool operator ==(Sphere2 a, Sphere2 b) {
            return a.Position == b.Position
                && a.Radius == b.Radius;
        }

        public static bool operator !=(Sphere2 a, Sphere2 b) {
            return !(a == b);
        }

        public override string ToString() {
            return string.Format("[Position={0} Radius={1}]", Position, Radius);
        }

        public bool Overlap(Sphere2 other) {
            // Touching circles count: centers 5 apart with radii 2 and 3 give 5 <= 5, true.
            return Position.DistTo(other.Position) <= Radius + other.Radius;
        }
    }
}
