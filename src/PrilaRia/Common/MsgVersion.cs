/*
 * A protobuf-serialized message that holds one integer version under tag 1.
 */
using ProtoBuf;

namespace PrilaRia.Common
{
    [ProtoContract]
    public struct MsgVersion
    {
        [ProtoMember(1)]
        public int Version;
    }
}
