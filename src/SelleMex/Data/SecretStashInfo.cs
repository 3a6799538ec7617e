/*
 * Protobuf record linking an entity unique id to a position and an item container id.
 */
using SelleMex.Data.Core;
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public class SecretStashInfo
    {
        [ProtoMember(1)]
        public long EntityUniqueId;

        [ProtoMember(2)]
        public Vec2 Position;

        [ProtoMember(3)]
        public int ItemContainerId;
    }
}
