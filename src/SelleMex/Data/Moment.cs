/*
 * Protobuf struct wrapping a single double time value, which ToString prints.
 */
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public struct Moment
    {
        [ProtoMember(1)]
        public double Time;
        public override string ToString()
        {
            return string.Format("[Moment Time={0}]", Time);
        }
    }
}
