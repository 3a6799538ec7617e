/*
 * Four protobuf structs for the respect feature: the status of the current donation phase, a
 * respect grant to a player and a clan, one entry of the respect history, and one clan judgement
 * round. Timestamps are stored as int Unix time values, and the computed properties IsClan and
 * IsInFuture carry no tag, so they are derived on the receiving side rather than sent.
 */
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public struct GeneralRespectInfo
    {
        [ProtoMember(1)]
        public int UnixTimestampEndOfRespectPhase;   //unix time when round is finished, or 0 for unknown or end of current round etc.
        [ProtoMember(2)]
        public bool IsDonationPossible;
        [ProtoMember(3)]
        public int DonationTokensLeft;
        [ProtoMember(4)]
        public int ActiveXpPerToken;
        [ProtoMember(5)]
        public bool HasDonatedThisRound;
        [ProtoMember(6)]
        public int ActiveXpTillNextToken;

        public override string ToString()
        {
            return string.Format("GeneralRespectInfo[EndOfPhase={0} IsDonationPossible={1} DonationTokensLeft={2}]", UnixTimestampEndOfRespectPhase, IsDonationPossible, DonationTokensLeft);
        }
    }

    [ProtoContract]
    public struct GiveRespectInfo
    {
        [ProtoMember(1)]
        public string PlayerName;
        [ProtoMember(2)]
        public int PlayerPoints;
        /// <summary>
        /// Separate IsPlayer and IsClan flags let a grant name a player, a clan, both or neither,
        /// unlike RespectHistoryEntry.
        /// </summary>
        [ProtoMember(3)]
        public bool IsPlayer;
        [ProtoMember(4)]
        public string ClanName;
        [ProtoMember(5)]
        public int ClanPoints;
        [ProtoMember(6)]
        public bool IsClan;

        public override string ToString()
        {
            return string.Format("GiveRespectInfo[Player {0} {1} {2} / Clan {3} {4} {5}]", PlayerName, PlayerPoints, IsPlayer, ClanName, ClanPoints, IsClan);
        }
    }

    [ProtoContract]
    public struct RespectHistoryEntry
    {
        [ProtoMember(1)]
        public string Name;
        [ProtoMember(2)]
        public int Points;
        [ProtoMember(3)]
        public bool IsPlayer;
        [ProtoMember(4)]
        public int UnixTimestamp;
        /// <summary>
        /// ToString prints a false value as manually.
        /// </summary>
        [ProtoMember(5)]
        public bool IsRandom;
        
        /// <summary>
        /// Every entry counts as exactly one kind, so IsPlayer false means clan.
        /// </summary>
        public bool IsClan { get { return !IsPlayer; } }

        public override string ToString()
        {
            return string.Format("RespectHistoryEntry[UnixTime={0} {1} {2} {3} {4}]", UnixTimestamp, Name, Points, IsPlayer ? "player" : "clan", IsRandom ? "random" : "manually");
        }
    }

    [ProtoContract]
    public struct ClanJudgementHistoryEntry
    {
        [ProtoMember(1)]
        public int Round;
        [ProtoMember(2)]
        public int Points;
        [ProtoMember(3)]
        public int UnixTimestamp;
        [ProtoMember(4)]
        public bool WasJudged;
        [ProtoMember(5)]
        public int Rank;

        /// <summary>
        /// Compares with the current Unix time on every read, so the same entry turns false once
        /// that moment has passed.
        /// </summary>
        public bool IsInFuture { get { return UnixTimestamp > TimeUtils.UnixTimestamp(); } }

        public override string ToString()
        {
            return string.Format("ClanJudgementHistoryEntry[Round={0} Points={1} UnixTS={2} WasJudged={3} Rank={4}]", 
                Round, Points, UnixTimestamp, WasJudged, Rank);
        }
    }
}
