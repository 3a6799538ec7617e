/*
 * A protobuf snapshot of a clan that carries a SelfUniqueId and a list of granted Rights alongside
 * per-member details, vote totals and the role and alliance lists. GetLeaderName looks up the
 * leader among Members by uid. HasRight only checks the Rights list and does not recompute
 * permissions from the roles.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace SelleMex.Data.Clan
{
    [ProtoBuf.ProtoContract]
    public class ClanInfo
    {
        [ProtoBuf.ProtoContract]
        public class MemberInfo
        {
            [ProtoBuf.ProtoMember(1)] public long Id;

            [ProtoBuf.ProtoMember(2)] public String Name;

            [ProtoBuf.ProtoMember(3)] public bool IsOnline;

            /// <summary>
            /// Holds the number of leader votes this member received.
            /// </summary>
            [ProtoBuf.ProtoMember(4)] public int Votes;

            [ProtoBuf.ProtoMember(5)] public int EntityId;

            [ProtoBuf.ProtoMember(6)] public string ServerId;
        }

        [ProtoBuf.ProtoMember(1)] public int Id;

        [ProtoBuf.ProtoMember(2)] public string Name;

        [ProtoBuf.ProtoMember(3)] public int MemberCount;

        [ProtoBuf.ProtoMember(4)] public long VotedForMemberUniqueId; // 0 for none

        [ProtoBuf.ProtoMember(5)] public long LeaderUniqueId;

        /// <summary>
        /// HasRight tests only this list. A null list means no rights at all.
        /// </summary>
        [ProtoBuf.ProtoMember(6, OverwriteList = true)]
        public List<SelleMex.Data.Clan.Clan.ClanRight> Rights;

        [ProtoBuf.ProtoMember(7, OverwriteList = true)]
        public List<MemberInfo> Members;

        [ProtoBuf.ProtoMember(8)] public long SelfUniqueId;

        [ProtoBuf.ProtoMember(9, OverwriteList = true)]
        public List<long> RecruiterUids;

        [ProtoBuf.ProtoMember(10, OverwriteList = true)]
        public List<long> ManagerUids;

        [ProtoBuf.ProtoMember(11, OverwriteList = true)]
        public List<int> AllianceFriendClanIds;

        [ProtoBuf.ProtoMember(12, OverwriteList = true)]
        public List<int> AllianceEnemyClanIds;

        [ProtoBuf.ProtoMember(13)] public string MessageOfTheDay;

        public string GetLeaderName()
        {
            if (Members != null)
            {
                // The first member with a matching uid wins. A leaderless clan, where the leader
                // uid is 0 and matches no member, also falls through to "???".
                MemberInfo leader = Members.FirstOrDefault(it => (it.Id == LeaderUniqueId));

                if (leader != null)
                {
                    return leader.Name;
                }
            }

            return "???";
        }

        public bool HasRight(Clan.ClanRight right)
        {
            return (this.Rights != null && this.Rights.Contains(right));
        }
    }
}
