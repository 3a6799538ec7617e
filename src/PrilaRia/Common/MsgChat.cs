/*
 * A protobuf-serialized chat message: the sender nick is tag 1 and the text is tag 2.
 */
using ProtoBuf;

namespace PrilaRia.Common
{
    [ProtoContract]
    public struct MsgChat
    {
        [ProtoMember(1)]
        public string Nick;
        [ProtoMember(2)]
        public string Text;
    }
}
