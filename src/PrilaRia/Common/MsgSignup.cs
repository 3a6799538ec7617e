/*
 * A protobuf-serialized signup request, laid out the same way as MsgLogin.
 */
using ProtoBuf;

namespace PrilaRia.Common
{
    [ProtoContract]
    public struct MsgSignup
    {
        [ProtoMember(1)]
        public string Username;
        [ProtoMember(2)]
        public string Password;
    }
}
