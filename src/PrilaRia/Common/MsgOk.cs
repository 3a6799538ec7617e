/*
 * A protobuf-serialized result: the Ok flag is tag 1 and the error text is tag 2.
 */
using ProtoBuf;

namespace PrilaRia.Common
{
    [ProtoContract]
    public struct MsgOk
    {
        [ProtoMember(1)]
        public bool Ok;
        [ProtoMember(2)]
        public string Error;
    }
}
