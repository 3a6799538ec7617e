/*
 * Protobuf record pairing a position with the time value it was observed at; ToString prints both.
 */
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
    [ProtoContract]
    public class LastKnownLocation
    {
        [ProtoMember(1)]
        public Vec2 Position;
        [ProtoMember(2)]
        public double Time;

        public override string ToString()
        {
            return string.Format("[LastKnownLocation Position={0} Time={1}]", Position, Time);
        }
    }
}
