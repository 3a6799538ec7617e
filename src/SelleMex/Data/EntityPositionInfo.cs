/*
 * Pairs an entity id with its position as a protobuf contract.
 */
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
    [ProtoContract]
    public class EntityPositionInfo
    {
        [ProtoMember(1)] public int Id;
        [ProtoMember(2)] public Vec2 Position;
    }
}
