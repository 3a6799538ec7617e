/*
 * Records respect donations from characters to other characters and to clans as a serializable
 * component. GiveRespectToCharacter and GiveRespectToClan each fetch or create the sender's
 * given-tracker and the receiver's received-tracker, bump a per-sender count for that target and
 * feed challenge counters. Both then hand off to GiveRespectTo for the shared bookkeeping. The
 * maps and the set may be null, for example after deserialization, and are created on first write,
 * while read methods treat null as empty and return 0 or false.
 */
using System.Collections.Generic;
using ProtoBuf;
using Artemis;
using Artemis.Attributes;

using UnityEngine;
using SelleMex.Utils;
using System;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACRespectCharacterDonation : ComponentSerializable 
{
	/// <summary>
	/// Gets or sets when the time of the respect phase will (unix timestamp) end. This has to be set through a respect judgement phase.
	/// </summary>
	[ProtoMember(1)]
    public int UnixTimestampEndOfRespectPhase;
    /// <summary>
    /// Whenever a new respect phase starts, this is the timespan it will last
    /// </summary>
    [ProtoMember(2)]
	public int DurationOfEachRespectPhase;
	[ProtoMember(3)]
	public float RespectBaseValue;
    [ProtoMember(4)]
	public int MaxDonationsPerTarget;

	/// <summary>
	/// Keyed by the sending character's uid; each tracker holds what that character gave.
	/// </summary>
	[ProtoMember(5)]
	public Dictionary<long, RespectTracker> CharacterGiven;
	/// <summary>
	/// Keyed by the receiving character's id.
	/// </summary>
	[ProtoMember(6)]
	public Dictionary<long, RespectTracker> CharacterReceived;
	/// <summary>
	/// Keyed by the receiving clan's id.
	/// </summary>
	[ProtoMember(7)]
	public Dictionary<int, RespectTracker> ClanReceived;
	/// <summary>
	/// Senders who donated since the last ResetRound.
	/// </summary>
	[ProtoMember(8, OverwriteList = true)]
	public HashSet<long> CharacterIdsDonatedThisRound;
	/// <summary>
	/// Sender uid to target character id to number of donations, regardless of points.
	/// </summary>
	[ProtoMember(9, OverwriteList = true)]
	public Dictionary<long, Dictionary<long, int>> CharacterToCharacterCount;
	[ProtoMember(10, OverwriteList = true)]
	public Dictionary<long, Dictionary<int, int>> CharacterToClanCount;
	/// <summary>
	/// This is the time in seconds the daily donation window starts
	/// </summary>
	[ProtoMember(13)]
	public int DailyDonationWindowStartInSec;
	/// <summary>
	/// This is the time in seconds the daily donation window ends
	/// </summary>
	[ProtoMember(14)]
	public int DailyDonationWindowEndInSec;
	/// <summary>
	/// This map tracks how often a character manually donated respect to another character or a clan.
	/// </summary>
	[ProtoMember(15)]
	public Dictionary<long, int> CharacterManuallyDonatedCounter;
	/// <summary>
	/// This is the amount of xp which is given when a character donates one token
	/// </summary>
	[ProtoMember(16)]
	public float ActiveXpPerToken;
	/// <summary>
	/// This disables, that tokens are given randomly. Set at the respect lobby.
	/// </summary>
	[ProtoMember(17)]
	public bool IsRandomDonationDisabled;

	/// <summary>
	/// Returns the tracker for key, creating the map and an empty tracker when missing. The map is
	/// passed by ref so a freshly created dictionary is written back into the field. The history
	/// queries also call this, so querying an unknown id leaves an empty tracker in the map.
	/// </summary>
	private RespectTracker Prepare<T>(ref Dictionary<T, RespectTracker> map, T key)
	{
		if(map == null) {
			map = new Dictionary<T, RespectTracker>();
		}
		if(!map.ContainsKey(key)) {
			map[key] = new RespectTracker();
		}
		return map[key];
	}

	public bool HasDonatedThisRound(long entityUid)
	{
		if (CharacterIdsDonatedThisRound == null) {
			return false;
		}
		else {
			return CharacterIdsDonatedThisRound.Contains(entityUid);
		}
	}

	/// <summary>
	/// Shared last step for both donation kinds. The sender goes into the round set, which is a
	/// HashSet, so repeat donations add the sender only once. It also appends one entry to the
	/// sender's tracker keyed by receiver and one to the receiver's tracker keyed by sender. Only
	/// non-random donations raise the manual counter, by 1 each.
	/// </summary>
	private void GiveRespectTo(long senderId, long receiverId, int respectPoints, int timestamp, bool isRandom, RespectTracker given, RespectTracker received, bool isReceiverCharacter) {
		if(CharacterIdsDonatedThisRound == null) {
			CharacterIdsDonatedThisRound = new HashSet<long>();
		}
		CharacterIdsDonatedThisRound.Add(senderId);
		given.Add(receiverId, respectPoints, timestamp, isReceiverCharacter, isRandom);
		// Passes true because the sender is always a character; only the given entry uses
		// isReceiverCharacter to tell characters from clans.
		received.Add(senderId, respectPoints, timestamp, true, isRandom);
		if (!isRandom) {
			IncManuallyDonationCount (senderId, 1); // count this as a manual donation
		}
	}

	public void GiveRespectToCharacter(long entityUid, long characterId, int respectPoints, int timestamp, bool isRandom) {
		var toWhom = Prepare(ref CharacterGiven, entityUid);
		var fromWhom = Prepare(ref CharacterReceived, characterId);
		// character to character respect give
		if(CharacterToCharacterCount == null) {
			CharacterToCharacterCount = new Dictionary<long, Dictionary<long, int>>();
		}
		if(!CharacterToCharacterCount.ContainsKey(entityUid)) {
			CharacterToCharacterCount[entityUid] = new Dictionary<long, int>();
		}
		// The pair count rises by 1 per call whatever respectPoints is, so two donations of 5
		// points give a count of 2.
		NumberDictionaryUtils.Increment(CharacterToCharacterCount[entityUid], characterId, 1);
		// Challenge counters receive respectPoints rather than 1; clan donations update only the
		// giver's counter.
		SelleMex.Game.Helpers.ChallengeCounterHelper.Inc(entityUid, "give_respect_player", respectPoints);
		SelleMex.Game.Helpers.ChallengeCounterHelper.Inc(characterId, "get_respect_player", respectPoints);
		GiveRespectTo(entityUid, characterId, respectPoints, timestamp, isRandom, toWhom, fromWhom, true);
	}

	/// <summary>
	/// clanId is widened to long when stored as the receiver id in the sender's history.
	/// </summary>
	public void GiveRespectToClan(long entityUid, int clanId, int respectPoints, int timestamp, bool isRandom)
	{
		var toWhom = Prepare(ref CharacterGiven, entityUid);
		var fromWhom = Prepare(ref ClanReceived, clanId);
		// character to clan respect
		if(CharacterToClanCount == null) {
			CharacterToClanCount = new Dictionary<long, Dictionary<int, int>>();
		}
		if(!CharacterToClanCount.ContainsKey(entityUid)) {
			CharacterToClanCount[entityUid] = new Dictionary<int, int>();
		}
		NumberDictionaryUtils.Increment(CharacterToClanCount[entityUid], clanId, 1);
		SelleMex.Game.Helpers.ChallengeCounterHelper.Inc(entityUid, "give_respect_clan", respectPoints);
		GiveRespectTo(entityUid, clanId, respectPoints, timestamp, isRandom, toWhom, fromWhom, false);
	}

	/// <summary>
	/// Returns 0 when the map is null, the sender has no entry, or this target was never donated
	/// to.
	/// </summary>
	public int GetDonationCountToCharacter(long entityUid, long characterUid)
	{
		if(CharacterToCharacterCount == null) {
			return 0;
		}
		if(!CharacterToCharacterCount.ContainsKey(entityUid)) {
			return 0;
		}
		return NumberDictionaryUtils.Get<long>(CharacterToCharacterCount[entityUid], characterUid, 0);
	}

	public int GetDonationCountToClan(long entityUid, int clanId)
	{
		if(CharacterToClanCount == null) {
			return 0;
		}
		if(!CharacterToClanCount.ContainsKey(entityUid)) {
			return 0;
		}
		return NumberDictionaryUtils.Get<int>(CharacterToClanCount[entityUid], clanId, 0);
	}

	/// <summary>
	/// Clears only who donated this round; histories, per-target counts and manual counters
	/// persist.
	/// </summary>
	public void ResetRound()
	{
		if(CharacterIdsDonatedThisRound != null) {
			CharacterIdsDonatedThisRound.Clear();
		}
	}
	
	/// <summary>
	/// One donation rebuilt from a tracker's parallel lists; Id is the other party of the donation.
	/// </summary>
	public struct HistoryEntry
	{
		public long Id;
		public int Points;
		public int UnixTimestmap;
		public bool IsCharacter;
		public bool IsRandom;
	}

    /// <summary>
    /// As an iterator, the body and its call to Prepare run only once enumeration starts.
    /// </summary>
    public IEnumerable<HistoryEntry> GetRespectQueryCharacterHistoryGiven(long entityUid)
    {
		var tracker = Prepare(ref CharacterGiven, entityUid);
		foreach (var item in tracker.EnumNewestFirst()) {
			yield return item;
		}
    }

    public IEnumerable<HistoryEntry> GetRespectQueryCharacterHistoryReceived(long entityUid)
    {
		var tracker = Prepare(ref CharacterReceived, entityUid);
		foreach (var item in tracker.EnumNewestFirst()) {
			yield return item;
		}    	
    }

    public IEnumerable<HistoryEntry> GetRespectQueryClanHistoryReceived(int clanId)
    {
		var tracker = Prepare(ref ClanReceived, clanId);
		foreach (var item in tracker.EnumNewestFirst()) {
			yield return item;
		}    	
    }

	/// <summary>
	/// Keeps a running total plus five parallel lists in which index i of every list describes the
	/// same donation.
	/// </summary>
	[ProtoContract]
	public class RespectTracker
	{
		[ProtoMember(1)]
		public int RespectPoints;
		[ProtoMember(2, OverwriteList = true)]
		public List<long> HistoryId;
		[ProtoMember(3, OverwriteList = true)]
		public List<int> HistoryPoints;
		[ProtoMember(4, OverwriteList = true)]
		public List<int> HistoryUnixTimestamp;
		[ProtoMember(5, OverwriteList = true)]
		public List<bool> HistoryIsCharacter;
		[ProtoMember(6, OverwriteList = true)]
		public List<bool> HistoryIsRandom;

		/// <summary>
		/// Creates any missing list, then adds points to RespectPoints and appends one element to
		/// each list, keeping them equally long. For example, Add(7, 3, t, true, false) on an empty
		/// tracker gives RespectPoints 3 and a count of 1 in each list.
		/// </summary>
		public void Add(long id, int points, int timestamp, bool isCharacter, bool isRandom) 
		{
			if(HistoryId == null) {
				HistoryId = new List<long>();
			}
			if(HistoryPoints == null) {
				HistoryPoints = new List<int>();
			}
			if(HistoryUnixTimestamp == null) {
				HistoryUnixTimestamp = new List<int>();
			}
			if(HistoryIsCharacter == null) {
				HistoryIsCharacter = new List<bool>();
			}
			if(HistoryIsRandom == null) {
				HistoryIsRandom = new List<bool>();
			}
			RespectPoints += points;
			HistoryId.Add(id);
			HistoryPoints.Add(points);
			HistoryUnixTimestamp.Add(timestamp);
			HistoryIsCharacter.Add(isCharacter);
			HistoryIsRandom.Add(isRandom);
		}
		/// <summary>
		/// Walks from the last index down to 0, so the most recently added donation comes first.
		/// The loop bound comes from HistoryId alone and relies on all lists having equal length.
		/// It yields nothing when HistoryId is null.
		/// </summary>
		public IEnumerable<HistoryEntry> EnumNewestFirst()
		{
			var tracker = this;
			if(tracker.HistoryId != null) {
				for (int i = tracker.HistoryId.Count - 1; i >= 0; i--)
				{
					yield return new HistoryEntry() 
					{
						Id = tracker.HistoryId[i],
						Points = tracker.HistoryPoints[i],
						UnixTimestmap = tracker.HistoryUnixTimestamp[i],
						IsCharacter = tracker.HistoryIsCharacter[i],
						IsRandom = tracker.HistoryIsRandom[i],
					};
				}
			}
		}
	}

	/// <summary>
	/// An id that is not in the map leaves count at its default of 0.
	/// </summary>
	public int GetManuallyDonationCount(long entityUid)
	{
		if (CharacterManuallyDonatedCounter == null) {
			return 0;
		} else {
			int count = 0;
			CharacterManuallyDonatedCounter.TryGetValue (entityUid, out count);
			return count;
		}
	}

	/// <summary>
	/// GiveRespectTo calls this with 1 for each non-random donation.
	/// </summary>
	public void IncManuallyDonationCount(long entityUid, int inc)
	{
		if (CharacterManuallyDonatedCounter == null) {
			CharacterManuallyDonatedCounter = new Dictionary<long, int>();
		}
		NumberDictionaryUtils.Increment (CharacterManuallyDonatedCounter, entityUid, inc);
	}
}
