/*
 * A protobuf-serialized login request: the username is tag 1 and the password is tag 2.
 */
using ProtoBuf;

namespace PrilaRia.Common
{
    [ProtoContract]
    public struct MsgLogin
    {
        [ProtoMember(1)]
        public string Username;
        [ProtoMember(2)]
        public string Password;
    }
}
