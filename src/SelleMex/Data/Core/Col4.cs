/*
 * An RGBA color of four floats, serialized through protobuf-net, whose named constants use the 0
 * to 1 range with alpha 1. Equality compares all four channels exactly, and SetA returns a changed
 * copy, leaving the value it was called on as it was.
 */
using ProtoBuf;

namespace SelleMex.Data.Core {
    [ProtoContract]
    public struct Col4 {
        [ProtoMember(1)] public float R;
        [ProtoMember(2)] public float G;
        [ProtoMember(3)] public float B;
        [ProtoMember(4)] public float A;

        public static readonly Col4 Black = new Col4(0, 0, 0, 1);
        public static readonly Col4 White = new Col4(1, 1, 1, 1);
        public static readonly Col4 Red = new Col4(1, 0, 0, 1);
        public static readonly Col4 Blue = new Col4(0, 0, 1, 1);
        public static readonly Col4 Green = new Col4(0, 1, 0, 1);
        public static readonly Col4 Yellow = new Col4(1, 1, 0, 1);
        public static readonly Col4 Magenta = new Col4(1, 0, 1, 1);

        /// <summary>
        /// Alpha defaults to 1, fully opaque.
        /// </summary>
        public Col4(float r, float g, float b) {
            R = r;
            G = g;
            B = b;
            A = 1;
        }

        public Col4(float r, float g, float b, float a) {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public override bool Equals(object obj) {
            return obj is Col4 && this == (Col4)obj;
        }

        public override int GetHashCode() {
            // XOR makes channel-permuted colors collide, e.g. Red and Green share a hash; == still
            // tells them apart.
            return R.GetHashCode() ^ G.GetHashCode()
                ^ B.GetHashCode() ^ A.GetHashCode();
        }

        public static bool operator ==(Col4 a, Col4 b) {
            // Exact float comparison: colors that differ only by rounding error are unequal.
            return a.R == b.R
                && a.G == b.G
                && a.B == b.B
                && a.A == b.A;
        }

        public static bool operator !=(Col4 a, Col4 b) {
            return !(a == b);
        }

        public Col4 SetA(float a) {
            Col4 copy = this;
            copy.A = a;
            return copy;
        }

        public override string ToString() {
            return string.Format("({0}|{1}|{2}|{3})", R, G, B, A);
        }

    }
}
