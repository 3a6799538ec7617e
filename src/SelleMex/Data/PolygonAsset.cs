/*
 * Protobuf record placing an asset with a 3D position, rotation and scale, plus a 2D hull array
 * that is replaced rather than appended on deserialization.
 */
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
    [ProtoContract]
    public class PolygonAsset
    {
        [ProtoMember(1)]
        public string Asset;
        [ProtoMember(2)]
        public Vec3 RelativePositionWithHeight;
        [ProtoMember(3)]
        public Vec3 Rotation;
        [ProtoMember(4)]
        public Vec3 Scale;
        [ProtoMember(5, OverwriteList = true)]
        public Vec2[] PolygonHull;
    }
}
