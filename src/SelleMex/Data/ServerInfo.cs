/*
 * Protobuf and Serializable record of whether opening hours apply, with their integer start and
 * end values.
 */
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    [System.Serializable]
    public class ServerInfo
    {
        [ProtoMember(1)]
        public bool UsesOpenTime;

        [ProtoMember(2)]
        public int OpenTimeStart;

        [ProtoMember(3)]
        public int OpenTimeEnd;
    }
}
