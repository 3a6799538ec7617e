/*
 * Runs timed rounds in which characters give respect points to other player characters or to
 * clans, and answers the game's queries about those donations. Each update, Process checks whether
 * the current round has ended and the time of day lies inside the daily donation window; if so, it
 * hands out every donor's unspent donation to a random other player character, resets the round
 * and schedules the next end. The public RespectGive and RespectQuery methods all read and write
 * the component that Process last saw, kept in mainACRespectCharacterDonation, so they return
 * empty results until Process has run once. Points per gift fall with each repeat gift to the same
 * target, and manual gifts are limited by tokens earned from activity XP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using SelleMex.Data;
using SelleMex.Data.Clan;
using static SelleMex.Data.GameEvent;
using SelleMex.Game;
using static SelleMex.Game.DataStore;
using SelleMex.Game.Helpers;
using Assets.Code.Common;
using UnityEngine;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
public class ASRespectCharacterDonation : EntityProcessingSystem
{
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ASRespectCharacterDonation));

	/// <summary>
	/// World runtime, fetched in LoadContent; supplies the clock, entity lookups and the name
	/// caches used to resolve donation targets.
	/// </summary>
	private WorldRuntime world;

	private ASClans clans;

	private ASGameEvent gameEvent;

	private Balancing balancing;

	/// <summary>
	/// Donation state shared by every query and give method; set on each Process call, so it holds
	/// the component of the last entity processed and stays null until then.
	/// </summary>
	private ACRespectCharacterDonation mainACRespectCharacterDonation;

	/// <summary>
	/// Times each processing pass: Begin starts it and End stops it.
	/// </summary>
	private Profiler profiler = new Profiler(1, "ASRespectCharacterDonation", BlackBoard.GetTracking());

	public ASRespectCharacterDonation()
		: base(Artemis.Aspect.All(typeof(ACRespectCharacterDonation)))
	{
	}

	protected override void Begin()
	{
		profiler.Begin();
	}

	protected override void End()
	{
		profiler.End();
	}

	public override void LoadContent()
	{
		if (log.IsDebugEnabled)
		{
			log.Debug("ASRespectCharacterDonation");
		}
		world = BlackBoard.GetWorld();
		clans = entityWorld.SystemManager.GetSystem<ASClans>();
		gameEvent = entityWorld.SystemManager.GetSystem<ASGameEvent>();
		balancing = BlackBoard.GetBalancing();
		// Subscribes OnScriptEvent to script events; UnloadContent removes the same handler, so
		// the two must stay paired.
		EventBus.AddListener<Entity, string, float>(EventBusEvent.SCRIPT_EVENT, OnScriptEvent);
		// Exposes per-character respect totals to scripts under the "character" scope, each read
		// from the cached statistics counter of that name; "char_respect" is the counter this
		// system raises whenever a character receives donated points.
		world.DataStore.SetProvider("character", "respect.total_respect_from_char_respect", delegate(WorldRuntime w, Entity e, int clanId)
		{
			return SelleMex.Data.Scripting.Value.Float(world.EntityWorld.SystemManager.GetSystem<ASStatistics>().GetCharacterValueCached(e.UniqueId, "char_respect"));
		});
		world.DataStore.SetProvider("character", "respect.total_respect_from_jailors_killed", delegate(WorldRuntime w, Entity e, int clanId)
		{
			return SelleMex.Data.Scripting.Value.Float(world.EntityWorld.SystemManager.GetSystem<ASStatistics>().GetCharacterValueCached(e.UniqueId, "char_jailors"));
		});
		world.DataStore.SetProvider("character", "respect.total_respect_from_unlocks", delegate(WorldRuntime w, Entity e, int clanId)
		{
			return SelleMex.Data.Scripting.Value.Float(world.EntityWorld.SystemManager.GetSystem<ASStatistics>().GetCharacterValueCached(e.UniqueId, "char_unlocks"));
		});
	}

	public override void UnloadContent()
	{
		base.UnloadContent();
		EventBus.RemoveListener<Entity, string, float>(EventBusEvent.SCRIPT_EVENT, OnScriptEvent);
	}

	private void OnScriptEvent(Entity entity, string text, float number)
	{
	}

	public override void Process(Entity entity)
	{
		ACRespectCharacterDonation component = entity.GetComponent<ACRespectCharacterDonation>();
		mainACRespectCharacterDonation = component;
		int now = world.Clock.UnixTimestamp();
		int secondsSinceDayStart = TimeUtils.SecondsSinceDayStart(now);
		// Both window bounds are inclusive seconds since the start of the day, e.g. start 3600 and
		// end 7200 accept 3600 through 7200.
		bool isInDonationWindow = component.DailyDonationWindowStartInSec <= secondsSinceDayStart && secondsSinceDayStart <= component.DailyDonationWindowEndInSec;
		// The round closes only when its end time has passed and the clock is inside the window. A
		// round that expires outside the window stays open until the next window opens, e.g. an
		// end at 02:00 with a 09:00–10:00 window rolls over at 09:00.
		if (component.UnixTimestampEndOfRespectPhase <= now && isInDonationWindow)
		{
			if (log.IsInfoEnabled)
			{
				log.InfoFormat("donation round switch -> random distribution");
			}
			// Unspent gifts must be handed out before ResetRound, because the distribution uses
			// this round's donor records to skip characters who already gave.
			RandomlyDistributeUnspent(component);
			component.ResetRound();
			// The next end counts from the moment of the switch, not from the old end time, so a
			// late switch pushes every later round back too.
			component.UnixTimestampEndOfRespectPhase = now + component.DurationOfEachRespectPhase;
			if (log.IsInfoEnabled)
			{
				log.InfoFormat("next donation round at {0}", component.UnixTimestampEndOfRespectPhase);
			}
		}
	}

	/// <summary>
	/// Gives each player character who has not donated this round one gift to a random other player
	/// character, scaled by the balancing random multiplier. It does nothing when random donation
	/// is disabled or there are fewer than two player characters.
	/// </summary>
	private void RandomlyDistributeUnspent(ACRespectCharacterDonation acd)
	{
		Balancing balancing = BlackBoard.GetBalancing();
		if (acd.IsRandomDonationDisabled)
		{
			return;
		}
		List<long> allCharacterUids = new List<long>();
		// Both online and offline entities are visited, so absent players still take part as
		// donors and as targets.
		world.VisitEntities(visitOnline: true, visitOffline: true, delegate(bool isOnline, long uid, IEnumerable<IComponent> components)
		{
			if (components == null)
			{
				return false;
			}
			ACCharacter character = components.FirstOrDefault((IComponent it) => it is ACCharacter) as ACCharacter;
			if (character != null && character.IsPlayerCharacter)
			{
				allCharacterUids.Add(uid);
			}
			return false;
		});
		// With fewer than two candidates, no target exists that differs from the donor, and the
		// retry loop below could never finish.
		if (allCharacterUids.Count <= 1)
		{
			return;
		}
		foreach (long donorUid in allCharacterUids)
		{
			if (!acd.HasDonatedThisRound(donorUid))
			{
				int targetIndex = -1;
				// Redraws until the pick is not the donor; Range with int arguments excludes the
				// upper bound, so each pick is a valid index.
				while (targetIndex < 0 || targetIndex >= allCharacterUids.Count || donorUid == allCharacterUids[targetIndex])
				{
					targetIndex = UnityEngine.Random.Range(0, allCharacterUids.Count);
				}
				long targetUid = allCharacterUids[targetIndex];
				// Example: base value 10 and one earlier gift to this target give floor(10/2)=5;
				// with a multiplier of 0.5 the gift is floor(2.5)=2 points.
				int points = Mathf.FloorToInt((float)CalculatePossibleRespectPointsToCharacter(donorUid, targetUid) * balancing.CharacterRespectRandomMultiplier);
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("random donation {0} / {1} -> {2} / {3} points {4}", donorUid, NameHelper.GetName(world, donorUid), targetUid, NameHelper.GetName(world, targetUid), points);
				}
				if (points > 0)
				{
					// The gift is recorded as random so history views can mark it, and
					// "char_respect" is raised so the target's script total rises with it.
					acd.GiveRespectToCharacter(donorUid, targetUid, points, world.Clock.UnixTimestamp(), isRandom: true);
					ASStatistics.NotifyCharacterInc(targetUid, "char_respect", points);
					Entity donorEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(donorUid);
					if (donorEntity != null)
					{
						gameEvent.AddDeliveredOnlyToOne(GameEventType.SYSMSG_TO_ENTITY, donorEntity).Text = balancing.Text_DonateRespectToCharacterRandom;
					}
				}
			}
		}
	}

	/// <summary>
	/// Donates to the character or clan called name. isPlayer picks which one when the name matches
	/// both. The return value describes only the gift made, or is empty when nothing was given.
	/// isManually decides whether a token is needed and is stored inverted as the random flag.
	/// </summary>
	public GiveRespectInfo RespectGive(Entity e, string name, bool isPlayer, bool isManually)
	{
		Balancing balancing = BlackBoard.GetBalancing();
		long characterUid = 0L;
		int clanId = 0;
		int now = world.Clock.UnixTimestamp();
		if (mainACRespectCharacterDonation == null)
		{
			return new GiveRespectInfo();
		}
		if (!IsPossibleToDonate(e, isManually))
		{
			return new GiveRespectInfo();
		}
		// Asks for points for both a character and a clan of that name at once. This call can
		// throw GameRuleException when the name is the caller's own character or another character
		// on the same account.
		GiveRespectInfo giveRespectInfo = RespectQueryGive(e, name, ref characterUid, ref clanId, isManually: true);
		if (isPlayer && giveRespectInfo.IsPlayer && giveRespectInfo.PlayerPoints > 0)
		{
			if (log.IsInfoEnabled)
			{
				log.InfoFormat("character donation {0} {1} {2} -> {3} points", e, name, isManually, giveRespectInfo.PlayerPoints);
			}
			mainACRespectCharacterDonation.GiveRespectToCharacter(e.UniqueId, characterUid, giveRespectInfo.PlayerPoints, now, !isManually);
			ASStatistics.NotifyCharacterInc(characterUid, "char_respect", giveRespectInfo.PlayerPoints);
			// Clears the clan half of the query result, so the caller sees only the character gift
			// actually made.
			giveRespectInfo.IsClan = false;
			giveRespectInfo.ClanName = null;
			giveRespectInfo.ClanPoints = 0;
			Entity targetEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(characterUid);
			if (targetEntity != null)
			{
				string donorName = NameHelper.GetName(world, e.UniqueId);
				gameEvent.AddDeliveredOnlyToOne(GameEventType.SYSMSG_TO_ENTITY, targetEntity).Text = StringUtil.ReplaceVariablesInString(balancing.Text_DonateRespectToCharacterOther, "AMOUNT", giveRespectInfo.PlayerPoints, "NAME", donorName);
				ASOpportunity.NotifySolved(targetEntity, balancing.OpportunityTriggerReceiveRespect);
			}
			gameEvent.AddDeliveredOnlyToOne(GameEventType.SYSMSG_TO_ENTITY, e).Text = StringUtil.ReplaceVariablesInString(balancing.Text_DonateRespectToCharacterSelf, "AMOUNT", giveRespectInfo.PlayerPoints, "NAME", giveRespectInfo.PlayerName);
			ASOpportunity.NotifySolved(e, balancing.OpportunityTriggerGiveRespect);
			return giveRespectInfo;
		}
		if (!isPlayer && giveRespectInfo.IsClan && giveRespectInfo.ClanPoints > 0)
		{
			if (log.IsInfoEnabled)
			{
				log.InfoFormat("clan donation {0} {1} {2} -> {3} points", e, name, isManually, giveRespectInfo.ClanPoints);
			}
			mainACRespectCharacterDonation.GiveRespectToClan(e.UniqueId, clanId, giveRespectInfo.ClanPoints, now, !isManually);
			ASStatistics.NotifyClanInc(clanId, "clan_respect", giveRespectInfo.ClanPoints);
			gameEvent.AddDeliveredOnlyToOne(GameEventType.SYSMSG_TO_ENTITY, e).Text = StringUtil.ReplaceVariablesInString(balancing.Text_DonateRespectToClanSelf, "AMOUNT", giveRespectInfo.ClanPoints, "NAME", giveRespectInfo.ClanName);
			ASOpportunity.NotifySolved(e, balancing.OpportunityTriggerGiveRespect);
			// Clears the character half, so the result reports only the clan gift.
			giveRespectInfo.IsPlayer = false;
			giveRespectInfo.PlayerName = null;
			giveRespectInfo.PlayerPoints = 0;
			return giveRespectInfo;
		}
		return new GiveRespectInfo();
	}

	private bool HasDonatedThisRound(Entity e)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return false;
		}
		if (mainACRespectCharacterDonation.HasDonatedThisRound(e.UniqueId))
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Requires donation state, no gift from this entity yet this round and, for manual gifts only,
	/// at least one token left; random gifts skip the token check.
	/// </summary>
	private bool IsPossibleToDonate(Entity e, bool isManually)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return false;
		}
		if (mainACRespectCharacterDonation.HasDonatedThisRound(e.UniqueId))
		{
			return false;
		}
		if (isManually && CalculateDonationTokensLeft(e) <= 0)
		{
			return false;
		}
		return true;
	}

	private float GetCurrentActiveXp(Entity e)
	{
		ACExperience component = e.GetComponent<ACExperience>();
		if (component == null)
		{
			return 0f;
		}
		return component.XpAcitivities;
	}

	/// <summary>
	/// Fills the character half and the clan half of the result separately; a half stays default
	/// when the name does not resolve on that side. characterUid and clanId are set only for the
	/// halves that matched.
	/// </summary>
	public GiveRespectInfo RespectQueryGive(Entity e, string name, ref long characterUid, ref int clanId, bool isManually)
	{
		GiveRespectInfo giveRespectInfo = default(GiveRespectInfo);
		QueryRespectCharacter(e.UniqueId, name, ref giveRespectInfo, ref characterUid);
		QueryRespectClan(e.UniqueId, name, ref giveRespectInfo, ref clanId);
		return giveRespectInfo;
	}

	/// <summary>
	/// Special non-player clans are left out, so their names yield no clan result even though they
	/// resolve to an id.
	/// </summary>
	private void QueryRespectClan(long entityUid, string name, ref GiveRespectInfo info, ref int clanId)
	{
		int? clanUid = world.CacheClanNameToUniqueId.Get(name);
		if (clanUid.HasValue)
		{
			Clan clan = clans.FindClan(clanUid.Value);
			if (clan != null && !clan.IsSpecialNonPlayerClan)
			{
				info.IsClan = true;
				info.ClanName = name;
				info.ClanPoints = CalculatePossibleRespectPointsToClan(entityUid, clan);
				clanId = clan.Id;
			}
		}
	}

	private void QueryRespectCharacter(long entityUid, string name, ref GiveRespectInfo info, ref long characterUid)
	{
		long? targetUid = world.CacheCharacterNameToUniqueId.Get(name);
		if (targetUid.HasValue)
		{
			// When self-donation is off, the target may be neither the donor itself nor another
			// character on the donor's account.
			if (!balancing.YouCanGiveRespectToYourself)
			{
				if (targetUid.Value == entityUid)
				{
					throw new GameRuleException("You cannot give respect to yourself.");
				}
				if (IsSameAccount(targetUid.Value, entityUid))
				{
					throw new GameRuleException("You cannot give respect to yourself.");
				}
			}
			info.IsPlayer = true;
			info.PlayerName = name;
			info.PlayerPoints = CalculatePossibleRespectPointsToCharacter(entityUid, targetUid.Value);
			characterUid = targetUid.Value;
		}
	}

	/// <summary>
	/// Compares the account ids of two entities, searching both online and offline. Any exception
	/// during the lookups, such as a missing account component, counts as different accounts.
	/// </summary>
	private bool IsSameAccount(long entityUidA, long entityUidB)
	{
		try
		{
			ACAccount accountA = world.FindEntityComponent<ACAccount>(searchOnline: true, searchOffline: true, entityUidA);
			ACAccount accountB = world.FindEntityComponent<ACAccount>(searchOnline: true, searchOffline: true, entityUidB);
			return accountA.Id == accountB.Id;
		}
		catch
		{
			return false;
		}
	}

	private int CalculatePossibleRespectPointsToCharacter(long entityUid, long uid)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return 0;
		}
		int countAlreadyDonatedToCharacter = GetCountAlreadyDonatedToCharacter(entityUid, uid);
		float baseVal = mainACRespectCharacterDonation.RespectBaseValue;
		int maxDonationsPerTarget = mainACRespectCharacterDonation.MaxDonationsPerTarget;
		return CalculatePossibleRespectPoints(baseVal, countAlreadyDonatedToCharacter, maxDonationsPerTarget);
	}

	/// <summary>
	/// Points shrink with each repeat gift to the same target: base 10 gives 10, then
	/// floor(10/2)=5, then floor(10/3)=3. Once the count reaches maxDonationsPerTarget, e.g. 3, the
	/// result is 0.
	/// </summary>
	private int CalculatePossibleRespectPoints(float baseVal, float countAlreadyDonated, float maxDonationsPerTarget)
	{
		if (countAlreadyDonated >= maxDonationsPerTarget)
		{
			return 0;
		}
		return Mathf.FloorToInt(baseVal / (countAlreadyDonated + 1f));
	}

	private int GetCountAlreadyDonatedToCharacter(long entityUid, long characterUid)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return 0;
		}
		return mainACRespectCharacterDonation.GetDonationCountToCharacter(entityUid, characterUid);
	}

	private int GetCountAlreadyDonatedToClan(long entityUid, Clan clan)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return 0;
		}
		return mainACRespectCharacterDonation.GetDonationCountToClan(entityUid, clan.Id);
	}

	private int CalculatePossibleRespectPointsToClan(long entityUid, Clan clan)
	{
		int countAlreadyDonatedToClan = GetCountAlreadyDonatedToClan(entityUid, clan);
		float baseVal = mainACRespectCharacterDonation.RespectBaseValue;
		int maxDonationsPerTarget = mainACRespectCharacterDonation.MaxDonationsPerTarget;
		return CalculatePossibleRespectPoints(baseVal, countAlreadyDonatedToClan, maxDonationsPerTarget);
	}

	/// <summary>
	/// Builds the summary the client shows for the respect phase; it returns default values when no
	/// donation state exists yet.
	/// </summary>
	public GeneralRespectInfo RespectQueryGeneralInfo(Entity e)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return default(GeneralRespectInfo);
		}
		GeneralRespectInfo result = new GeneralRespectInfo
		{
			UnixTimestampEndOfRespectPhase = mainACRespectCharacterDonation.UnixTimestampEndOfRespectPhase,
			IsDonationPossible = IsPossibleToDonate(e, isManually: true),
			DonationTokensLeft = CalculateDonationTokensLeft(e),
			ActiveXpPerToken = Mathf.FloorToInt(mainACRespectCharacterDonation.ActiveXpPerToken),
			HasDonatedThisRound = HasDonatedThisRound(e),
			ActiveXpTillNextToken = CalculateXpTillNextToken(e)
		};
		if (log.IsDebugEnabled)
		{
			log.DebugFormat("query general {0} -> {1}", e, result);
		}
		return result;
	}

	/// <summary>
	/// XP still needed to reach the next multiple of ActiveXpPerToken. Example: 250 XP with 100 per
	/// token gives (2+1)*100-250=50; at exactly 300 XP it gives a full 100.
	/// </summary>
	private int CalculateXpTillNextToken(Entity e)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return 0;
		}
		if (mainACRespectCharacterDonation.ActiveXpPerToken <= 0f)
		{
			return 0;
		}
		float currentActiveXp = GetCurrentActiveXp(e);
		return Mathf.FloorToInt((Mathf.FloorToInt(currentActiveXp / mainACRespectCharacterDonation.ActiveXpPerToken) + 1) * mainACRespectCharacterDonation.ActiveXpPerToken - currentActiveXp);
	}

	/// <summary>
	/// Tokens earned, floor(activity XP / XP per token), minus manual gifts already counted for
	/// this entity. Example: 250 XP at 100 per token earns 2, and one manual gift leaves 1. The
	/// result can drop below zero, which IsPossibleToDonate treats as no tokens.
	/// </summary>
	private int CalculateDonationTokensLeft(Entity e)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return 0;
		}
		if (mainACRespectCharacterDonation.ActiveXpPerToken <= 0f)
		{
			return 0;
		}
		int manuallyDonationCount = mainACRespectCharacterDonation.GetManuallyDonationCount(e.UniqueId);
		return Mathf.FloorToInt(GetCurrentActiveXp(e) / mainACRespectCharacterDonation.ActiveXpPerToken) - manuallyDonationCount;
	}

	/// <summary>
	/// Pages the history of gifts this entity gave: indexStart entries are skipped and at most
	/// indexLimit are returned. Names are resolved at query time, so they show current character or
	/// clan names.
	/// </summary>
	public List<RespectHistoryEntry> RespectQueryCharacterHistoryGiven(Entity e, int indexStart, int indexLimit)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return new List<RespectHistoryEntry>();
		}
		return (from it in mainACRespectCharacterDonation.GetRespectQueryCharacterHistoryGiven(e.UniqueId).Skip(indexStart).Take(indexLimit)
			select new RespectHistoryEntry
			{
				IsPlayer = it.IsCharacter,
				Points = it.Points,
				UnixTimestamp = it.UnixTimestmap,
				Name = ResolveName(it),
				IsRandom = it.IsRandom
			}).ToList();
	}

	/// <summary>
	/// Same paging and name handling as the given history, but for gifts this entity received.
	/// </summary>
	public List<RespectHistoryEntry> RespectQueryCharacterHistoryReceived(Entity e, int indexStart, int indexLimit)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return new List<RespectHistoryEntry>();
		}
		return (from it in mainACRespectCharacterDonation.GetRespectQueryCharacterHistoryReceived(e.UniqueId).Skip(indexStart).Take(indexLimit)
			select new RespectHistoryEntry
			{
				IsPlayer = it.IsCharacter,
				Points = it.Points,
				UnixTimestamp = it.UnixTimestmap,
				Name = ResolveName(it),
				IsRandom = it.IsRandom
			}).ToList();
	}

	/// <summary>
	/// Pages the gifts a clan received, keyed by clan id rather than by an entity.
	/// </summary>
	public List<RespectHistoryEntry> RespectQueryClanHistoryReceived(int clanId, int indexStart, int indexLimit)
	{
		if (mainACRespectCharacterDonation == null)
		{
			return new List<RespectHistoryEntry>();
		}
		return (from it in mainACRespectCharacterDonation.GetRespectQueryClanHistoryReceived(clanId).Skip(indexStart).Take(indexLimit)
			select new RespectHistoryEntry
			{
				IsPlayer = it.IsCharacter,
				Points = it.Points,
				UnixTimestamp = it.UnixTimestmap,
				Name = ResolveName(it),
				IsRandom = it.IsRandom
			}).ToList();
	}

	/// <summary>
	/// A history entry's Id is a character unique id when IsCharacter is set and otherwise a clan
	/// id, hence the cast to int for the clan lookup.
	/// </summary>
	private string ResolveName(ACRespectCharacterDonation.HistoryEntry it)
	{
		if (it.IsCharacter)
		{
			return NameHelper.GetName(world, it.Id);
		}
		return clans.GetClanName((int)it.Id);
	}
}
