/*
 * Three-float vector stored with protobuf-net, each component under its fixed ProtoMember tag, 1
 * to 3; Zero and One are shared constants, and ToString prints the vector as (X, Y, Z).
 */
using ProtoBuf;

namespace SelleMex.Data.Core {
    /// <summary>
    /// Float 3D vector of placed assets (offset with height, rotation, scale).
    /// </summary>
    [System.Serializable]
    [ProtoContract]
    public struct Vec3 {
        [ProtoMember(1)] public float X;
        [ProtoMember(2)] public float Y;
        [ProtoMember(3)] public float Z;

        public static readonly Vec3 Zero = new Vec3(0, 0, 0);
        public static readonly Vec3 One = new Vec3(1, 1, 1);

        public Vec3(float x, float y, float z) {
            X = x;
            Y = y;
            Z = z;
        }

        public override string ToString() {
            return string.Format("({0}, {1}, {2})", X, Y, Z);
        }
    }
}
