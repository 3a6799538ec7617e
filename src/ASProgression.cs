/*
 * Two entity systems live here. ASProgression tracks character experience: it splits XP into an
 * activities pool and a consumed pool, caps each pool by a limit that grows with world time,
 * scales gains by a base multiplier and a daily rested bonus, and raises levels. Raising a level
 * updates the skill belt, statistics and a per-level population count. ASProjectileDamage checks
 * each projectile for timeout, physics or ray hits, and range, then handles reflect and negate
 * effects. Otherwise it runs the projectile's on-hit skill function and deletes the projectile
 * once it explodes or runs out of hits. Damage, heal and kill notifications feed ASProgression's
 * XP gains.
 */
#pragma warning disable 618

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.System;
using Artemis.Manager;
using Artemis.Utils;

using SelleMex.Data;
using SelleMex.Game;

using FarseerPhysics;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Common;
using Assets.Code.Common;

using SelleMex.Game.Helpers;
using SelleMex.Utils;
using SelleMex.Data.Clan;

using SelleMex.Data.Core;

using Mathf = UnityEngine.Mathf;

[ArtemisEntitySystem( Layer = 1 )]
public class ASProgression : EntityProcessingSystem
{
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ASProgression));

	/// <summary>
	/// Each type is a separate pool with its own limit, rested allowance and multiplier, selected
	/// by the switch statements below.
	/// </summary>
	public enum XpType
	{
		ACTIVITIES,
		CONSUMED
	}

	private WorldRuntime world;
	private Balancing balancing;
	private Progression progression;

	private ASGameEvent gameEventSystem;

	private Profiler profiler = new Profiler(1, "ASProgression", BlackBoard.GetTracking());

	/// <summary>
	/// Remembers the level each counted character was added under, so leaving the world can remove
	/// exactly that count.
	/// </summary>
	private Dictionary<long,int> characterUidLevelMap = new Dictionary<long,int>();
	/// <summary>
	/// Number of characters per level, used by LevelUp to compute the share of players below a new
	/// level. Level 0 is never counted.
	/// </summary>
	private Dictionary<int,int> characterLevelCountMap = new Dictionary<int,int>();

	/// <summary>
	/// Only entities with an ACExperience component reach Process.
	/// </summary>
	public ASProgression()
		: base( Aspect.All( typeof (ACExperience) ) )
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

	/// <summary>
	/// Caches shared services, subscribes to events, and seeds the per-level counts from every
	/// entity the world visits.
	/// </summary>
	public override void LoadContent()
	{
		if (log.IsDebugEnabled) log.Debug("PROGRESSION");
		world = BlackBoard.GetWorld();
		balancing = BlackBoard.GetBalancing();
		progression = BlackBoard.GetProgression();

		gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent>();

		// Lets a newly attached ACExperience get its rested allowance refreshed at once, before
		// its first Process pass.
		entityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;

		// Characters at level 0 are skipped here; LevelUp counts them when it raises them to 1.
		EventBus.AddListener<long>(SelleMex.Game.EventBusEvent.CHARACTER_ENTERS_WORLD, delegate (long entityUid) { 
			Entity entity = EntityWorld.EntityManager.GetEntityByUniqueId(entityUid);
			if( entity != null ) {
				ACExperience experience = entity.GetComponent<ACExperience>();
				if( experience != null && experience.Level > 0 ) {
					characterLevelCountMap.Increment( experience.Level, 1 );
					characterUidLevelMap[entityUid] = experience.Level;
				}
			}
		});
		// Uses the stored level rather than the component's, so the decrement matches the earlier
		// increment even if the level has changed since.
		EventBus.AddListener<long>(SelleMex.Game.EventBusEvent.CHARACTER_LEAVES_WORLD, delegate (long entityUid) { 
			int level = 0;
			if(characterUidLevelMap.TryGetValue(entityUid, out level)) {
				characterLevelCountMap.Increment( level, -1 );
				characterUidLevelMap.Remove(entityUid);
			}
		});

		// The delegate looks in the online or offline store according to isOnline. Any exception
		// is swallowed and treated like a normal visit, so one bad entity does not stop the
		// seeding.
		world.VisitEntities(true, true, delegate (bool isOnline, long entityUid, IEnumerable<Artemis.Interface.IComponent> components) {
			try {
				ACExperience experience = world.FindEntityComponent<ACExperience>( isOnline, !isOnline, entityUid );
				if( experience != null && experience.Level > 0 ) {
					characterLevelCountMap.Increment( experience.Level, 1 );
					characterUidLevelMap[entityUid] = experience.Level;
				}
				return false;
			} catch {
				return false;
			}
		});
	}

	public override void UnloadContent()
	{
		// Only the component event is detached here.
		entityWorld.EntityManager.AddedComponentEvent -= EntityManager_AddedComponentEvent;
	}

	private void EntityManager_AddedComponentEvent(Entity entity, Artemis.Interface.IComponent component) {
		ACExperience exp = component as ACExperience;
		if(exp != null) {
			RefreshRestedXpIfNecessary(entity, exp);
		}
	}


	/// <summary>
	/// Unknown types yield 0 from this and the next two lookups.
	/// </summary>
	public float GetProgressionXpLimitMaxValue(XpType type) {
		switch(type) {
		case XpType.ACTIVITIES: return balancing.ProgressionXpAcitivitiesLimitMaxValue;
		case XpType.CONSUMED: return balancing.ProgressionXpConsumedLimitMaxValue;
		default: return 0;
		}	
	}

	public float GetProgressionXpLimitBaseValue(XpType type) {
		switch(type) {
		case XpType.ACTIVITIES: return balancing.ProgressionXpAcitivitiesBase;
		case XpType.CONSUMED: return balancing.ProgressionXpConsumedBase;
		default: return 0;
		}
	}

	public float GetProgressionXpLimitWorldAgeFactor(XpType type) {
		switch(type) {
		case XpType.ACTIVITIES: return balancing.ProgressionXpAcitivitiesLimitWorldAgeFactor;
		case XpType.CONSUMED: return balancing.ProgressionXpConsumedLimitWorldAgeFactor;
		default: return 0;
		}
	}

	/// <summary>
	/// The limit grows linearly with world clock time up to a ceiling. For example, with base 100,
	/// factor 0.5, time 400 and max 250, the result is min(100 + 200, 250) = 250.
	/// </summary>
	public float CalculateXpTypeLimit(XpType type) {
		return Mathf.Min(GetProgressionXpLimitBaseValue(type) + (float)(world.Clock.Time * GetProgressionXpLimitWorldAgeFactor(type)), GetProgressionXpLimitMaxValue(type));
	}

	/// <summary>
	/// Process compares total XP against the value for Level+1, so this is the total XP needed to
	/// reach the given level.
	/// </summary>
	public float CalculateXpForLevel(int level) {
		return progression.GetByLevel(level).XpNeeded;
	}

	public int CalculateSkillPointsForLevel(int level) {
		return progression.GetByLevel(level).MaxTotalSkillPoints;
	}

	/// <summary>
	/// At the last level the window is the one of Process's max-level branch: from the previous
	/// level to this one, as there is no next level.
	/// </summary>
	private void RefreshTmpValues(Entity entity, ACExperience exp, float? thisLevelXp, float? nextLevelXp) {
		// A null argument means compute it here. Process passes values it has already computed,
		// while LevelUp and GainXp pass null.
		bool isMaxLevel = exp.Level >= progression.MaxLevel;
		thisLevelXp = thisLevelXp ?? (isMaxLevel ? (exp.Level > 1 ? CalculateXpForLevel(exp.Level-1) : 0f) : CalculateXpForLevel(exp.Level));
		nextLevelXp = nextLevelXp ?? CalculateXpForLevel(isMaxLevel ? exp.Level : exp.Level+1);
		exp.XpCurrentLevelStartTmp = thisLevelXp.Value;
		exp.XpNextLevelTmp = nextLevelXp.Value;
		exp.XpActivitiesTmp.Set(0, exp.XpAcitivities, CalculateXpTypeLimit(XpType.ACTIVITIES));
		exp.XpConsumableTmp.Set(0, exp.XpConsumed, CalculateXpTypeLimit(XpType.CONSUMED));
		// The cap is the sum of both pool limits, taken from the Max values just set.
		exp.XpCapTmp = exp.XpActivitiesTmp.Max + exp.XpConsumableTmp.Max;
		exp.XpActivitiesTmp.Cap();
		exp.XpConsumableTmp.Cap();
		// These are the multipliers a gain would start with: base times rested, as in GainXp's
		// first chunk.
		exp.XpActivitiesMultiplierTmp = GetXpBaseMultiplier(exp, XpType.ACTIVITIES) * GetXpRestedMultiplier(exp, XpType.ACTIVITIES);
		exp.XpConsumableMultiplierTmp = GetXpBaseMultiplier(exp, XpType.CONSUMED) * GetXpRestedMultiplier(exp, XpType.CONSUMED);
	}

	/// <summary>
	/// Level 0 is promoted to 1 immediately. Below max level, rested XP and the cached values are
	/// refreshed and at most one level is gained per pass, so a large jump takes several passes. At
	/// max level, multipliers are shown as 0 and the rested allowance is not refreshed here.
	/// </summary>
	public override void Process( Entity entity )
	{
		ACExperience exp = entity.GetComponent<ACExperience>();
		if (exp != null)
		{
			if (exp.Level == 0) {
				LevelUp(entity, exp);
			} else if (exp.Level < progression.MaxLevel) {
				float thisLevelXp = CalculateXpForLevel(exp.Level);
				float nextLevelXp = CalculateXpForLevel(exp.Level+1);

                RefreshRestedXpIfNecessary(entity, exp);
				RefreshTmpValues(entity, exp, thisLevelXp, nextLevelXp);

                if (exp.XpTotal >= nextLevelXp) {
					LevelUp(entity, exp);
				}
			} else {
				// Same window as RefreshTmpValues uses at max level: from the previous level's
				// threshold to this one.
				exp.XpCurrentLevelStartTmp = exp.Level > 1 ? CalculateXpForLevel(exp.Level-1) : 0f;
				exp.XpNextLevelTmp = CalculateXpForLevel(exp.Level);
				exp.XpActivitiesTmp.Set(0, exp.XpAcitivities, CalculateXpTypeLimit(XpType.ACTIVITIES));
				exp.XpConsumableTmp.Set(0, exp.XpConsumed, CalculateXpTypeLimit(XpType.CONSUMED));
				exp.XpCapTmp = exp.XpActivitiesTmp.Max + exp.XpConsumableTmp.Max;
				exp.XpActivitiesMultiplierTmp = 0f;
				exp.XpConsumableMultiplierTmp = 0f;
			}
		}
	}

    /// <summary>
    /// Refills both rested allowances once more than a day has passed since the stored day start.
    /// For example, if the stored value is midnight of day D, the reset happens at any check after
    /// midnight of D+1. A check at exactly 86400 seconds does not reset.
    /// </summary>
    private void RefreshRestedXpIfNecessary(Entity entity, ACExperience exp)
    {
        int unixTimeNow = world.Clock.UnixTimestamp();
        int restedResetTimeToday = TimeUtils.UnixTimestampOfDayStart(unixTimeNow);
        if (unixTimeNow - exp.UnixTimestampOfDayOfLastRestedReset > 86400) {
            log.InfoFormat("reset rested xp for {0}", entity);

			exp.XpAcitivitiesRemainingRested = balancing.RestedXpAcitivitiesAmount;
			exp.XpConsumableRemainingRested = balancing.RestedXpConsumableAmount;
            // Stores the start of today, not now, so the next reset is aligned to a day boundary.
            exp.UnixTimestampOfDayOfLastRestedReset = restedResetTimeToday;
        }
    }

    /// <summary>
    /// Moves the character's count from the old level to the new one, then builds a LevelUpInfo
    /// payload. The payload holds the fraction of counted players below the new level and the
    /// change in each skill belt limit.
    /// </summary>
    private void LevelUp(Entity entity, ACExperience exp)
    {
        if (exp.Level > 0) {
            characterLevelCountMap.Increment( exp.Level, -1 );
        }
        exp.Level++;
        if (exp.Level > 0) {
            characterLevelCountMap.Increment( exp.Level, 1 );
        }
		characterUidLevelMap[entity.UniqueId] = exp.Level;

        LevelUpInfo info = new LevelUpInfo();
        info.Level = exp.Level;
        // The character is already counted at its new level, so it is in the total but not in the
        // loop below. For example, with counts {1:3, 2:1, 3:1} on reaching level 3, four of five
        // players are below, giving 0.8.
        int totalPlayers = characterLevelCountMap.Total( (level, count) => {return count >= 0;} );
        int playersBelowMe = 0;

		for(int i=0; i<exp.Level; i++) {
            playersBelowMe += characterLevelCountMap.Get( i, 0 );
        }

		info.PlayerPercentLowerThanMe = (totalPlayers > 0) ? (float)playersBelowMe / (float)totalPlayers : 0f;

        log.InfoFormat("entity {0} reached level {1}", entity, exp.Level);
		// These two values are overwritten by the RefreshTmpValues call at the end of this method.
		exp.XpCurrentLevelStartTmp = exp.Level > 1 ? CalculateXpForLevel(exp.Level-1) : 0f;
		exp.XpNextLevelTmp = CalculateXpForLevel(exp.Level);
		exp.SkillPointsAvailable = CalculateSkillPointsForLevel(exp.Level);

		// The game event's points carry the new level number.
		GameEvent gameEvent = gameEventSystem.AddEntityCentered(SelleMex.Data.GameEvent.GameEventType.LEVELUP, entity).Dimension(entity);
		gameEvent.Points = exp.Level;

        if( exp.Level > 1 ) { // prevent login from reseting to zero
            ChallengeCounterHelper.Inc( entity, "levels", 1 );
        }
        // Unlike the challenge counter, this statistic also counts the first level.
        ASStatistics.NotifyCharacterInc( entity, "levels", 1f );

		ACCharacter cha = entity.GetComponent<ACCharacter>();
		if(cha != null && cha.SkillBelt != null) {
			Progression.PerLevel plvl = progression.GetByLevel(exp.Level);
			// The changes are computed before the belt is overwritten below, so the payload
			// reports the difference from the old limits.
			info.MaxActiveSkillSlotsChange = plvl.MaxActiveSkillSlots - cha.SkillBelt.MaxActiveSkillSlots;
			info.MaxNumberOfKnownSkillsChange = plvl.MaxNumberOfKnownSkills - cha.SkillBelt.MaxNumberOfKnownSkills;
			info.MaxPerSkillLevelsChange = plvl.MaxPerSkillPoints - cha.SkillBelt.MaxPerSkillLevels;
			info.MaxTotalSkillLevelsChange = plvl.MaxTotalSkillPoints - cha.SkillBelt.MaxTotalSkillLevels;
			info.MaxActiveWeaponSkillSlotsChange = plvl.MaxActiveWeaponSkillSlots - cha.SkillBelt.MaxActiveWeaponSkillSlots;
			info.MaxActiveArmorSkillSlotsChange = plvl.MaxActiveArmorSkillSlots - cha.SkillBelt.MaxActiveArmorSkillSlots;

			cha.SkillBelt.MaxActiveSkillSlots = plvl.MaxActiveSkillSlots;
			cha.SkillBelt.MaxNumberOfKnownSkills = plvl.MaxNumberOfKnownSkills;
			cha.SkillBelt.MaxPerSkillLevels = plvl.MaxPerSkillPoints;
			cha.SkillBelt.MaxTotalSkillLevels = plvl.MaxTotalSkillPoints;
			cha.SkillBelt.MaxActiveWeaponSkillSlots = plvl.MaxActiveWeaponSkillSlots;
			cha.SkillBelt.MaxActiveArmorSkillSlots = plvl.MaxActiveArmorSkillSlots;
		} else {
			    log.WarnFormat("level up on entity {0} but it has now character/skillbelt", entity);
		}

        log.InfoFormat("entity {0} gained level {1}", exp, exp.Level);
		// Serialized only now, after the skill belt changes have been filled in.
		gameEvent.Payload = SelleMex.Data.Data.Serialize(info);
		RefreshTmpValues(entity, exp, null, null);
		SelleMex.Game.EventBus.Broadcast(SelleMex.Game.EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
    }

	private void SetXp(ACExperience exp, XpType type, float xp) {
		switch(type) {
		case XpType.ACTIVITIES: exp.XpAcitivities = xp;	break;
		case XpType.CONSUMED: exp.XpConsumed = xp;	break;
		}
	}

	private float GetXp(ACExperience exp, XpType type) {
		switch(type) {
		case XpType.ACTIVITIES: return exp.XpAcitivities;
		case XpType.CONSUMED: return exp.XpConsumed;
		default: return 0f;
		}
	}

	/// <summary>
	/// additionalCurrentXp lets GainXp evaluate the multiplier as if earlier chunks were already
	/// added. deltaXp is the room left below the pool limit, and input = maxvalue - deltaXp. So
	/// input equals maxvalue when the pool is full and 0 when the room equals maxvalue. Those two
	/// ends map to the Min and Max multiplier points, with the Normal multiplier points between
	/// them.
	/// </summary>
	public float GetXpBaseMultiplier(ACExperience exp, XpType type, float additionalCurrentXp = 0)
	{
		float xpLimit = CalculateXpTypeLimit(type);
		float currentXp = GetXp(exp, type) + additionalCurrentXp;
		float deltaXp = xpLimit - currentXp;
		if(type == XpType.ACTIVITIES || type == XpType.CONSUMED) {
			float maxvalue = balancing.ProgressionXpBaseMultiplierMaxCap;
			float input = (maxvalue - deltaXp);
			return
				GameMathHelper.Simple3LinearGraph(
					0f,
					balancing.ProgressionXpBaseMultiplierMaxMultiplier,
					maxvalue - balancing.ProgressionXpBaseMultiplierNormalMultiplierStart,
					balancing.ProgressionXpBaseMultiplierNormalMultiplier,
					maxvalue - balancing.ProgressionXpBaseMultiplierNormalMultiplierEnd,
					balancing.ProgressionXpBaseMultiplierNormalMultiplier,
					maxvalue,
					balancing.ProgressionXpBaseMultiplierMinMultiplier,
					input
				);
		}
		return 0;
	}
	
	/// <summary>
	/// A positive remaining allowance gives the type's rested multiplier; otherwise the result is
	/// RestedXpConsumableMultiplierDefault for either type. GainXp passes a negative additional
	/// amount to model the allowance used up by earlier chunks.
	/// </summary>
	public float GetXpRestedMultiplier(ACExperience exp, XpType type, float additionalRestedXp = 0f)
	{
		float restedMultiplier = balancing.RestedXpConsumableMultiplierDefault;
		
		switch(type) {
		case XpType.ACTIVITIES: return (exp.XpAcitivitiesRemainingRested + additionalRestedXp) > 0 ? balancing.RestedXpAcitivitiesMultiplier : restedMultiplier;
		case XpType.CONSUMED: return (exp.XpConsumableRemainingRested + additionalRestedXp) > 0 ? balancing.RestedXpConsumableMultiplier : restedMultiplier;
		default: return restedMultiplier;
		}
	}
		
	/// <summary>
	/// Non-positive amounts are ignored, and the allowance is clamped at zero.
	/// </summary>
	private void ReduceRestedXp(ACExperience exp, float deltaXp, XpType type) {
		if(deltaXp > 0f) {
			switch(type) {
			case XpType.ACTIVITIES:
				exp.XpAcitivitiesRemainingRested = Mathf.Max(0f, exp.XpAcitivitiesRemainingRested - deltaXp);
				break;
			case XpType.CONSUMED:
				exp.XpConsumableRemainingRested = Mathf.Max(0f, exp.XpConsumableRemainingRested - deltaXp);
				break;
			}
		}
	}
	
	/// <summary>
	/// Converts raw XP into pool XP in chunks, re-evaluating both multipliers before each chunk.
	/// For example, xp 25 with a chunk size of 10 runs chunks 10, 10 and 5. The sum is then clamped
	/// to the pool limit, and the rested allowance is reduced by the raw amount, not by the
	/// multiplied one.
	/// </summary>
	public void GainXp(Entity entity, ACExperience exp, XpType type, float xp) {
		if(xp > 0) {
			float remainingDeltaXp = xp;
			float extraXpAtEnd = 0f;
			float currentXp = GetXp(exp, type);
			
			while(remainingDeltaXp > 0f) {
				float xpChunk = Mathf.Min(balancing.GainXpMultiplierRecalcChunk, remainingDeltaXp);
				float xpBaseMultiplier = GetXpBaseMultiplier(exp, type, extraXpAtEnd);
				float restedMultiplier = GetXpRestedMultiplier(exp, type, -extraXpAtEnd);
				float combinedMultiplier = xpBaseMultiplier * restedMultiplier;
				extraXpAtEnd += xpChunk * combinedMultiplier;
				remainingDeltaXp -= xpChunk;
			}
			// Clamping can make the gain zero or smaller than extraXpAtEnd when the pool is at its
			// limit.
			float newXp = Mathf.Min(currentXp + extraXpAtEnd, CalculateXpTypeLimit(type));
			float deltaXp = newXp - currentXp;
			ReduceRestedXp(exp, xp, type);
			SetXp(exp, type, newXp);
			log.InfoFormat("entity {0} got {1} xp {2}", entity, deltaXp, type);

			float actualXpIncrease = newXp - currentXp;
			// No EXPERIENCE event is raised when clamping left nothing to add.
			if(actualXpIncrease > 0) {
				GameEvent gameEvent = gameEventSystem.AddEntityCentered(SelleMex.Data.GameEvent.GameEventType.EXPERIENCE, entity).Dimension(entity);
				gameEvent.Points = actualXpIncrease;
			}
			RefreshTmpValues(entity, exp, null, null);
			SelleMex.Game.EventBus.Broadcast(SelleMex.Game.EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
		}
	}

	public void NotifyDamage(Entity entityReceiving, ACHealth hea, float amount, long sourceEntityId) {
	}

	/// <summary>
	/// Damage dealt to an entity carrying ACXpGain gives the damage source activity XP of factor ×
	/// amount, shared within the damage radius.
	/// </summary>
	public void NotifyDamage(Entity entityReceiving, ACCharacter cha, float amount, long sourceEntityId) {

		ACXpGain xpGain = entityReceiving.GetComponent<ACXpGain>();
		if(xpGain != null) {
			GainXp(sourceEntityId, XpType.ACTIVITIES, xpGain.XpPerDamageFactor * amount, balancing.ClanActivityXpSharingRadiusDamage);
		}
	}

	/// <summary>
	/// Each nearby clan mate or party member, excluding the source, receives the full xp amount
	/// rather than a split. Sharing still happens when the source itself has no ACExperience. A
	/// party id of 0 or below never matches.
	/// </summary>
	public void GainXp(long entityUniqueId, XpType type, float xp, float clanAndPartyMemberXpRadius) {
		if(xp > 0) {
			Entity entitySource = entityWorld.EntityManager.GetEntityByUniqueId(entityUniqueId);
			if(entitySource != null) {
				ACExperience exp = entitySource.GetComponent<ACExperience>();
				if(exp != null) {
					GainXp(entitySource, exp, type, xp);
				}
				int partyId = entitySource.GetParty();
				if(clanAndPartyMemberXpRadius > 0) {
					ASSpatialIndex spatialIndex = entityWorld.SystemManager.GetSystem<ASSpatialIndex>();
					ASClans clans = entityWorld.SystemManager.GetSystem<ASClans>();
					Clan clan = clans.GetClanFromEntity(entitySource);
					Vec2 pos = entitySource.GetPosition();

					if(log.IsDebugEnabled) log.DebugFormat("clan {0} party {5} around {1} within {2} gets {3} {4}", clan, pos, clanAndPartyMemberXpRadius, xp, type, partyId);

					// The shared buffer is cleared before the query. The nested gains use the
					// entity overload, which never queries the index, so the buffer is not
					// refilled while it is being iterated.
					tmpSpatialQueryResult.Clear();
					spatialIndex.QueryEntities(pos, clanAndPartyMemberXpRadius, tmpSpatialQueryResult, (Entity it) => { 
						ACOwner owner = it.GetComponent<ACOwner>();
						return (it != entitySource) && ((owner != null && clan != null && clan.Id == owner.ClanId) || (partyId > 0 && it.GetParty() == partyId));
					});

					foreach(Entity target in tmpSpatialQueryResult) {
						ACExperience expTarget = target.GetComponent<ACExperience>();
						if(expTarget != null) {
							GainXp(target, expTarget, type, xp);
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Scratch list reused by every spatial query in this system, so each query must clear it
	/// first.
	/// </summary>
	private UKList<Entity> tmpSpatialQueryResult = new UKList<Entity>();

	public void NotifyHeal(Entity entityReceiving, ACHealth hea, float amount, long sourceEntityId) {
	}

	/// <summary>
	/// Heals mirror damage: the healer gains activity XP of factor × amount, shared within the heal
	/// radius.
	/// </summary>
	public void NotifyHeal(Entity entityReceiving, ACCharacter cha, float amount, long sourceEntityId) {

		ACXpGain xpGain = entityReceiving.GetComponent<ACXpGain>();
		if(xpGain != null) {
			GainXp(sourceEntityId, XpType.ACTIVITIES, xpGain.XpPerHealFactor * amount, balancing.ClanActivityXpSharingRadiusHeal);
		}
	}

	/// <summary>
	/// Rewards the last damage source of a dead entity that carries ACXpGain: last-hit XP with
	/// sharing, opportunity solving, character and clan statistics, and a kill or mob-kill count.
	/// </summary>
	public void NotifyKill(Entity entityDead) {

		ACXpGain xpGain = entityDead.GetComponent<ACXpGain>();
		if(xpGain != null) {

			// last hit

			ACDamageStats damageStats = entityDead.GetComponent<ACDamageStats>();
			if(damageStats != null) {
				GainXp(damageStats.LastDamageSourceEntityUniqueId, XpType.ACTIVITIES, xpGain.XpPerLastHit, balancing.ClanAndPartyActivityXpSharingRadiusLastHit);
				ACCharacter cha = entityDead.GetComponent<ACCharacter>();
				
				ASOpportunity.NotifySolved(damageStats.LastDamageSourceEntityUniqueId, xpGain.OpportunitySolved);
				
				if(xpGain.CharacterStatsPerLastHit > 0) {
					ASStatistics.NotifyCharacterInc(damageStats.LastDamageSourceEntityUniqueId, xpGain.CharacterStatsPerLastHitKey, xpGain.CharacterStatsPerLastHit);
				}
				if(xpGain.ClanStatsPerLastHit > 0) {
					// Clan statistics need the source's owner, so the source entity is looked up
					// here. Owners without a clan id are skipped.
					Entity source = world.EntityWorld.EntityManager.GetEntityByUniqueId(damageStats.LastDamageSourceEntityUniqueId);
					if(source != null) {
						ACOwner owner = source.GetComponent<ACOwner>();
						if(owner != null && owner.ClanId > 0) {
							ASStatistics.NotifyClanInc(owner.ClanId, xpGain.ClanStatsPerLastHitKey, xpGain.ClanStatsPerLastHit);
						}
					}
				}

                // Only this count checks for a positive source id. Whether the victim was a player
                // character decides between "kills" and "mobs_killed".
                if (damageStats.LastDamageSourceEntityUniqueId > 0) {
                    if (cha != null && cha.IsPlayerCharacter)
                    {
                        ASStatistics.NotifyCharacterInc(damageStats.LastDamageSourceEntityUniqueId, "kills", 1f);
                    }
                    else
                    {
                        ASStatistics.NotifyCharacterInc(damageStats.LastDamageSourceEntityUniqueId, "mobs_killed", 1f);
                    }
                }
			}
		}
	}

	/// <summary>
	/// Every entity in the radius that passes the predicate and has ACExperience receives the full
	/// amount. There is no clan or party expansion here.
	/// </summary>
	public void GainAreaActivityXp(Vec2 pos, float radius, XpType type, float xp, System.Predicate<Entity> where = null) {
		if(xp <= 0) {
			return;
		}
		
		ASSpatialIndex spatialIndex = entityWorld.SystemManager.GetSystem<ASSpatialIndex>();

        tmpSpatialQueryResult.Clear();
        spatialIndex.QueryEntities(pos, radius, tmpSpatialQueryResult, where);
		foreach(Entity target in tmpSpatialQueryResult) {
			ACExperience expTarget = target.GetComponent<ACExperience>();
			if(expTarget != null) {
				GainXp(target, expTarget, type, xp);
			}
		}
	}
}

/// <summary>
/// Processes only entities that carry an ACProjectile.
/// </summary>
[ArtemisEntitySystem( Layer = 3 )]
public class ASProjectileDamage : EntityProcessingSystem {
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ASProjectileDamage));

	private ASGameEvent gameEventSystem;
	private ASItems items;
	private WorldRuntime world;

	private Profiler profiler = new Profiler(1, "ASProjectileDamage", BlackBoard.GetTracking());

	public ASProjectileDamage()
		: base( Aspect.All( typeof (ACProjectile) ) )
	{
	}

	public override void LoadContent()
	{
		if (log.IsDebugEnabled) log.Debug("ASProjectileDamage");

		gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent>();
        items = entityWorld.SystemManager.GetSystem<ASItems>();
	}

	protected override void Begin()
	{
		profiler.Begin();
		// The world is fetched again at the start of every pass rather than once in LoadContent.
		world = BlackBoard.GetWorld();
	}
	
	protected override void End()
	{
		profiler.End();
	}

	/// <summary>
	/// A null list means nothing has been hit yet. The scan is linear in the number of pierced
	/// targets.
	/// </summary>
	bool IsNewTarget(Entity target, ACProjectile projectile) {
		if(projectile.PiercedEntityUniqueIds != null) {
			for(int i=0; i<projectile.PiercedEntityUniqueIds.Count; i++) {
				if(projectile.PiercedEntityUniqueIds[i] == target.UniqueId) {
					return false;
				}
			}
		}
		return true;
	}

	/// <summary>
	/// The list is created lazily on the first hit.
	/// </summary>
	void AddPiercedTarget(Entity target, ACProjectile projectile) {
		if(projectile.PiercedEntityUniqueIds == null) {
			projectile.PiercedEntityUniqueIds = new List<long>();
		}
		projectile.PiercedEntityUniqueIds.Add(target.UniqueId);
	}

	/// <summary>
	/// Removing the reflector lets the redirected projectile hit it again on its way back.
	/// </summary>
	void RemovePiercedTarget(Entity target, ACProjectile projectile) {
		if(projectile.PiercedEntityUniqueIds == null) {
			projectile.PiercedEntityUniqueIds = new List<long>();
		}
		projectile.PiercedEntityUniqueIds.Remove(target.UniqueId);
	}

	/// <summary>
	/// Three checks can flag a collision in one pass: timeout, a physics hit or range limit, and a
	/// ray hit or range limit. A later check overwrites the explosion point set by an earlier one.
	/// Each physics or ray hit uses up one entity hit, even for a target already pierced or a body
	/// that is not an entity.
	/// </summary>
	public override void Process( Entity entity )
	{
		ACProjectile projectile = entity.GetComponent<ACProjectile>();
		ACFarseer fa = entity.GetComponent<ACFarseer>();
		ACRay ray = entity.GetComponent<ACRay>();
		
		bool hasCollision = false;
		bool explodes = false;
		Vec2 explodesAt = Vec2.Zero;
		Entity explosionTriggeredBy = null;

		if( projectile != null )
		{
			// Past its end time the projectile explodes at its planned end point.
			if( world.Clock.Time > projectile.TimeEnd )
			{
				hasCollision = true;
				explodesAt = projectile.End;
				explodes = true;
			}
		}

		if( fa != null )
		{
			if( fa.HasCollisions(world.TicksSinceLastRestart) )
			{
				explodesAt = fa.Position;
				hasCollision = true;
				projectile.EntityHitsLeft--;

				Entity hitTarget = fa.GetCollision(world.TicksSinceLastRestart).FixtureB.Body.UserData as Entity;
				if(hitTarget != null) {
					if(IsNewTarget(hitTarget, projectile)) {
						explosionTriggeredBy = hitTarget;
						AddPiercedTarget(hitTarget, projectile);
                        if(log.IsDebugEnabled) log.DebugFormat("explosionTriggeredBy {0}", explosionTriggeredBy);
					}
				}

			}

			// Reaching the range counts as an explosion at the planned end point, not at the
			// current position.
			if( Vec2.Distance(fa.Position, projectile.Start) >= projectile.Range )
			{
				hasCollision = true;
				explodesAt = projectile.End;
				explodes = true;
			}
		}

		if( ray != null )
		{
			if( ray.HasCollision )
			{
				projectile.EntityHitsLeft--;
				hasCollision = true;
				explodesAt = ray.Position;

				Entity hitTarget = ray.HasCollisionWithEntity;

				if(hitTarget != null) {
					if(IsNewTarget(hitTarget, projectile)) {
						AddPiercedTarget(hitTarget, projectile);
						explosionTriggeredBy = hitTarget;
                        if (log.IsDebugEnabled) log.DebugFormat("explosionTriggeredBy {0}", explosionTriggeredBy);
					}
				}
			}

			if( Vec2.Distance(ray.Position, ray.Start) >= projectile.Range )
			{
				hasCollision = true;
				explodesAt = projectile.End;
				explodes = true;
			}
		}

		if( hasCollision )
		{
			ASFarseer fs = entityWorld.SystemManager.GetSystem<ASFarseer>();

			if (log.IsDebugEnabled) log.DebugFormat("explosion at {0} triggered by {1}", explodesAt, explosionTriggeredBy);

			bool negated = false;
			bool reflected = false;

			// Reflect and negate are checked in turn, so both can apply to the same hit. Each
			// removes one matching effect and runs that effect's OnTriggered skill function if it
			// has one.
			if( explosionTriggeredBy != null ) {
				ACCharacter cha = explosionTriggeredBy.GetComponent<ACCharacter>();
				
				if (cha != null && cha.Effects != null)
				{
					if (cha.Effects.Contains_REFLECT)
					{
						if (log.IsInfoEnabled) log.InfoFormat("reflect projectile {0} at {1}", entity, explosionTriggeredBy);
						List<SelleMex.Data.Effect> removedEffects = new List<SelleMex.Data.Effect>();
						if (ASCharacterEffects.RemoveEffects(world, explosionTriggeredBy, cha, EffectType.REFLECT, 1, gameEventSystem, removedEffects) > 0) 
						{
							if(!String.IsNullOrEmpty(removedEffects[0].OnTriggered) && removedEffects[0].SkillInstanceId > 0)
							{
								SelleMex.Game.Skills.SkillInstance skillInstance = world.SkillInstances.FindById(removedEffects[0].SkillInstanceId);
								world.SkillSystem.ExecuteSkillFunction( skillInstance, removedEffects[0].OnTriggered, explodesAt, explosionTriggeredBy );
							}
						}
						// The hit is given back and the projectile is sent toward its start, so a
						// reflected projectile keeps flying instead of being deleted.
						RemovePiercedTarget(explosionTriggeredBy, projectile);
						projectile.EntityHitsLeft++;
						reflected = true;
						ProjectileHelper.ChangeProjectileDestination(world, entity, projectile, projectile.Start, explosionTriggeredBy, fs);
					}

					if (cha.Effects.Contains_NEGATE)
					{
						if (log.IsInfoEnabled) log.InfoFormat("negate projectile {0} at {1}", entity, explosionTriggeredBy);
						List<SelleMex.Data.Effect> removedNegateEffects = new List<SelleMex.Data.Effect>();
						if (ASCharacterEffects.RemoveEffects(world, explosionTriggeredBy, cha, EffectType.NEGATE, 1, gameEventSystem, removedNegateEffects) > 0) 
						{
							if(!String.IsNullOrEmpty(removedNegateEffects[0].OnTriggered) && removedNegateEffects[0].SkillInstanceId > 0)
							{
								SelleMex.Game.Skills.SkillInstance skillInstance = world.SkillInstances.FindById(removedNegateEffects[0].SkillInstanceId);
								if(skillInstance != null)
								{
									Entity projectileSource = world.EntityWorld.EntityManager.GetEntityByUniqueId(projectile.SourceEntityUniqueId);
									// Exposes the projectile's source to the triggered skill
									// function as "negated_entity".
									skillInstance.Context.Set("negated_entity", SelleMex.Data.Scripting.Value.Entity(projectileSource));
									world.SkillSystem.ExecuteSkillFunction( skillInstance, removedNegateEffects[0].OnTriggered, explodesAt, explosionTriggeredBy ); 
								}
							}
						}
						negated = true;
					}
				}
			}

			// OnHit runs on every collision pass. A piercing projectile is deleted only when it
			// explodes or its hits run out; for example, with 3 hits left it triggers OnHit three
			// times and is deleted on the third.
			if( !reflected && !negated ) {
				if( !String.IsNullOrEmpty(projectile.OnHit) ) {
					world.SkillSystem.ExecuteSkillFunction(world.SkillInstances.FindById(projectile.SkillInstanceId), projectile.OnHit, explodesAt, explosionTriggeredBy );
				}

				if(explodes || projectile.EntityHitsLeft <= 0) {
					items.DestroyAllContainerAndItems(entity);
					entity.Delete();
				}
			}
			// A negated projectile is always deleted, even if it was also reflected, and its OnHit
			// is skipped.
			if(negated) {
				items.DestroyAllContainerAndItems(entity);
				entity.Delete();
			}
		}
	}
}
