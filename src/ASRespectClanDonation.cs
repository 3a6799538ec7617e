/*
 * Runs a round-based clan donation contest for entities that carry ACRespectClanDonation. Each
 * tick, Process stores the component in mainRespectClanDonation, sets up the safety threshold and
 * random group base values if they are missing, and runs a judgement round once the game clock
 * reaches TimeOfNextProcessing. Script events price a building's container contents in donation
 * points, credit them to the donating clan and destroy the donated items. At the end of each
 * round, the round's respect pool is split among clans by donation rank. The "clan" data store
 * providers expose this state to scripts and return 0 or false until Process has run at least
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis;
using Artemis.Manager;
using Artemis.System;
using log4net;
using static PrilaRia.Common.Api.ApiServersSync;
using Artemis.Attributes;
using Assets.Code.Common;
using SelleMex.Data;
using SelleMex.Data.Clan;
using SelleMex.Data.Item;
using SelleMex.Data.Scripting;
using SelleMex.Game;
using static SelleMex.Game.DataStore;
using SelleMex.Game.Helpers;
using SelleMex.Utils;
using UnityEngine;

[ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous, GameLoopType = GameLoopType.Update, Layer = 1)]
public class ASRespectClanDonation : EntityProcessingSystem
{
	private static readonly ILog log = LogManager.GetLogger(typeof(ASRespectClanDonation));

	private WorldRuntime		world;
	private ASClans				clans;
	private ASItems				items;
	private Balancing			balancing;
	/// <summary>
	/// Set by every Process call to the component being processed, so if several entities match,
	/// the last one processed wins. The providers read this field when they are queried, not when
	/// they are registered.
	/// </summary>
	private ACRespectClanDonation mainRespectClanDonation = null;
	private readonly Profiler	profiler = new Profiler(1, "ASRespectClanDonation", 
		EntitySystem.BlackBoard.GetTracking());

	/// <summary>
	/// Aspect.All means Process is only called for entities that have an ACRespectClanDonation
	/// component.
	/// </summary>
	public ASRespectClanDonation() : base(Aspect.All(typeof(ACRespectClanDonation)))
	{
	}

	protected override void Begin() {
		profiler.Begin();
	}
		
	protected override void End()
	{
		profiler.End();
	}

	/// <summary>
	/// Raises baseVal when this server's peak CCU is below the target, or when its average CCU is
	/// below the cluster average. Example: max 80 and peak target 100 give a surplus of 2; an
	/// average of 50 against a cluster average of 100 gives a distribution of 0.5. With multiplier
	/// 0.2 and base 1000, the result is 1000 + 2.5*0.2*1000 = 1500.
	/// </summary>
	public static float CalcNecessaryDonations(
		float avgCcuAll,
		float maxCcuOne,
		float avgCcuOne,
		float multiplier,
		float peakTargetCcu,
		float baseVal
	)
	{
		// Negated so the value is positive only when the peak is below the target. A peak at or
		// above the target gives 0.
		float surplusFactor = Mathf.Min(0f, (maxCcuOne - peakTargetCcu) / 10f) * -1f;
		// A server at or above the cluster average contributes 0. If both averages are 0, this is
		// 0/0 and gives NaN, which the return statement replaces with baseVal.
		float factorDistribution = 1f - Mathf.Min(1f, avgCcuOne / avgCcuAll);
		float dynNecessaryDonations = (surplusFactor + factorDistribution) * multiplier * baseVal;
		float necessaryRespectClanDonations = baseVal + dynNecessaryDonations;

		return float.IsNaN(necessaryRespectClanDonations) ? baseVal : necessaryRespectClanDonations;
	}


	public override void LoadContent()
	{
		if (log.IsDebugEnabled)	log.Debug("ASRespectClanDonation");

		// These references are fetched once here, so LoadContent must run before Process or any
		// script event that uses them.
		this.world		= EntitySystem.BlackBoard.GetWorld();
		clans			= this.entityWorld.SystemManager.GetSystem<ASClans>();
		items			= this.entityWorld.SystemManager.GetSystem<ASItems>();
		balancing		= EntitySystem.BlackBoard.GetBalancing();

		// Paired with the RemoveListener call in UnloadContent. OnScriptEvent only reacts to two
		// event texts.
		EventBus.AddListener<Entity, string, float>(EventBusEvent.SCRIPT_EVENT, OnScriptEvent);

		// The pool index is clamped to the last entry. With 3 entries and 5 rounds processed,
		// index 2 is used.
		world.DataStore.SetProvider("clan", "judgement.points_in_pool", (WorldRuntime w, Entity e, int clanId) =>
		{
			return  mainRespectClanDonation != null ? 
					Value.Int(mainRespectClanDonation.PointsPerRound[Math.Min(mainRespectClanDonation.PointsPerRound.Count - 1, mainRespectClanDonation.NumberOfRoundsProcessed)]) : 
					Value.Int(0);
		});

		// The round is shown 1-based: 0 rounds processed shows as round 1. It is capped at the
		// total once every round has been processed.
		world.DataStore.SetProvider("clan", "judgement.round", (WorldRuntime w, Entity e, int clanId) =>
		{
			return  mainRespectClanDonation != null ?
					Value.Int(Mathf.Min(mainRespectClanDonation.PointsPerRound.Count, mainRespectClanDonation.NumberOfRoundsProcessed + 1)) :
					Value.Int(0);
		});

		world.DataStore.SetProvider("clan", "judgement.round_total", (WorldRuntime w, Entity e, int clanId) =>
		{
			return 	mainRespectClanDonation != null ? 
					Value.Int(mainRespectClanDonation.PointsPerRound.Count) : 
					Value.Int(0);
		});

		// Counts every clan in the map, including the special non-player clans that
		// ProcessJudgementRound leaves out of the ranking.
		world.DataStore.SetProvider("clan", "judgement.participating_clans", (WorldRuntime w, Entity e, int clanId) =>
		{
			return mainRespectClanDonation == null ? 
					Value.Int(0) :
					Value.Int(mainRespectClanDonation.ClanIdDonationPointsMap == null ? 
						0 : 
						mainRespectClanDonation.ClanIdDonationPointsMap.Count);
		});

		// TimeOfNextProcessing is on the game clock, the same value Process compares with
		// world.Clock.Time.
		world.DataStore.SetProvider("clan", "judgement.next_judgement_game_timestamp", (WorldRuntime w, Entity e, int clanId) =>
		{
			return mainRespectClanDonation != null ? 
					Value.Float((float)mainRespectClanDonation.TimeOfNextProcessing) :
					Value.Float(0);
		});

		world.DataStore.SetProvider("clan", "judgement.points_necessary_for_defense", (WorldRuntime w, Entity e, int clanId) =>
		{
			return mainRespectClanDonation != null ? 
					Value.Int((int) mainRespectClanDonation.CurrentDonationPointsForSafety) :
					Value.Int(0);
		});

		// The sum over all clans is the same total that valley_is_safe and ProcessJudgementRound
		// compare with the threshold.
		world.DataStore.SetProvider("clan", "judgement.points_donated_for_defense", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Int(0);
			}

			float points = 0f;
			if (mainRespectClanDonation.ClanIdDonationPointsMap != null)
			{
				foreach (KeyValuePair<int, float> kv in mainRespectClanDonation.ClanIdDonationPointsMap)
				{
					points += kv.Value;
				}
			}
			return Value.Int((int) points);
		});

		// This and the two providers below read cached clan statistics. ProcessJudgementRound
		// increments "respect_from_res" at the end of each round.
		world.DataStore.SetProvider("clan", "judgement.total_respect_from_donations", (WorldRuntime w, Entity e, int clanId) =>
		{
			return mainRespectClanDonation != null ? 
					Value.Int((int) world.EntityWorld.SystemManager.GetSystem<ASStatistics>().GetClanValueCached(clanId, "respect_from_res")) :
					Value.Int(0);
		});

		world.DataStore.SetProvider("clan", "judgement.total_respect_from_char_respect", (WorldRuntime w, Entity e, int clanId) =>
		{
			return mainRespectClanDonation != null ? 
					Value.Int((int) world.EntityWorld.SystemManager.GetSystem<ASStatistics>().GetClanValueCached(clanId, "clan_respect")) :
					Value.Int(0);
		});

		world.DataStore.SetProvider("clan", "judgement.total_respect_from_jailors_killed", (WorldRuntime w, Entity e, int clanId) =>
		{
			return mainRespectClanDonation != null ? 
					Value.Int((int) world.EntityWorld.SystemManager.GetSystem<ASStatistics>().GetClanValueCached(clanId, "clan_jailors")) :
					Value.Int(0);
		});

		world.DataStore.SetProvider("clan", "judgement.your_donation_points", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Int(0);
			}

			float points = 0f;
			if (mainRespectClanDonation.ClanIdDonationPointsMap != null)
			{
				// Clans missing from the map keep points at 0.
				mainRespectClanDonation.ClanIdDonationPointsMap.TryGetValue(clanId, out points);
			}
			return Value.Int((int) points);
		});

		// The rank is reduced to its band, for example rank 7 gives 4..10. This provider returns
		// the lower bound and the next one returns the upper bound.
		world.DataStore.SetProvider("clan", "judgement.your_ranking_min", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Int(0);
			}

			int rank = mainRespectClanDonation.GetRankOfClan(clanId);
			if (rank == 0)  // not in top n
			{
				return Value.Int(0);
			}

			return Value.Int(MapIntoRoughRanking(rank).Item1);
		});

		world.DataStore.SetProvider("clan", "judgement.your_ranking_max", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Int(0);
			}

			int rank = mainRespectClanDonation.GetRankOfClan(clanId);
			if (rank == 0)  // not in top n
			{
				return Value.Int(0);
			}

			return Value.Int(MapIntoRoughRanking(rank).Item2);
		});

		// Respect is estimated at the band's first rank, and the max provider uses the last rank.
		// A band bound above the number of ranked clans yields 0: with 5 clans and rank 7, the
		// upper bound 10 gets no points.
		world.DataStore.SetProvider("clan", "judgement.your_respect_min", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Int(0);
			}

			int rank = mainRespectClanDonation.GetRankOfClan(clanId);
			if (rank == 0)  // not in top n
			{
				return Value.Int(0);
			}

			rank = MapIntoRoughRanking(rank).Item1;

			return Value.Int((int)CalculateRespectPoints(mainRespectClanDonation, rank));
		});

		world.DataStore.SetProvider("clan", "judgement.your_respect_max", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Int(0);
			}

			int rank = mainRespectClanDonation.GetRankOfClan(clanId);
			if (rank == 0)  // not in top n
			{
				return Value.Int(0);
			}

			rank = MapIntoRoughRanking(rank).Item2;

			return Value.Int((int)CalculateRespectPoints(mainRespectClanDonation, rank));
		});

		// The comparison is strict, so a total exactly equal to the threshold reports the valley
		// as not safe.
		world.DataStore.SetProvider("clan", "judgement.valley_is_safe", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Boolean(false);
			}

			// check point value
			float points = 0;
			if (mainRespectClanDonation.ClanIdDonationPointsMap != null)
			{
				foreach (KeyValuePair<int, float> kv in mainRespectClanDonation.ClanIdDonationPointsMap)
				{
					points += kv.Value;
				}
			}
			return Value.Boolean(points > mainRespectClanDonation.CurrentDonationPointsForSafety);
		});

		// This does not depend on mainRespectClanDonation; it only reads the server list.
		world.DataStore.SetProvider("clan", "judgement.can_world_end", (WorldRuntime w, Entity e, int clanId) => 
		{
			return Value.Boolean(GetCanWorldEnd());
		});

		// Counts the city-center-labelled entities whose ACOwner clan matches. Every labelled
		// entity is expected to have an ACOwner.
		world.DataStore.SetProvider("clan", "judgement.your_settlement_count", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Int(0);
			}

			if (clanId == 0)
			{
				throw new GameExceptions("no clan");
			}

			return Value.Int(world.EntityWorld.LabelManager.GetEntities(mainRespectClanDonation.CityCenterLabel).Count(it => it.GetComponent<ACOwner>().ClanId == clanId));
		});

		// Throws when there is no clan or the clan owns no settlement. A null map, meaning nothing
		// has been donated this round, reports every settled clan as attacked.
		world.DataStore.SetProvider("clan", "judgement.you_getting_attacked", (WorldRuntime w, Entity e, int clanId) =>
		{
			if (mainRespectClanDonation == null)
			{
				return Value.Boolean(false);
			}

			if (clanId == 0)
			{
				throw new GameExceptions("no clan");
			}

			var entities = world.EntityWorld.LabelManager.GetEntities(mainRespectClanDonation.CityCenterLabel);
			var anySettlement = entities.Any(d => d.GetComponent<ACOwner>().ClanId == clanId);

			if (!anySettlement)
			{
				throw new GameExceptions("no settlement");
			}

			if (mainRespectClanDonation.ClanIdDonationPointsMap == null)
			{
				return Value.Boolean(true);
			}

			// Among donating clans that own a settlement, sorted by ascending points, only the
			// first one, the lowest donor, is checked. A settled clan with no entry in the map is
			// never selected. Ties keep dictionary order because orderby is stable.
			foreach (var it in
				from g in mainRespectClanDonation.ClanIdDonationPointsMap
				where entities.Any(it2 => it2.GetComponent<ACOwner>().ClanId == g.Key)
				orderby g.Value
				select g)
			{
				return Value.Boolean(it.Key == clanId);
			}

			// Reached when no donating clan owns a settlement.
			return Value.Boolean(false);
		});
	}

	/// <summary>
	/// Repeats the split used in ProcessJudgementRound for a single rank, counting
	/// DonationSortedClanIds. Example with a pool of 1000, factor 2 and 3 clans: phase 0 gives 500,
	/// 250 and 166.67, leaving 83.33. Phase 1 gives each clan ceil(27.78) = 28, but the last clan
	/// gets only the 27.33 left. Ranks 1 to 3 therefore get 528, 278 and 194.33. A rank outside
	/// 1..count gets 0.
	/// </summary>
	public static float CalculateRespectPoints(ACRespectClanDonation rcd, int selectedRank)
	{
		if (rcd == null || rcd.DonationSortedClanIds == null || rcd.DonationSortedClanIds.Count == 0)
		{
			return 0;
		}

		float pointsToDistribute = rcd.PointsPerRound[Math.Min(rcd.PointsPerRound.Count - 1, rcd.NumberOfRoundsProcessed)];
		float factor = rcd.Factor;
		float numParticipatingClans = rcd.DonationSortedClanIds.Count;

		float pointsLeftToDistribute = pointsToDistribute;

		float selectedClanResult = 0f;
		for (int i = 1; i <= numParticipatingClans; i++)
		{
			// Rank i is offered pool/i/factor, capped by what is left. A factor below 1 can use
			// the whole pool at rank 1: with factor 0.5, rank 1 is offered 2000 and takes all
			// 1000.
			float clanRespectPoints = Math.Min(pointsLeftToDistribute, pointsToDistribute / i / factor);
			if (i == selectedRank)
			{
				selectedClanResult += clanRespectPoints;
			}
			pointsLeftToDistribute -= clanRespectPoints;
		}

		// The leftover is shared equally, rounded up. Because of the rounding, the last clans can
		// get less or nothing.
		float remainingPointsPerClan = (float)Math.Ceiling(pointsLeftToDistribute / numParticipatingClans);
		for (int i = 1; i <= numParticipatingClans; i++)
		{
			float clanRespectPoints = Math.Min(pointsLeftToDistribute, remainingPointsPerClan);
			if (i == selectedRank)
			{
				selectedClanResult += clanRespectPoints;
			}
			pointsLeftToDistribute -= clanRespectPoints;
		}

		return selectedClanResult;
	}

	/// <summary>
	/// Fixed bands are used up to rank 150, then 50-wide blocks. Ranks of 0 or below fall into the
	/// 1..3 band, so callers filter out 0 first.
	/// </summary>
	public static UKTuple<int, int> MapIntoRoughRanking(int rank)
	{
		if (rank <= 3)
		{
			return new UKTuple<int, int>(1, 3);
		}
		if (rank <= 10)
		{
			return new UKTuple<int, int>(4, 10);
		}
		if (rank <= 30)
		{
			return new UKTuple<int, int>(11, 30);
		}
		if (rank <= 50)
		{
			return new UKTuple<int, int>(31, 50);
		}
		if (rank <= 100)
		{
			return new UKTuple<int, int>(51, 100);
		}
		if (rank <= 150)
		{
			return new UKTuple<int, int>(101, 150);
		}

		// rank / 50 is integer division. For 151 it gives 3, so the band is 151..200. For 200 it
		// gives 4 with remainder 0, which is stepped back to 3, so 200 stays in 151..200.
		int rankingBase = Mathf.FloorToInt(rank / 50);
		if (rank - rankingBase * 50 == 0)
		{
			rankingBase--;
		}

		return new UKTuple<int, int>(rankingBase * 50 + 1, (rankingBase + 1) * 50);
	}

	public override void UnloadContent()
	{
		base.UnloadContent();

		// The data store providers registered in LoadContent stay registered.
		EventBus.RemoveListener<Entity, string, float>(EventBusEvent.SCRIPT_EVENT, OnScriptEvent);
	}

	/// <summary>
	/// The float argument is ignored. Any text other than the two handled names does nothing.
	/// </summary>
	private void OnScriptEvent(Entity entity, string text, float number) 
	{
		if (text == "clan_donation_time_finished")
		{
			ProcessBuilding(entity);
		}
		else if (text == "clan_donation_update_donation_points_in_building")
		{
			UpdateCurrentDonationPointsInBuilding(entity);
		}
	}

	/// <summary>
	/// A found component is not stored in the field, so until Process runs, every call searches the
	/// entity manager again.
	/// </summary>
	private ACRespectClanDonation GetOrFindMainRespectClanDonation()
	{
		if (mainRespectClanDonation != null)
		{
			return mainRespectClanDonation;
		}

		var entity = base.EntityWorld.EntityManager.GetOneEntityWith<ACRespectClanDonation>();
		if (entity == null)
		{
			return null;
		}

		return entity.GetComponent<ACRespectClanDonation>();
	}

	/// <summary>
	/// Previews what the building's current contents are worth. It does not change donated amounts
	/// or destroy items, and the result is scaled by the building's DonationMultiplier. It does
	/// nothing if the building component, the main component or the balancing data is missing.
	/// </summary>
	private void UpdateCurrentDonationPointsInBuilding(Entity entity)
	{
		var crb = BlackBoard.GetClanRespectBasevals();
		var rcdb = entity != null ? entity.GetComponent<ACRespectClanDonationBuilding>() : null;
		var rcd = GetOrFindMainRespectClanDonation();
		var balancing = EntitySystem.BlackBoard.GetBalancing();

		if (rcd != null && rcdb != null && balancing != null)
		{
			// The maps are created here because ProcessJudgementRound sets them to null at the end
			// of every round.
			if (rcd.GroupAmountDonatedMap == null)
			{
				rcd.GroupAmountDonatedMap = new Dictionary<string,float>();
			}

			if (rcd.ClanIdDonationPointsMap == null)
			{
				rcd.ClanIdDonationPointsMap = new Dictionary<int, float>();
			}


			// Reset first, so the value stays 0 if the container lookup or the calculation throws.
			rcdb.CurrentProcessingDonationPoints = 0f;
			ItemContainer container = items.GetContainer(entity.GetComponent<ACItemContainer>());

			var itemsInTheContainer = items.EnumContainerContent(container).ToList();

			var donationPoints = ACRespectClanDonation.CalcualteDonationPointsForManyItems(
				itemsInTheContainer,
				crb.EnumGroups(),
				rcd.GroupAmountDonatedMap,
				rcd.GroupBaseValMap,
				balancing.ClanRespectDonationStackChunkToRecalculateMultiplier
			).Item1;

			rcdb.CurrentProcessingDonationPoints = donationPoints * rcdb.DonationMultiplier;
		}
	}
		
	/// <summary>
	/// Turns a building's contents into committed donation points for its DonatingClanId. The items
	/// are priced against the group amounts donated before this call, and only then are the group
	/// amounts increased. As a result, later donations in the same round are priced against larger
	/// totals.
	/// </summary>
	private void ProcessBuilding(Entity entity)
	{
		var crb = BlackBoard.GetClanRespectBasevals();
		var rcd = GetOrFindMainRespectClanDonation();
		var rcdb = entity != null ? entity.GetComponent<ACRespectClanDonationBuilding>() : null;
		var balancing = EntitySystem.BlackBoard.GetBalancing();

		if (rcd != null && rcdb != null && balancing != null)
		{
			if (log.IsInfoEnabled)
			{
				log.InfoFormat("ProcessBuilding {0}", entity);
			}

			if (rcd.GroupAmountDonatedMap == null)
			{
				rcd.GroupAmountDonatedMap = new Dictionary<string,float>();
			}

			if (rcd.ClanIdDonationPointsMap == null)
			{
				rcd.ClanIdDonationPointsMap = new Dictionary<int, float>();
			}

			ItemContainer container = items.GetContainer(entity.GetComponent<ACItemContainer>());

			var itemsInTheContainer = items.EnumContainerContent(container).ToList();

			var donationResult = ACRespectClanDonation.CalcualteDonationPointsForManyItems(
				itemsInTheContainer,
				crb.EnumGroups(),
				rcd.GroupAmountDonatedMap,
				rcd.GroupBaseValMap,
				balancing.ClanRespectDonationStackChunkToRecalculateMultiplier
			);
			// Item1 is the unscaled point total and Item2 holds the amount added per group. Only
			// the clan credit is scaled by the building multiplier.
			var donationPoints = donationResult.Item1 * rcdb.DonationMultiplier;
			rcdb.AmountLastSuccessfulDonation = donationPoints;

			var donatedGroupPoints = donationResult.Item2;
			foreach (var kv in donatedGroupPoints)
			{
				rcd.GroupAmountDonatedMap.Increment(kv.Key, kv.Value);
			}

			// The scaled points are credited to the donating clan for this round only, because the
			// map is cleared when the round ends.
			rcd.ClanIdDonationPointsMap.Increment(rcdb.DonatingClanId, donationPoints);
			ASStatistics.NotifyClanInc(rcdb.DonatingClanId, "clan_donations", donationPoints);

			// destroy items
			foreach (var kv in itemsInTheContainer)
			{
				// Only items whose donation group has a base value are destroyed. Any other items
				// stay in the container.
				if (crb.HasValue(kv.Item2.ClanDonationGroup))
				{
					items.RemoveItemFromContainer(container, kv.Item1);
					items.DestroyItem(kv.Item1);
				}
			}

			// recalculate messaging order
			rcd.RecalculateClanOrder();
				
			// Rewrites the weight items in every building so they carry the updated donated
			// amounts.
			UpdateBuildingWeights(rcd);

			var donatingClan = clans.FindClan(rcdb.DonatingClanId);
			if (donatingClan != null && donatingClan.MemberUniqueIds != null)
			{
				// Each member's challenge counter gets the points truncated to an int.
				donatingClan.MemberUniqueIds.ForEach(uid => ChallengeCounterHelper.Inc(uid, "donation_value", (int) donationPoints));
			}
		}
		else 
		{
			if (log.IsWarnEnabled)
			{
				log.WarnFormat("ProcessBuilding failed because something is missing, {0} / {1} / {2}", entity, rcd, rcdb);
			}
		}
	}

	/// <summary>
	/// The threshold and the base values are set up before the round check. A round runs only when
	/// the clock has reached TimeOfNextProcessing, the last and next times differ by more than 1,
	/// and rounds remain.
	/// </summary>
	public override void Process(Entity entity)
	{
		var acd = entity.GetComponent<ACRespectClanDonation>();

		mainRespectClanDonation = acd;

		if (!mainRespectClanDonation.IsCurrentDonationPointsForSafetyInitialized)
		{
			RecalculateCurrentDonationPointsForSafetyInitialized(entity, acd);
		}

		if (acd.GroupBaseValMap == null || acd.GroupBaseValMap.Count == 0)
		{
			SetNewRandomBaseValues(acd);
			UpdateBuildingWeights(acd);
		}

		if (world.Clock.Time >= acd.TimeOfNextProcessing)
		{
			// ProcessJudgementRound sets TimeOfLastProcessing to TimeOfNextProcessing, so no
			// further round runs until TimeOfNextProcessing is moved on.
			if (Math.Abs(acd.TimeOfLastProcessing - acd.TimeOfNextProcessing) > 1f)
			{
				if (acd.NumberOfRoundsProcessed < acd.PointsPerRound.Count)
				{
					ProcessJudgementRound(entity, acd);
				}
			}
		}
	}

	/// <summary>
	/// The query is lazy, so each enumeration filters the current BlackBoard server list again by
	/// cluster and by the balancing group.
	/// </summary>
	private static IEnumerable<Server> GetServerList()
	{
		var balancing = EntitySystem.BlackBoard.GetBalancing();
		var clusterId = EntitySystem.BlackBoard.GetServerCluster();
		var servers = EntitySystem.BlackBoard.GetServerList().Where(it => it.Cluster == clusterId && it.Group == balancing.ClanRespectServerGroupFilter);

		return servers;
	}

	/// <summary>
	/// First throws when this server is not in the filtered list, and Average throws on an empty
	/// list. The catch then uses the MinDonationPointsForSafety entry with its index clamped, but
	/// it does not set the initialized flag, so Process tries again on every tick.
	/// </summary>
	private void RecalculateCurrentDonationPointsForSafetyInitialized(Entity entity, ACRespectClanDonation acd)
	{
		try {
			var serverId = EntitySystem.BlackBoard.GetServerId();
			var current = GetServerList().First(it => it.AppId == serverId);

			// After the final round, this index equals the list count. The resulting exception
			// falls through to the clamped value in the catch.
			float base_val = acd.MinDonationPointsForSafety[acd.NumberOfRoundsProcessed];

			// Dynamics: Additional necessary donations to keep a sieged valley safe
			float avg_ccu_all = (float)GetServerList().Select(it => it.Ccu24Avg).Average();

			int max_ccu_one = current.Ccu24Max;
			int avg_ccu_one = current.Ccu24Avg;

			float new_val = 0;
			// For the early rounds set in balancing, the computed value is not used and the
			// threshold is the plain base value.
			if (acd.NumberOfRoundsProcessed < balancing.ClanRespectNumberOfRoundsToEnforceDefaultValue)
			{
				CalcNecessaryDonations(
					avg_ccu_all,
					max_ccu_one,
					avg_ccu_one,
					acd.MultiplierCcu,
					acd.TargetPeakCcu,
					base_val
				);
				new_val = base_val;
				if (log.IsInfoEnabled)
				{
					log.InfoFormat("enforced necessary donation value: new {0}", new_val);
				}
			}
			else 
			{
				new_val = CalcNecessaryDonations(
					avg_ccu_all,
					max_ccu_one,
					avg_ccu_one,
					acd.MultiplierCcu,
					acd.TargetPeakCcu,
					base_val
				);
				if (log.IsInfoEnabled)
				{
					log.InfoFormat("calculated necessary donation value: base {0} new {1} | avg* {2} max1 {3} avg1{4}",
						base_val, new_val, avg_ccu_all, max_ccu_one, avg_ccu_one);
				}
			}

			acd.CurrentDonationPointsForSafety = new_val;
			acd.IsCurrentDonationPointsForSafetyInitialized = true;
		}
		catch (Exception ex)
		{
			if (log.IsErrorEnabled)
			{
				log.ErrorFormat("failed to calculate points for safety in {0}: {1}", entity, ex);
			}
			acd.CurrentDonationPointsForSafety = acd.MinDonationPointsForSafety[Mathf.Clamp(acd.NumberOfRoundsProcessed, 0, acd.MinDonationPointsForSafety.Count - 1)];
		}
	}

	/// <summary>
	/// Every building gets exactly one weight item per group. All existing weight items are removed
	/// first, so repeated calls do not add duplicates.
	/// </summary>
	private void UpdateBuildingWeights(ACRespectClanDonation acd)
	{
		var weightDef = BlackBoard.GetItemDefinitions().FindByReadableId("feature-respect-donate-weight");
		var buildings = base.EntityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACRespectClanDonationBuilding)));
		foreach (var building in buildings)
		{
			var container = items.GetContainer(building.GetComponent<ACItemContainer>());

			items.RemoveAndDeleteItemsOfTypeFromContainer(container, weightDef, 999999999);

			foreach (var kv in acd.GroupBaseValMap)
			{
				var amountDonated = acd.GroupAmountDonatedMap.Get(kv.Key, 0);
				var newZipfV = acd.GroupBaseValMap.Get(kv.Key, 0);

				var item = items.CreateItem(weightDef, 1);
				// The weight item carries the group key, the group's base value and the amount
				// donated so far this round.
				item.ParamString = kv.Key;
				item.ParamFloat = newZipfV;
				item.ParamFloat2 = amountDonated;
				items.AddItemIntoContainer(container, item);
			}
		}
	}

	private void SetNewRandomBaseValues(ACRespectClanDonation acd)
	{
		var crb = BlackBoard.GetClanRespectBasevals();
		// Replaces the whole map, so groups that are no longer in the base-value data drop out.
		// Each value is drawn uniformly between that group's min and max.
		acd.GroupBaseValMap = new Dictionary<string, float>();
		foreach (var key in crb.EnumGroups())
		{
			float min = crb.GetMin(key);
			float max = crb.GetMax(key);
			acd.GroupBaseValMap[key] = UnityEngine.Random.Range(min, max);
		}
	}

	/// <summary>
	/// Runs one judgement round. First each building's round callback runs. Then the round's pool
	/// is split by donation rank, the OnJudgementPhase script is called, and the state is reset for
	/// the next round.
	/// </summary>
	private void ProcessJudgementRound(Entity entity, ACRespectClanDonation acd)
	{
		foreach (var building in base.EntityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACRespectClanDonationBuilding))))
		{
			var rcdb = building.GetComponent<ACRespectClanDonationBuilding>();
			var script = building.GetComponent<ACScript>();
			if (script != null && rcdb != null && !string.IsNullOrEmpty(rcdb.CallbackProcessingDonationRound))
			{
				world.ScriptSystem.ExecuteScriptFunctionOnEntity(building, script, script.Context, rcdb.CallbackProcessingDonationRound);
			}
		}

		// determine winner first of all
		int? clanIdWinner = null;
		if (acd.ClanIdDonationPointsMap != null && acd.ClanIdDonationPointsMap.Count > 0)
		{
			// Clans that cannot be found, and special non-player clans, are left out of both the
			// winner and the split. The winner is the highest donor that remains.
			var donationSort = (
				from it in acd.ClanIdDonationPointsMap
				let clan = clans.FindClan(it.Key)
				where clan != null && !clan.IsSpecialNonPlayerClan
				orderby it.Value descending
				select it).ToList();

			if (donationSort.Count > 0)
			{
				clanIdWinner = donationSort[0].Key;
			}

			log.InfoFormat("{0} still existing clans donated something", donationSort.Count);

			float pointsToDistribute = acd.PointsPerRound[Math.Min(acd.PointsPerRound.Count - 1, acd.NumberOfRoundsProcessed)];
			float factor = acd.Factor;
			float numParticipatingClans = donationSort.Count;

			if (log.IsInfoEnabled)
			{
				log.InfoFormat("round {0} points {1} factor {2} clans {3}",
					acd.NumberOfRoundsProcessed, pointsToDistribute, factor, donationSort.Count);
			}

			float pointsLeftToDistribute = pointsToDistribute;
			var resultClanIdPointsMap = new Dictionary<int, float>();
			// The rank is kept as a float so the division in the split is not integer division. It
			// is cast to int when tracked, starting at 1.
			float rank = 0;
			foreach (var clanDonation in donationSort)
			{
				rank++;
				float clanRespectPoints = System.Math.Min(pointsLeftToDistribute, pointsToDistribute / rank / factor);
				resultClanIdPointsMap.Increment(clanDonation.Key, clanRespectPoints);
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("phase 0: clan {0} -> {1}", clanDonation.Key, clanRespectPoints);
				}
				pointsLeftToDistribute -= clanRespectPoints;
			}
			float remainingPointsPerClan = (float)Math.Ceiling(pointsLeftToDistribute / numParticipatingClans);
			foreach (var clanDonation in donationSort)
			{
				float clanRespectPoints = System.Math.Min(pointsLeftToDistribute, remainingPointsPerClan);
				resultClanIdPointsMap.Increment(clanDonation.Key, clanRespectPoints);
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("phase 1: clan {0} -> {1}", clanDonation.Key, clanRespectPoints);
				}
				pointsLeftToDistribute -= clanRespectPoints;
			}

			// then set them
			rank = 0;
			foreach (var clanDonation in donationSort)
			{
				rank++;
				float clanRespectPoints = resultClanIdPointsMap.Get(clanDonation.Key, 0f);
				ASStatistics.NotifyClanInc(clanDonation.Key, "respect_from_res", clanRespectPoints);
				acd.TrackClanRankAndPoints(acd.NumberOfRoundsProcessed, clanDonation.Key, (int)rank, clanRespectPoints);

				if (log.IsInfoEnabled)
				{
					log.InfoFormat("clan {0} got {1} respect points", clanDonation.Key, clanRespectPoints);
				}
			}
		}
		else
		{
			log.Info("no clan donated any resources");
		}

		// The defense total sums every clan in the map, including the clans that were left out of
		// the ranking above.
		float necDefResPoints = acd.CurrentDonationPointsForSafety;
		float defensePoints = 0f;
		if (acd.ClanIdDonationPointsMap != null)
		{
			foreach (KeyValuePair<int, float> kv in acd.ClanIdDonationPointsMap)
			{
				defensePoints += kv.Value;
			}
		}
		bool canWorldEnd = GetCanWorldEnd();

		// The clan id 0 is passed when no eligible clan donated.
		world.ScriptSystem.TryToExecuteScriptFunctionOnEntity(entity, acd.OnJudgementPhase, defensePoints, necDefResPoints,
			clanIdWinner != null ? clanIdWinner.Value : 0, canWorldEnd);

		// increment time
		if (acd.UnixTimestampOfJudgementRounds == null)
		{
			acd.UnixTimestampOfJudgementRounds = new List<int>();
		}
		acd.UnixTimestampOfJudgementRounds.Add(world.Clock.UnixTimestamp());

		// This is what stops Process from running the same round again.
		acd.TimeOfLastProcessing = acd.TimeOfNextProcessing;

		// prepare next round
		acd.ClanIdDonationPointsMap = null;
		acd.GroupAmountDonatedMap = null;
		// The round is incremented before the threshold is recalculated, so the new threshold uses
		// the next round's MinDonationPointsForSafety entry.
		acd.NumberOfRoundsProcessed++;
		SetNewRandomBaseValues(acd);
		UpdateBuildingWeights(acd);
		RecalculateCurrentDonationPointsForSafetyInitialized(entity, acd);
	}

	/// <summary>
	/// Returns false whenever this server cannot be found in the filtered server list or the lookup
	/// throws.
	/// </summary>
	public static bool GetCanWorldEnd()
	{
		var canWorldEnd = false;
		try {
			var serverId = EntitySystem.BlackBoard.GetServerId();
			var current = GetServerList().First(it => it.AppId == serverId);
			canWorldEnd = current.CanWorldEnd;
		}
		catch (Exception ex)
		{
			if (log.IsInfoEnabled)
			{
				log.Info("can check can_world_end status in server list", ex);
			}
			canWorldEnd = false;
		}

		return canWorldEnd;
	}

	/// <summary>
	/// Builds one entry per scheduled round from TimeOfRound, then fills in rank and points for the
	/// rounds where this clan was judged. The other entries keep WasJudged at its default.
	/// </summary>
	public List<ClanJudgementHistoryEntry> QueryClanJudgementHistory(int clanId)
	{
		if (mainRespectClanDonation == null || mainRespectClanDonation.TimeOfRound == null)
		{
			return new List<ClanJudgementHistoryEntry>();
		}

		var result = new List<ClanJudgementHistoryEntry>();
		var acd = mainRespectClanDonation;

		int unixNow = world.Clock.UnixTimestamp();
		double gameTime = world.Clock.Time;

		// whatever the history might contain, add all rounds at first
		for (int round = 0; round < acd.TimeOfRound.Count; round++)
		{
			var cjhe = new ClanJudgementHistoryEntry()
			{
				Round = round
			};

			// Game time is converted to unix time by offset. A round at game time 5000, with the
			// game clock at 3000 and unix time 1000000, gives 1002000. The fraction is dropped by
			// the int cast.
			double diff = acd.TimeOfRound[round] - gameTime;
			cjhe.UnixTimestamp = unixNow + (int)diff;

			result.Add(cjhe);
		}

		// apply history stuff
		if (acd.ClanIdJudgementHistoryMap != null)
		{
			List<ACRespectClanDonation.ClanJudgementHistoryEntry> historyOfClan = null;
			if (acd.ClanIdJudgementHistoryMap.TryGetValue(clanId, out historyOfClan))
			{
				for (int i = 0; i < historyOfClan.Count; i++)
				{
					int round = historyOfClan[i].Round;
					var judgementHistoryEntry = historyOfClan[i];
					
					var cjhe = result[round];
					cjhe.WasJudged = true;
					cjhe.Rank = judgementHistoryEntry.Rank;
					cjhe.Points = (int) judgementHistoryEntry.Points;
					// The changed entry is written back, so the change holds even if the entry
					// type is a value type.
					result[round] = cjhe;
				}
			}
		}

		return result;
	}
}
