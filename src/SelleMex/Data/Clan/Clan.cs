/*
 * A protobuf record of a clan's members, leader, recruiter and manager roles, alliance lists and
 * message of the day, together with the logic applied to them. HasPermission grants rights from
 * the leader id and the two role lists. SetLeaderVote records member votes, and
 * CountLeaderVotesAndLeaderUid tallies them into a leading candidate without changing
 * LeaderUniqueId. The role setters create their lists on first use. IsRecruiter, IsManager and
 * IsMemberOfClan treat a null list as empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelleMex.Utils;


namespace SelleMex.Data.Clan
{
    [ProtoBuf.ProtoContract]
    public class Clan
    {
        [ProtoBuf.ProtoMember(1)] public int Id;

        [ProtoBuf.ProtoMember(2)] public string Name;

        // uid lists

        [ProtoBuf.ProtoMember(3, OverwriteList = true)]
        public List<long> MemberUniqueIds;

        [ProtoBuf.ProtoMember(4)] public bool IsSpecialNonPlayerClan;

        /// <summary>
        /// Each voter has at most one entry, so a later vote by the same voter replaces the earlier
        /// one.
        /// </summary>
        [ProtoBuf.ProtoMember(5, OverwriteList = true)]
        public Dictionary<long, long> MemberUniqueIdLeaderVoteMap; // maps from a member uid to another member uid that he wants to become leader

        /// <summary>
        /// A value of 0 means no leader, and HasPermission then grants every right to any uid.
        /// </summary>
        [ProtoBuf.ProtoMember(6)] public long LeaderUniqueId = 0;

        /// <summary>
        /// Recruiters may kick and invite, as decided in HasPermission.
        /// </summary>
        [ProtoBuf.ProtoMember(7, OverwriteList = true)]
        public List<long> RecruiterUids;

        /// <summary>
        /// Managers may manage access, alliances and the message of the day, as decided in
        /// HasPermission.
        /// </summary>
        [ProtoBuf.ProtoMember(8, OverwriteList = true)]
        public List<long> ManagerUids;

        [ProtoBuf.ProtoMember(9, OverwriteList = true)]
        public List<int> AllianceFriendClanIds;

        [ProtoBuf.ProtoMember(10, OverwriteList = true)]
        public List<int> AllianceEnemyClanIds;

        [ProtoBuf.ProtoMember(11)]
        public string MessageOfTheDay;


        public bool HasPermission(long uid, ClanRight permission)
        {
            // Membership of uid is not checked. The leader, or any caller when there is no leader,
            // passes for every right, including PERMIT_DISBAND and PERMIT_TRANSFER_LEADERSHIP,
            // which no role grants.
            if (this.LeaderUniqueId == 0 || this.LeaderUniqueId == uid)
            {
                return true;
            }

            // Each role maps to a fixed set of rights, and a uid in both role lists gets the union
            // of both sets. PERMIT_DISBAND, PERMIT_APPOINT_RECRUITER, PERMIT_APPOINT_MANAGER and
            // PERMIT_TRANSFER_LEADERSHIP fall through to false for everyone except the leader.
            if (permission == ClanRight.PERMIT_KICK && IsRecruiter(uid))
            {
                return true;
            }

            if (permission == ClanRight.PERMIT_INVITE && IsRecruiter(uid))
            {
                return true;
            }

            if (permission == ClanRight.PERMIT_MANAGE_ACCESS && IsManager(uid))
            {
                return true;
            }

            if (permission == ClanRight.PERMIT_MOTD && IsManager(uid))
            {
                return true;
            }

            if (permission == ClanRight.PERMIT_MANAGE_ALLIANCE && IsManager(uid))
            {
                return true;
            }

            return false;
        }

        public void SetLeaderVote(long voterUniqueId, long voteForLeaderUniqueId)
        {
            // Both the voter and the candidate must be current members, otherwise the call does
            // nothing. Voting for oneself is allowed.
            if (this.MemberUniqueIds.Contains(voterUniqueId) && this.MemberUniqueIds.Contains(voteForLeaderUniqueId))
            {
                if (this.MemberUniqueIdLeaderVoteMap == null)
                {
                    this.MemberUniqueIdLeaderVoteMap = new Dictionary<long, long>();
                }

                // Assigning through the indexer overwrites any earlier vote by this voter.
                this.MemberUniqueIdLeaderVoteMap[voterUniqueId] = voteForLeaderUniqueId;
            }
        }

        /// <summary>
        /// Votes are checked again against the current membership. Votes cast by or for uids no
        /// longer in MemberUniqueIds are therefore dropped from both the counts and the result.
        /// </summary>
        public UKTuple<Dictionary<long, int>, long> CountLeaderVotesAndLeaderUid()
        {
            var auidToCount = new Dictionary<long, int>();
            var memberUids = new HashSet<long>();

            foreach (long memberUniqueId in MemberUniqueIds)
            {
                memberUids.Add(memberUniqueId);
            }

            // Only a strictly higher count replaces the current leader, so a tie goes to the
            // candidate that reached the count first in the map's enumeration order. For example,
            // votes A, B, B, A give A=1, then B=1 (no change), then B=2 (B leads), then A=2 (no
            // change), so B wins.
            int leaderCountMax = 0;
            long leaderUniqueId = 0;

            if (this.MemberUniqueIdLeaderVoteMap != null)
            {
                foreach (var entry in this.MemberUniqueIdLeaderVoteMap)
                {
                    long villagerAuid = entry.Key;
                    long leaderAuid = entry.Value;

                    if (memberUids.Contains(villagerAuid) && memberUids.Contains(leaderAuid))
                    {
                        auidToCount.Increment(leaderAuid, 1);

                        int curLeaderCount = auidToCount[leaderAuid];
                        if (curLeaderCount > leaderCountMax)
                        {
                            leaderCountMax = curLeaderCount;
                            leaderUniqueId = leaderAuid;
                        }
                    }
                }
            }

            // With no valid votes, the counts are empty and the uid is 0.
            return new UKTuple<Dictionary<long, int>, long>(auidToCount, leaderUniqueId);
        }

        public override string ToString()
        {
            // A null member list prints as 0 members.
            return
                string.Format("[Clan Id={0} Name={1} Members={2} Leader={3}]",
                    Id, Name, (this.MemberUniqueIds != null) ? this.MemberUniqueIds.Count : 0, this.LeaderUniqueId);
        }

        public bool IsRecruiter(long memberUniqueId)
        {
            return this.RecruiterUids != null && this.RecruiterUids.Contains(memberUniqueId);
        }

        public bool IsManager(long memberUniqueId)
        {
            return this.ManagerUids != null && this.ManagerUids.Contains(memberUniqueId);
        }

        /// <summary>
        /// Add does not check for an existing entry, and List.Remove removes only the first
        /// occurrence. Membership of the uid is not checked either.
        /// </summary>
        public void SetIsRecruiter(long memberUniqueId, bool isRecruiter)
        {
            if (isRecruiter)
            {
                if (RecruiterUids == null)
                {
                    RecruiterUids = new List<long>();
                }
                RecruiterUids.Add(memberUniqueId);
            }
            else
            {
                if (RecruiterUids != null)
                {
                    RecruiterUids.Remove(memberUniqueId);
                }
            }
        }

        /// <summary>
        /// Follows the same pattern as SetIsRecruiter, applied to ManagerUids.
        /// </summary>
        public void SetIsManager(long memberUniqueId, bool isManager)
        {
            if (isManager)
            {
                if (ManagerUids == null)
                {
                    ManagerUids = new List<long>();
                }
                ManagerUids.Add(memberUniqueId);
            }
            else
            {
                if (ManagerUids != null)
                {
                    ManagerUids.Remove(memberUniqueId);
                }
            }
        }

        public bool IsMemberOfClan(long memberUniqueId)
        {
            return MemberUniqueIds != null && MemberUniqueIds.Contains(memberUniqueId);
        }

        /// <summary>
        /// Protobuf-net stores these as their integer values, for example in ClanInfo.Rights.
        /// Changing a number changes what stored or sent data means.
        /// </summary>
        public enum ClanRight
        {
            PERMIT_INVITE = 0,
            PERMIT_KICK = 1,
            PERMIT_DISBAND = 2,
            PERMIT_APPOINT_RECRUITER = 3,
            PERMIT_MANAGE_ACCESS = 4,
            PERMIT_TRANSFER_LEADERSHIP = 5,
            PERMIT_APPOINT_MANAGER = 6,
            PERMIT_MANAGE_ALLIANCE = 7,
            PERMIT_MOTD = 8,
        }
    }
}
