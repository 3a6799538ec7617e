using System.Collections.Generic;
using ProtoBuf;
using Artemis;
using Artemis.Attributes;
using SelleMex.Data.Item;
using SelleMex.Utils;

using UnityEngine;
using System.Linq;

/// <summary>
/// Most dramatic naming done here...
/// </summary>
[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACRespectClanDonation : ComponentSerializable {
	/// <summary>
	/// The total donation amount for each item group
	/// The key is the itemCategory.
	/// since 2020/03/26: Need to be recalculated after(!) deserialization
	/// </summary>
	[ProtoMember(1, OverwriteList = true)]
	public Dictionary<string, float> GroupAmountDonatedMap;
	/// <summary>
	/// Time when this this donation snaphot was last processed.
	/// Old entry from the time when we have only one clan to process.
	/// </summary>
	[ProtoMember(3)]
	public double TimeOfLastProcessing;
	/// <summary>
	/// Matches the clan id to the donation points they have "made" 
	/// For now this variable is only a snapshot to judge a megaborg round.
	/// since 2020/03/26: Need to be recalculated after(!) deserialization
	/// </summary>
	[ProtoMember(4, OverwriteList = true)]
	public Dictionary<int, float> ClanIdDonationPointsMap;
	/// <summary>
	/// The turn we've completed processing.
	/// We used that to determine for which round we need to reset the Donation points map
	/// </summary>
	[ProtoMember(5)]
	public int NumberOfRoundsProcessed;
	/// <summary>
	/// The points of the winning clans per round.
	/// Here we're tracking the total donation points which determine each rank in a megaborg round
	/// </summary>
	[ProtoMember(6, OverwriteList = true)]
	public List<int> PointsPerRound;
	/// <summary>
	/// This is the factor with which your base value is divided by.
	/// One donation item group will take your own clanhall snow globe or whatever item until this item group is satisified.
	/// You have more importants, then donating the lowest value (which will be useless over time and free mats for the clhhalls).
	/// The base values are meant be be tuned with this value the same.
	/// </summary>
	[ProtoMember(7)]
	public float Factor;
	/// <summary>
	/// Here we store the time of each round/judgement.
	/// We need that, so we can query the upcoming judgement in every clan hall.
	/// </summary>
	[ProtoMember(8, OverwriteList = true)]
	public List<double> TimeOfRound;
	/// <summary>
	/// Matches donation group to its actual base value (env UID)
	/// </summary>
	[ProtoMember(10, OverwriteList = true)]
	public Dictionary<string, float> GroupBaseValMap;

	/// <summary>
	/// We will store the donation points needed to calculate the safety phase per each judgement phase that happen!
	/// </summary>
	[ProtoMember(11, OverwriteList = true)]
	public List<float> MinDonationPointsForSafety;

	[ProtoMember(12)]
	public string CityCenterLabel;

	public List<int> DonationSortedClanIds;

	[ProtoMember(13)]
	public string OnJudgementPhase;

	[ProtoContract]
	public class ClanJudgementHistoryEntry
	{
		[ProtoMember(1)]
		public int Round;
		[ProtoMember(2)]
		public int Rank;
		[ProtoMember(3)]
		public float Points;
	}

	[ProtoMember(14, OverwriteList = true)]
	public Dictionary<int, List<ClanJudgementHistoryEntry>> ClanIdJudgementHistoryMap;

	[ProtoMember(15, OverwriteList = true)]
	public List<int> UnixTimestampOfJudgementRounds;
	
	[ProtoMember(16)]
	public float CurrentDonationPointsForSafety;

	[ProtoMember(17)]
	public float MultiplierCcu;

	[ProtoMember(18)]
	public float TargetPeakCcu;

	[ProtoMember(19)]
	public bool IsCurrentDonationPointsForSafetyInitialized;
    /// <summary>
    /// Next judgement time, taken from the schedule by the number of rounds already done; with 3
    /// rounds scheduled and 3 processed it returns double.MaxValue, meaning none pending.
    /// </summary>
    public double TimeOfNextProcessing
    {
        get
        {
            if(TimeOfRound == null || NumberOfRoundsProcessed >= TimeOfRound.Count) {
                // This is a very rare case that this gets called before NumberOfRoundsProcessed has been updated before the apocalypse time
                return double.MaxValue;
            }
            return TimeOfRound[NumberOfRoundsProcessed];
        }
    }

    public override string ToString()
    {
        return string.Format("ACRespectClanDonation[]");
    }

    /// <summary>
    /// This calculates the final donation score for each item.
    /// A snow glob donated (e.g. 1st globe: 10, 2nd globe: 5, 3rd snow glob: 3 ...) is equal to a favour token from the DLC (favToken units in inventory will be the same factor as a snow glob)
    /// This is part of the multiplier and needs to be multiplied with base value and result into a final amount/value for the donation score
    /// </summary>
    public static float CalculateDonationPointsMultiplierFromGroup(float baseValue, float baseAmountDonated, float additionalAmountDonated, float tierMultiplier)
    {
        // The divisor shrinks slowly: four nested square roots give the 16th root. Example: base
        // 16, donated 1 gives 16/16^(1/16)≈16/1.19≈13.5. The Max keeps the divisor at least 1, so
        // points never exceed baseValue*tierMultiplier.
        float sumDonated = additionalAmountDonated + baseAmountDonated;
        // 2020/03/23 balance change: reorder the apply of the sqrt multiple times to make the whole amount shrink/reduce slower.
        return baseValue / Mathf.Max(1f, Mathf.Sqrt(Mathf.Sqrt(Mathf.Sqrt(Mathf.Sqrt(sumDonated * baseValue))))) * tierMultiplier;
    }

    /// <summary>
    /// Same as the single item, but averaged out for 0..n amount of items
    /// </summary>
    /// <param name="content"></param>
    /// <param name="donationGroupNames"></param>
    /// <param name="baseAmountDonatedMap"></param>
    /// <param name="groupBaseValMap"></param>
    /// <param name="stackChunk"></param>
    /// <returns>Points, itemGroup Points</returns>
    public static UKTuple<float, Dictionary<string, float>> CalcualteDonationPointsForManyItems(IEnumerable<UKTuple<Item, ItemDefinition>> content, IEnumerable<string> donationGroupNames, Dictionary<string, float> baseAmountDonatedMap, Dictionary<string, float> groupBaseValMap, float stackChunk) {
        var itemGroupToPoints = new Dictionary<string, float>();
        var sum = 0f;
        foreach (var kv in content) {
            if(donationGroupNames.Contains(kv.Item2.ClanDonationGroup)) {
                var stacks = kv.Item1.Stacks;
                var baseAmountDonated = NumberDictionaryUtils.Get(baseAmountDonatedMap, kv.Item2.ClanDonationGroup, 0f);
                // Points already given to this group in the same call count as prior donations, so
                // later items of the same group in one batch are worth less.
                var amountDonated = NumberDictionaryUtils.Get(itemGroupToPoints, kv.Item2.ClanDonationGroup, 0f);
                var groupBaseVal = NumberDictionaryUtils.Get(groupBaseValMap, kv.Item2.ClanDonationGroup, 0f);
                var tierMultiplier = kv.Item2.ClanDonationMultiplier;
                var points = ACRespectClanDonation.CalcualteDonationPointsForItemDef(groupBaseVal, baseAmountDonated + amountDonated, stacks, stackChunk, tierMultiplier);
                sum += points;
                NumberDictionaryUtils.Increment(itemGroupToPoints, kv.Item2.ClanDonationGroup, points);
            }
        }
        return new UKTuple<float, Dictionary<string, float>>(sum, itemGroupToPoints);
    }

    /// <summary>
    /// Scores stacks in chunks of stackChunk, each chunk priced after what earlier chunks added.
    /// Example: 10 stacks with chunk 4 are priced as 4, 4 and 2. stackChunk must be positive or the
    /// loop never ends.
    /// </summary>
    public static float CalcualteDonationPointsForItemDef(float baseValue, float amountDonated, float stacks, float stackChunk, float tierMultiplier) {
        float total = 0;
        float remainingStacks = stacks;
        float additionalAmountDonated = 0;
        while(remainingStacks > 0f) {
            var takenStacks = Mathf.Min(remainingStacks, stackChunk);
            float points = CalculateDonationPointsMultiplierFromGroup(baseValue, amountDonated, additionalAmountDonated, tierMultiplier);
            total += takenStacks * points;
            remainingStacks -= takenStacks;
            // Accumulates points, not stack counts, as the extra donated amount fed into the next
            // chunk's divisor.
            additionalAmountDonated += takenStacks * points;
        }
        return total;
    }

	/// <summary>
	/// Rebuilds the derived ranking, which is not serialized, after protobuf fills the points map.
	/// </summary>
	[ProtoAfterDeserialization]
	public void RecalculateClanOrder() 
	{
		// Assigned before the null check, so the list is non-null even when there are no points.
		DonationSortedClanIds = new List<int> ();
		if (ClanIdDonationPointsMap == null) {
			return;
		}
		DonationSortedClanIds.Clear();
		// Highest points first; the order of tied clans is not specified.
		DonationSortedClanIds.AddRange(ClanIdDonationPointsMap.OrderByDescending(it => it.Value).Select(it => it.Key));
	}

	public int GetRankOfClan(int clanId) {
		if (DonationSortedClanIds == null) {
			return 0;
		} else {
			// Gives a 1-based rank; IndexOf returns -1 for an unranked clan, so that clan gets 0,
			// the same as when no ranking exists.
			return DonationSortedClanIds.IndexOf(clanId) + 1; // first item = 0
		}
	}

	/// <summary>
	/// Appends without checking the round, so tracking the same round twice leaves two entries.
	/// </summary>
	public void TrackClanRankAndPoints(int round, int clanId, int rank, float points)
	{
		if(ClanIdJudgementHistoryMap == null) {
			ClanIdJudgementHistoryMap = new Dictionary<int, List<ClanJudgementHistoryEntry>>();
		}
		List<ClanJudgementHistoryEntry> clanHistory = null;
		if (!ClanIdJudgementHistoryMap.TryGetValue (clanId, out clanHistory)) {
			clanHistory = new List<ClanJudgementHistoryEntry>();
			ClanIdJudgementHistoryMap[clanId] = clanHistory;
		}
		clanHistory.Add (new ClanJudgementHistoryEntry() {
		    Round = round,
		    Rank = rank,
		    Points = points,
		});
	}
}
