/*
 * Protobuf record of a projectile's state: id, current position, speed, radius, start and end
 * positions with their start and end times, asset name, source entity id and a flag for destroying
 * it on collision. ToString prints the id and the three positions.
 */
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
    [ProtoContract]
    public class Projectile
    {
        [ProtoMember(1)]
        public int Id;

        [ProtoMember(2)]
        public Vec2 Position;

        [ProtoMember(3)]
        public float Speed;

        [ProtoMember(4)]
        public float Radius;

        [ProtoMember(5)]
        public Vec2 PositionStart;

        [ProtoMember(6)]
        public Vec2 PositionEnd;

        [ProtoMember(7)]
        public double TimeStart;

        [ProtoMember(8)]
        public double TimeEnd;

        [ProtoMember(9)]
        public string Asset;

        [ProtoMember(10)]
        public int SourceEntityId;

        [ProtoMember(11)]
        public bool DestroyOnCollision;

        public override string ToString()
        {
            return string.Format("[Projectile Id={0} Pos={1} Start={2} End={3}]", Id, Position, PositionStart, PositionEnd);
        }
    }
}
