/*
 * A protobuf record pairing an id with lists of friend and enemy clan ids. Deserialization
 * replaces these lists instead of appending to them.
 */
using System.Collections.Generic;
using SelleMex.Utils;


namespace SelleMex.Data.Clan
{
    [ProtoBuf.ProtoContract]
    public class ClanAlliance
    {
        [ProtoBuf.ProtoMember(1)] public int Id;

        [ProtoBuf.ProtoMember(2, OverwriteList = true)]
        public List<int> AllianceFriendClanIds;

        [ProtoBuf.ProtoMember(3, OverwriteList = true)]
        public List<int> AllianceEnemyClanIds;
    }
}
