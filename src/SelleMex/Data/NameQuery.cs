/*
 * Protobuf message for a name lookup, with flags for whether the name is a player's or a clan's
 * plus the matching player uid and clan id; ToString leaves out the ids.
 */
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public class NameQuery
    {
        [ProtoMember(1)]
        public string Name;

        [ProtoMember(2)]
        public bool IsPlayer;

        [ProtoMember(3)]
        public bool IsClan;

        [ProtoMember(4)]
        public long PlayerEntityUid;

        [ProtoMember(5)]
        public int ClanId;

        public override string ToString()
        {
            return string.Format("[NameQuery Name={0} IsPlayer={1} IsClan={2}]", Name, IsPlayer, IsClan);
        }
    }
}
