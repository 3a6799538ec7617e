/*
 * Runs once per update tick for every entity with an ACCharacter component: it handles knock-out
 * and revival, limited lives, and health, energy and determination regeneration. Process first
 * resets the daily knock-out counter, recomputes the determination limits and refreshes the lives
 * settings. It then either runs the knock-out side effects or calls Resurrect, and finally applies
 * regeneration scaled by the clock delta and clamps the results. LoadContent caches the other
 * systems and the world, and Begin reloads the balancing object on each pass, so anything that
 * reads the balancing field depends on a pass having begun. Respawn is a public entry point that
 * picks a bind point or spawn point, teleports the character near it and can drop its items into a
 * leftovers entity.
 */
using Artemis;
using Artemis.System;
using Artemis.Manager;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Map;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Utils;
using Assets.Code.Common;
using Artemis.Attributes;
using log4net;
using UnityEngine;
using System.Linq;
using System;

[ArtemisEntitySystem(
    ExecutionType = ExecutionType.Synchronous,
    GameLoopType = GameLoopType.Update,
    Layer = 1)]
public class ASCharacterRegs : EntityProcessingSystem
{
    /// <summary>
    /// Timed between Begin and End, so it measures one full pass over all matching entities.
    /// </summary>
    private readonly Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler(1, "ASCharacterRegs", EntitySystem.BlackBoard.GetTracking());
    private static readonly ILog log = LogManager.GetLogger(typeof(ASCharacterRegs));

    private WorldRuntime world;
    private Map map;
    private ASGameEvent gameEventSystem;
    private ASItems items;
    /// <summary>
    /// Reassigned in Begin on every pass, so Process and the validation helpers always read the
    /// blackboard's current balancing object.
    /// </summary>
    private Balancing balancing;

    /// <summary>
    /// Only entities that have ACCharacter are processed. All other components fetched in Process
    /// are optional and are null-checked before use.
    /// </summary>
    public ASCharacterRegs() : base(Aspect.All(typeof(ACCharacter)))
    {
        ;
    }

    /// <summary>
    /// Caches the references that Process, Respawn, CanAccess and IsWithinBindPointArea use, so it
    /// must run before any of them.
    /// </summary>
    public override void LoadContent()
    {
        if (log.IsDebugEnabled)
        {
            log.Debug("ASCharacterRegs");
        }
        gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent>();
        items = entityWorld.SystemManager.GetSystem<ASItems>();
        world = EntitySystem.BlackBoard.GetWorld();
        map = EntitySystem.BlackBoard.GetMap();
    }

    protected override void Begin()
    {
        profiler.Begin();
        balancing = EntitySystem.BlackBoard.GetBalancing();
    }

    protected override void End()
    {
        profiler.End();
    }

    public override void Process(Entity entity)
    {
        ACCharacter cha = entity.GetComponent<ACCharacter>();
        ACFarseer far = entity.GetComponent<ACFarseer>();
        ACRank rank = entity.GetComponent<ACRank>();
        ACAudio audio = entity.GetComponent<ACAudio>();
        ACLimitedLives lim = entity.GetComponent<ACLimitedLives>();
        ACAccount acc = entity.GetComponent<ACAccount>();

        // Regeneration rates are per clock time unit and are multiplied by this delta below.
        float dt = world.Clock.Delta;
        // These three run before the death check. A knock-out in the tick that crosses a daily
        // window boundary therefore lands in the new window, and a lives recharge can arrive
        // before this tick's death decrement.
        ResetDailyKoCounterIfNecessary(entity, cha);
        CalculateTmpDeterminationValues(entity, cha);
        RefillLifes(entity, cha, lim, acc);

        // special case: entity is dead from one tick to another (cha.IsDead == false), so initiate dead on all other systems
        if (cha.HealthCurrent <= 0 && !cha.IsDead)
        {
            // Setting IsDead first makes this branch run once per knock-out. Later ticks at zero
            // health skip it and only test the revival condition.
            cha.IsDead = true;
            // Resurrect later subtracts this from the clock to pass the time spent knocked out to
            // the getting-up script callback.
            cha.TimeOfLastKo = world.Clock.Time;
            cha.GankCountWhileKo = 0;
            // When the rank component is missing, the flag is off, or the rank matches none of the
            // cases, ReviveTime keeps its previous value.
            if (rank != null && cha.IsReviveTimeBasedOnRank)
            {
                switch (rank.Rank)
                {
                    case ACRank.RankType.RANK_UNKNOWN: cha.ReviveTime = cha.ReviveTime_RANK_UNKNOWN; break;
                    case ACRank.RankType.RANK_APP: cha.ReviveTime = cha.ReviveTime_RANK_APP; break;
                    case ACRank.RankType.RANK_AP: cha.ReviveTime = cha.ReviveTime_RANK_AP; break;
                    case ACRank.RankType.RANK_A: cha.ReviveTime = cha.ReviveTime_RANK_A; break;
                    case ACRank.RankType.RANK_B: cha.ReviveTime = cha.ReviveTime_RANK_B; break;
                    case ACRank.RankType.RANK_C: cha.ReviveTime = cha.ReviveTime_RANK_C; break;
                }
            }
            // Counts toward the daily knock-out limit. ResetDailyKoCounterIfNecessary above clears
            // it on each window boundary.
            cha.DailyKoCounter++;
            PositionHelper.NotifyPositionChange(entity);
            // Negative health from overkill is reset to exactly zero, so revival always starts
            // from zero. Later in this same tick the dead regeneration rate already starts adding
            // to it.
            cha.HealthCurrent = 0;
            log.InfoFormat("character {0} is dead", entity.UniqueId);
            if (null != far)
            {
                // Stops any remaining physics movement of the knocked-out body.
                far.Velocity = Vec2.Zero;
            }
            cha.LastDeathTime = world.Clock.Time;
            // Casting, channeling, effects and equipment are all torn down. Resurrect later
            // re-equips through ReEquipAll, but it does not restore effects or casts.
            ASCharacterCast cast = entityWorld.SystemManager.GetSystem<ASCharacterCast>();
            cast.InterruptCast(entity, cha, world, true);
            cast.StopAllChannelings(entity, cha);
            ASCharacterEffects.RemoveAllEffects(world, entity, cha, gameEventSystem);
            entityWorld.SystemManager.GetSystem<ASItems>().DeEquipAll(entity, cha);
            // The knock-out event gets the entity's own sound name when ACAudio has a non-empty
            // KoSound. Otherwise its name is left as AddEntityCentered produced it.
            GameEvent ev = gameEventSystem.AddEntityCentered(GameEvent.GameEventType.KO_CHARACTER, entity).Dimension(entity);
            if (null != audio)
            {
                if (!String.IsNullOrEmpty(audio.KoSound))
                {
                    ev.Name = audio.KoSound;
                }
            }
            // A second, generic sound event is queued at the physics position. It is only queued
            // for entities with an ACFarseer component.
            if (null != far)
            {
                GameEvent soundEvent = new GameEvent();
                soundEvent.Type = GameEvent.GameEventType.SOUND_PLAY;
                soundEvent.Position = far.Position;
                soundEvent.LocalEventPostion = far.Position;
                soundEvent.Name = "ko";
                gameEventSystem.Events.Add(soundEvent.Dimension(entity));
            }
            
            ASCharacterEffects.TryToBreakInvisibility(world, entity, cha, gameEventSystem);

            CharacterAnimationHelper.SetFullBodyAnimationOverrideState(entity, cha, null, gameEventSystem);
            entityWorld.SystemManager.GetSystem<ASProgression>().NotifyKill(entity);
            // The killer is resolved from the last damage source id. Without ACDamageStats, or
            // when the id finds no entity, killerEntity stays null and the killer-related steps
            // below are skipped.
            ACDamageStats damStats = entity?.GetComponent<ACDamageStats>();
            Entity killerEntity = damStats != null ? world.EntityWorld.EntityManager.GetEntityByUniqueId(damStats.LastDamageSourceEntityUniqueId) : null;
            // Each named challenge counter is credited once to the killer's id. An id of 0 or a
            // null name list skips this.
            if (damStats != null && damStats.LastDamageSourceEntityUniqueId != 0 && damStats.ChallengeKillCounterNames != null)
            {
                damStats.ChallengeKillCounterNames.ForEach(counterName =>
                {
                    ChallengeCounterHelper.Inc(damStats.LastDamageSourceEntityUniqueId, counterName, 1);
                    return;
                });
            }
            // a killed player character marks its killer as unfriendly for a while
            if (null != killerEntity)
            {
                ACCharacter killerCha = killerEntity.GetComponent<ACCharacter>();
                if (null != killerCha)
                {
                    // Only the death of a player character marks the killer, and the killer can be
                    // any entity with ACCharacter, whether a player or not.
                    if (cha.IsPlayerCharacter)
                    {
                        // The killer stays unfriendly until the current time plus
                        // UnfriendlyTimeoutOnKill. Both body-change broadcasts make the new state
                        // visible to the killer and to others.
                        killerCha.MarkAsUnfriendlyUntil(world.Clock.Time + balancing.UnfriendlyTimeoutOnKill);
                        EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, killerEntity);
                        EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, killerEntity);
                    }
                }
            }
            ACScript script = entity?.GetComponent<ACScript>();
            if (null != script)
            {
                if (!String.IsNullOrEmpty(script.CallbackOnDead))
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("CallbackOnDead {0} {1} {2}", entity, script, killerEntity);
                    }
                    // The script receives killerEntity even when it is null, so OnDead must cope
                    // with an unknown killer.
                    world.EntityWorld.SystemManager.GetSystem<ASScripts>().OnDead(entity, script, killerEntity);
                }
            }
            ASStatistics.NotifyCharacterInc(entity, "deaths", 1);

            // A life is only consumed while one remains, so LivesLeft never goes below zero here.
            // At zero, Resurrect refuses and regeneration below is frozen.
            if (cha.HasLimitedLives && cha.LivesLeft > 0)
            {
                cha.LivesLeft--;
            }
            EventBus.Broadcast<Entity>(EventBusEvent.CHARACTER_DIES, entity);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, entity);
        }
        else if ( cha.IsDead && ((cha.HealthCurrent / cha.HealthMax) >= cha.ReviveAtPercentageHp ))
        {
            // This revives once the health ratio reaches the threshold. For example, with
            // HealthMax 100 and a ReviveAtPercentageHp of 0.5, HealthRegDead 5 per second fills
            // the 50 points needed in about 10 seconds.
            Resurrect(entityWorld, entity, cha, world);
        }

        // check for getup flag
        if (cha.IsGettingUp && cha.GettingUpUntilTime <= world.Clock.Time)
        {
            // Resurrect sets GettingUpUntilTime. The flag is cleared on the first tick at or after
            // that time.
            cha.IsGettingUp = false;
        }


        // Recomputed every tick from LastCombatActionTime, so combat mode ends by itself once the
        // timeout passes without new combat actions.
        cha.IsInCombatMode = IsInCombat(entity, cha);
        var isInCombatMode = cha.IsInCombatMode;

        // energy regeneration
        var energyReg = GameMathHelper.CalculateReg(isInCombatMode ? cha.EnergyReg : cha.EnergyRegOutOfCombat, cha.EnergyRegModByEffect, cha.EnergyDeregModByEffect);
        // The base rate is chosen in this order: dead, then in combat, then out of combat. Effect
        // modifiers are then applied by CalculateReg.
        var healthReg = GameMathHelper.CalculateReg(cha.IsDead ? cha.HealthRegDead : isInCombatMode ? cha.HealthRegAlive : cha.HealthRegOutOfCombat, cha.HealthRegModByEffect, cha.HealthDeregModByEffect);
        // A character with limited lives and none left neither regenerates health nor energy, so
        // it stays at zero health and cannot reach the revival threshold.
        if (cha.HasLimitedLives && cha.LivesLeft <= 0)
        {
            healthReg = 0;
            energyReg = 0;
        }
        
        // Stores the rates actually applied this tick, after the zeroing above, for other code to
        // read.
        cha.tmpLastEffectiveEnergyReg = energyReg;
        cha.tmpLastEffectiveHealthReg = healthReg;

        // These values can go out of range at this point. They are clamped only at the end of
        // Process.
        cha.EnergyCurrent += energyReg * dt;
        cha.HealthCurrent += healthReg * dt;

        // A full determination bar starts immunity. When immunity has expired, it is switched off
        // and the bar restarts from zero.
        if (!cha.IsDeterminationImmunityActive && cha.DeterminationCurrent >= cha.DeterminationCurrentMax)
        {
            ForceDeterminationImmunity(entity, cha, world.Clock.Time, cha.DeterminationImmunityDuration);
        } 
        else if (cha.IsDeterminationImmunityActive && cha.DeterminationImmunityUntil < world.Clock.Time)
        {
            cha.IsDeterminationImmunityActive = false;
            cha.DeterminationCurrent = 0;
        }

        if (!cha.IsDeterminationImmunityActive)
        {
            // While immunity is active the bar is held at zero. Otherwise it fills at
            // DeterminationCurrentReg per time unit, capped at the maximum computed this tick.
            cha.DeterminationCurrent += cha.DeterminationCurrentReg * dt;
            cha.DeterminationCurrent = Mathf.Clamp(cha.DeterminationCurrent, 0, cha.DeterminationCurrentMax);
        } 
        else
        {
            cha.DeterminationCurrent = 0;
        }

        // clamp and normalize values
        cha.HealthCurrent = Mathf.Clamp(cha.HealthCurrent, 0, cha.HealthMax);
        // Health and energy are clamped to [0, max] after regeneration, so a negative net rate
        // cannot push them below zero.
        cha.EnergyCurrent = Mathf.Clamp(cha.EnergyCurrent, 0, cha.EnergyMax);
    }

    /** if account is too young, lifes will be set to noob values then recharge is done based on entity component */
    private void RefillLifes(Entity entity, ACCharacter cha, ACLimitedLives lim, ACAccount acc)
    {
        // The lives settings are re-chosen every tick from the account's total playtime. Without
        // both ACAccount and ACLimitedLives, the character keeps whatever settings it already has.
        if (acc != null && lim != null)
        {
            // The comparison is strict, so playtime equal to the threshold already counts as a
            // normal account.
            bool isNoobAccount = acc.PlaytimeTotal < lim.NoobAccountPlaytimeThreshold;
            var oldLivesMax = cha.LivesMax;
            if (isNoobAccount)
            {
                cha.LivesMax = lim.NoobLivesMax;
                cha.LivesLeftRecharge = lim.NoobLivesLeftRecharge;
                cha.LivesLeftRechargeTimeout = lim.NoobLivesLeftRechargeTimeout;
            } 
            else
            {
                cha.LivesMax = lim.NormalLivesMax;
                cha.LivesLeftRecharge = lim.NormalLivesLeftRecharge;
                cha.LivesLeftRechargeTimeout = lim.NormalLivesLeftRechargeTimeout;
            }

            // Runs only when the maximum actually changes, so the body-change notification is not
            // sent every tick. For example, if LivesMax drops from 5 to 3 with 4 lives left,
            // LivesLeft becomes 3. A rise in LivesMax adds no lives.
            if (cha.LivesMax != oldLivesMax)
            {
                cha.LivesLeft = Mathf.Min(cha.LivesMax, cha.LivesLeft);
                BodyChangeHelper.Notify(world.EntityWorld, entity);
            }
        }

        // The timestamp advances by exactly one timeout per recharge instead of jumping to the
        // current time, so missed periods are caught up one per tick. For example, with a timeout
        // of 60, a last stamp of 0 and time 200, recharges happen on three ticks (stamps 60, 120,
        // 180), then stop. The stamp also advances when the lives are already full.
        if (cha.LivesLeftRecharge > 0 && world.Clock.Time - cha.LivesLeftRechargeLastTimestamp > cha.LivesLeftRechargeTimeout)
        {
            log.InfoFormat("recharge lives {0} for {1}", cha.LivesLeftRecharge, entity);
            var oldLives = cha.LivesLeft;
            cha.LivesLeft = Mathf.Min(cha.LivesLeft + cha.LivesLeftRecharge, cha.LivesMax);
            cha.LivesLeftRechargeLastTimestamp += cha.LivesLeftRechargeTimeout;
            // The message is only sent when lives actually rose. Its text carries the configured
            // LivesLeftRecharge amount, not the difference.
            if (cha.LivesLeft - oldLives > 0)
            {
                gameEventSystem.AddDeliveredOnlyToOne(GameEvent.GameEventType.SYSMSG_TO_ENTITY, entity).Text = SelleMex.Utils.Tr._("HUD.GAIN_LIVES", cha.LivesLeftRecharge);
                BodyChangeHelper.Notify(world.EntityWorld, entity);
            }
        }        
    }

    /// <summary>
    /// Both values are taken from balancing curves defined at determination levels 1 and 2 and
    /// evaluated at the character's Determination. They are recomputed each tick before Process
    /// compares DeterminationCurrent with the maximum.
    /// </summary>
    private void CalculateTmpDeterminationValues(Entity entity, ACCharacter cha)
    {
        cha.DeterminationCurrentMax = GameMathHelper.SimpleLineGraphUnlimited(1, balancing.DeterminationCurrentMaxAt1, 2, balancing.DeterminationCurrentMaxAt2, cha.Determination);
        cha.DeterminationImmunityDuration = GameMathHelper.SimpleLineGraphUnlimited(1, balancing.DeterminationImmunityAt1, 2, balancing.DeterminationImmunityAt2, cha.Determination);
    }

    /// <summary>
    /// call this to force determination immunity on a character
    /// </summary>
    /// <param name="entity"></param>
    /// <param name="cha"></param>
    /// <param name="gameTime"></param>
    public static void ForceDeterminationImmunity(Entity entity, ACCharacter cha, double gameTime, float duration)
    {
        // Process ends immunity on the first tick where DeterminationImmunityUntil is earlier than
        // the clock. Calling this again while active simply extends the end time.
        cha.DeterminationImmunityUntil = gameTime + duration;
        cha.IsDeterminationImmunityActive = true;
        cha.DeterminationCurrent = 0;        
    }

    /// <summary>
    /// check if daily ko counter has to be reset because enough time is passed by
    /// </summary>
    private void ResetDailyKoCounterIfNecessary(Entity entity, ACCharacter cha)
    {
        // Resets are aligned to multiples of DailyKoTimeoutInSec counted from the Unix epoch. For
        // example, with 86400 and t = 1000*86400 + 3600, the stored stamp becomes 1000*86400, and
        // the next reset comes on the first tick where t exceeds that stamp plus 86400.
        var t = world.Clock.UnixTimestamp();
        if ((t - cha.DailyKoCounterUnixTimestampOfLastReset) > balancing.DailyKoTimeoutInSec)
        {
            cha.DailyKoCounter = 0;
            cha.DailyKoCounterUnixTimestampOfLastReset = t - (t % balancing.DailyKoTimeoutInSec);
        }
    }

    private bool IsInCombat(Entity entity, ACCharacter cha)
    {
        // Inclusive comparison: a character counts as in combat up to and including
        // OutOfCombatTimeout after its last combat action.
        return (world.Clock.Time - cha.LastCombatActionTime) <= balancing.OutOfCombatTimeout;
    }

    private bool IsNewbie(Entity e, ACExperience exp)
    {
        // An entity without ACExperience is never a newbie. That makes it fail the newbie-only
        // preference, and it also passes the newbie-only restrictions in the validity checks.
        return exp != null && exp.Level < balancing.FirstVeteranLevel;
    }

    public bool IsPreferredBindPointByLabel(Entity entityCha, Entity entityBindPoint)
    {
        // This is a preference only if the character has a non-empty label request and the bind
        // point's labels contain it.
        ACCharacter cha = entityCha?.GetComponent<ACCharacter>();
        return cha != null
            && !String.IsNullOrEmpty(cha.PreferredBindPointLabelForNextAutobind)
            && entityBindPoint.Labels.Contains(cha.PreferredBindPointLabelForNextAutobind);
    }

    public bool IsPreferredBindPointByNewbie(Entity entityCha, Entity entityBindPoint)
    {
        // Newbie-only bind points are preferred for characters whose level is below
        // FirstVeteranLevel.
        ACExperience exp = entityCha.GetComponent<ACExperience>();
        ACBindPoint bp = entityBindPoint.GetComponent<ACBindPoint>();
        return exp != null
            && bp.IsNewbieOnly
            && IsNewbie(entityCha, exp);
    }

    /// <summary>
    /// Checks are applied in order. A valid bind point must exist and have ACBindPoint. It must
    /// pass an exact or a loose dimension match, depending on balancing. The character must be
    /// allowed to access it, using the point's override ruleset when one is set. Finally, a
    /// newbie-only point is rejected for a character that has experience and is not a newbie.
    /// </summary>
    public bool IsValidBindPoint(Entity entityCha, ACCharacter cha, Entity entityBindPoint)
    {
        if (null == entityBindPoint)
        {
            return false;
        }
        ACBindPoint bp = entityBindPoint.GetComponent<ACBindPoint>();
        if (null == bp)
        {
            return false;
        }
        if (balancing.BindPointAndRespawnRequireExactDimensionalMatch)
        {
            if (!VisibilityHelper.IsExactDimensionalMatch(entityCha, entityBindPoint))
            {
                return false;
            }
        } 
        else if (!VisibilityHelper.IsDimensionalMatch(entityCha, entityBindPoint))
        {
            return false;
        }
        if (!CanAccess(entityCha, cha, entityBindPoint, bp.OverrideContainerRuleset))
        {
            return false;
        }
        ACExperience exp = entityCha.GetComponent<ACExperience>();
        if (exp != null
            && bp.IsNewbieOnly
            && !IsNewbie(entityCha, exp))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same checks as IsValidBindPoint, except that access always uses the normal container rules
    /// because spawn points carry no override ruleset.
    /// </summary>
    public bool IsValidSpawnPoint(Entity entityCha, ACCharacter cha, Entity entitySpawnPoint)
    {
        if (null == entitySpawnPoint)
        {
            return false;
        }
        ACSpawnPoint sp = entitySpawnPoint.GetComponent<ACSpawnPoint>();
        if (null == sp)
        {
            return false;
        }

        if (balancing.BindPointAndRespawnRequireExactDimensionalMatch)
        {
            if (!VisibilityHelper.IsExactDimensionalMatch(entityCha, entitySpawnPoint))
            {
                return false;
            }
        }
        else if (!VisibilityHelper.IsDimensionalMatch(entityCha, entitySpawnPoint))
        {
            return false;
        }
        if (!CanAccess(entityCha, cha, entitySpawnPoint))
        {
            return false;
        }
        ACExperience exp = entityCha.GetComponent<ACExperience>();
        if (exp != null
            && sp.IsNewbieOnly
            && !IsNewbie(entityCha, exp))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// If the accessed entity has an item container known to the items system, the container rules
    /// decide. A named override ruleset replaces the default open check. Entities without a
    /// container fall back to ownership, or to being public.
    /// </summary>
    private bool CanAccess(Entity entityInteractor, ACCharacter chaInteractor, Entity entityAccessed, string overrideContainerRuleset = null)
    {
        ACItemContainer ci = entityAccessed.GetComponent<ACItemContainer>();
        ItemContainer container = (ci == null) ? null : this.items.GetContainer(ci);
        if (container != null)
        {
            if (overrideContainerRuleset == null)
            {
                return this.items.CanCharacterOpenContainer(entityInteractor, chaInteractor, container);
            }
            else
            {
                var ruleset = items.GetRuleSet(overrideContainerRuleset);
                return ruleset.CanEntityOpen(world, entityInteractor, container);
            }
        }
        return OwnerHelper.IsOwnerOfOrPublic(entityAccessed, entityInteractor);
    }

    /** @warning just non-preloaded items will be removed */
    public void Respawn(Entity entity, ACCharacter cha, WorldRuntime world, bool loseItems, bool dontChangeHealth, bool dontUseSpawnProtection)
    {
        // Taken before any teleport, so leftovers are dropped where the character was, not where
        // it respawns.
        Vec2 position = PositionHelper.GetPosition(entity);
        Balancing bal = EntitySystem.BlackBoard.GetBalancing();
        bool usableBindPointFound = false;
        Vec2 bindPosition = Vec2.Zero;
        float radiusOfBindPoint = 0;

        if (!dontChangeHealth)
        {
            if (bal.FullHealthOnRespawnIfDead && cha.IsDead)
            {
                var exp = entity.GetComponent<ACExperience>();
                // Equivalent to: refill unless the balancing limits the refill to newbies and this
                // character is not one.
                if (    (bal.FullHealthOnRespawnIfDeadButOnlyForNewbies && IsNewbie(entity, exp))
                    ||  (!bal.FullHealthOnRespawnIfDeadButOnlyForNewbies))
                {
                    cha.HealthCurrent = cha.HealthMax;
                }
            }
        }

        var spawnPoints = entityWorld.EntityManager.GetEntities(Aspect.All(typeof(ACSpawnPoint)));
        var bindPoints = entityWorld.EntityManager.GetEntities(Aspect.All(typeof(ACBindPoint)));

        // try respawn point first
        if (!usableBindPointFound)
        {
            Entity currentBindPoint = world.EntityWorld.EntityManager.GetEntityByUniqueId(cha.RespawnBoundToEntityUniqueId);
            Vec2 currentBindPos = PositionHelper.GetPosition(currentBindPoint);
            // If the stored binding is missing or no longer valid, a new one is chosen. Bind
            // points matching the requested label come first, then newbie-only points a newbie may
            // use, then any valid point.
            if (!IsValidBindPoint(entity, cha, currentBindPoint))
            {
                var validBindPoints = bindPoints.Where(it => IsValidBindPoint(entity, cha, it)).ToList();
                var prefBindPoints = validBindPoints.Where(it => IsPreferredBindPointByLabel(entity, it)).ToList();
                if (prefBindPoints.Count == 0)
                {
                    prefBindPoints = validBindPoints.Where(it => IsPreferredBindPointByNewbie(entity, it)).ToList();
                }
                var availBindPoints = (prefBindPoints.Count == 0) ? validBindPoints : prefBindPoints;
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("assigned respawn bind point {0} not found or not valid -> assign random new, valid {1} pref {2} avail {3}", cha.RespawnBoundToEntityUniqueId, validBindPoints.Count, prefBindPoints.Count, availBindPoints.Count);
                }
                if (availBindPoints.Count > 0)
                {
                    // The nearest candidate to the old bind point is used only when the old point
                    // still exists and FallbackBindPointIsNearest is on. Otherwise a uniformly
                    // random candidate is used, since Random.Range with ints excludes the upper
                    // bound.
                    if (currentBindPoint != null && bal.FallbackBindPointIsNearest)
                    {
                        float nearestDist = float.MaxValue;
                        foreach (var bp in availBindPoints)
                        {
                            float dist = currentBindPos.DistTo(PositionHelper.GetPosition(bp));
                            if (currentBindPoint == null || dist < nearestDist)
                            {
                                currentBindPoint = bp;
                                nearestDist = dist;
                            }
                        }
                    } 
                    else
                    {
                        currentBindPoint = availBindPoints[UnityEngine.Random.Range(0, availBindPoints.Count)];
                    }
                    // The label request is consumed once a new binding is made, so later automatic
                    // rebinds ignore it.
                    cha.PreferredBindPointLabelForNextAutobind = null;
                    if (log.IsInfoEnabled)
                    {
                        log.InfoFormat("bind entity {0} to random bind point {1}", entity, currentBindPoint);
                    }
                    // The new binding is stored on the character so later respawns reuse it, and
                    // the body change is broadcast.
                    cha.RespawnBoundToEntityUniqueId = currentBindPoint.UniqueId;
                    cha.UpdateTmpBindPointInfoFromEntity(currentBindPoint);
                    BodyChangeHelper.Notify(EntityWorld, true, false, entity.UniqueId);
                }
            }
            // Checked again because no candidate may have been available. In that case the code
            // falls through to the spawn points.
            if (currentBindPoint != null && IsValidBindPoint(entity, cha, currentBindPoint))
            {
                Vec2 bindPointPosition = PositionHelper.GetPosition(currentBindPoint);
                Vec2 charPos = PositionHelper.GetPosition(entity);
                // Spawn-camping protection applies when the character's current position lies
                // inside the bind point's area. Another valid bind point is used for this respawn
                // only; RespawnBoundToEntityUniqueId is not changed.
                if (!dontUseSpawnProtection && IsWithinBindPointArea(charPos, currentBindPoint, bindPointPosition))
                {
                    // try to find another bind point that is within reach
                    var allPoints = bindPoints
                        .Where(it => (it != currentBindPoint) && IsValidBindPoint(entity, cha, it))
                        .Select(it => new UKTuple<Entity, float>(it, charPos.DistTo(PositionHelper.GetPosition(it))))
                        .OrderBy(it => it.b).ToList();

                    // Candidates are sorted by distance from the character.
                    if (allPoints.Count > 0)
                    {
                        Entity nextSpawnPoint = null;
                        if (bal.FallbackBindPointNearestCount > 0)
                        {
                            // collect a list of nearest points and pick random one from them
                            var nearlyNearestPoints = allPoints.Take(bal.FallbackBindPointNearestCount).ToList();
                            // For example, with FallbackBindPointNearestCount 3 and five
                            // candidates, one of the three nearest is picked at random. Take
                            // returns all candidates when there are fewer.
                            nextSpawnPoint = nearlyNearestPoints[UnityEngine.Random.Range(0, nearlyNearestPoints.Count)].a;
                        } else
                        {
                            // just pick random
                            nextSpawnPoint = allPoints[UnityEngine.Random.Range(0, allPoints.Count)].a;
                        }
                        bindPosition = PositionHelper.GetPosition(nextSpawnPoint);
                        radiusOfBindPoint = PositionHelper.GetRadius(nextSpawnPoint);
                        usableBindPointFound = true;
                        if (log.IsInfoEnabled)
                        {
                            log.InfoFormat("spawn point camping protection for {0} -> fallback bind point {1}", entity, nextSpawnPoint);
                        }
                        gameEventSystem.AddDeliveredOnlyToOne(GameEvent.GameEventType.SHOW_POPUP_TO_ENTITY, entity).Text =
                            SelleMex.Utils.Tr._("spawn_camp_protection_info_popup");
                    } else
                    {
                        if (log.IsInfoEnabled)
                        {
                            log.InfoFormat("no other free bind point found so spawn camping protection gets ignored at {0}", charPos);
                        }
                        // With no alternative the protection is skipped and the character respawns
                        // at its own bind point.
                        bindPosition = bindPointPosition;
                        radiusOfBindPoint = PositionHelper.GetRadius(currentBindPoint);
                        usableBindPointFound = true;
                    }
                } else
                {
                    if (log.IsInfoEnabled)
                    {
                        log.InfoFormat("spawn normally at bind point at {0}", bindPointPosition);
                    }
                    bindPosition = bindPointPosition;
                    radiusOfBindPoint = PositionHelper.GetRadius(currentBindPoint);
                    usableBindPointFound = true;
                }
            }
        }

        if (!usableBindPointFound)
        {
            // try spawn point
            if (spawnPoints.Count > 0)
            {
                // Used only when no bind point produced a position. A random valid spawn point is
                // picked, with no preference ordering.
                var spList = spawnPoints.Where(it => IsValidSpawnPoint(entity, cha, it)).ToList();
                if (log.IsInfoEnabled) log.InfoFormat("no spawn at bind point so check the spawn points, actual {0}", spList.Count);
                if (spList.Count > 0)
                {
                    var selected = spList[UnityEngine.Random.Range(0, spList.Count)];
                    bindPosition = PositionHelper.GetPosition(selected);
                    radiusOfBindPoint = PositionHelper.GetRadius(selected);
                    usableBindPointFound = true;
                } else if (log.IsWarnEnabled)
                {
                    log.Warn("no new respawning point found");
                }
            }
        }

        if (usableBindPointFound)
        {
            // The random offset is normalized, so only its direction is kept. The respawn lands
            // radius+1 units from the point's center; for example, with radius 2 it lands 3 units
            // away.
            Vec2 jitter = new Vec2(UnityEngine.Random.Range(-0.5f, 0.5f), UnityEngine.Random.Range(-0.5f, 0.5f));
            bindPosition += jitter.Normalize * (radiusOfBindPoint + 1);
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("respawn character id {0} at {1}", entity.Id, bindPosition);
            }

            // ensure that our player char will not be sticked in another character (mostly enemies) 
            float selfRadius = PositionHelper.GetRadius(entity);
            var physics = entityWorld.SystemManager.GetSystem<ASFarseer>();
            int selfDim = VisibilityHelper.GetDimension(entity);
            // An empty spot is searched in growing rings around the target, so the character is
            // not placed overlapping hard-colliding bodies in its own dimension. If none is found,
            // the raw target position is used.
            Vec2? result = PositionHelper.TryToFindEmptyPositionIncreasingRadius(bindPosition, selfRadius, 
                1/*stepsize*/, 5, physics, CollisionCategories.CharacterCollidesWithHard, selfDim);
            if (result.HasValue)
            {
                PositionHelper.TeleportToPosition(entity, result.Value, world.TicksSinceLastRestart, physics, true, false);
            } else
            {
                PositionHelper.TeleportToPosition(entity, bindPosition, world.TicksSinceLastRestart, physics, true, false);
            }
        }
        else if (log.IsWarnEnabled)
        {
            log.Warn("no respawning point found");
        }

        // all leftovers just stay trough respawning, an drop is required
        if (loseItems)
        {
            if (cha != null)
            {
                // Items are only dropped when the caller asks to lose them and the character names
                // a leftovers template.
                if (!String.IsNullOrEmpty(cha.LeftoversTemplate))
                {
                    DropAllItemsAt(entity, cha, cha.LeftoversTemplate, position, world);
                }
            }
        }
    }

    /// <summary>
    /// Decides whether the character is still at its bind point. A point flagged to ignore its area
    /// never counts. A linked map area that contains the bind point decides by containment.
    /// Otherwise the distance must be strictly below SpawnCampingProtectionDistance.
    /// </summary>
    private bool IsWithinBindPointArea(Vec2 charPos, Entity currentBindPoint, Vec2 bindPos)
    {
        ACBindPoint bp = currentBindPoint.GetComponent<ACBindPoint>();
        if (bp != null && bp.IsIgnoringItsBindPointArea)
        {
            return false;
        }
        if (bp != null && !String.IsNullOrEmpty(bp.LinkedMapAreaType))
        {
            MapArea gotArea = map.FindAreaByTypeThatContainsPoint(bp.LinkedMapAreaType, bindPos);
            if (gotArea != null)
            {
                return gotArea.IsPointInside(charPos);
            }
        }
        return bindPos.DistTo(charPos) < balancing.SpawnCampingProtectionDistance;
    }

    /// <summary>
    /// Does nothing unless the character is dead and, with limited lives, has at least one life
    /// left. Process calls it when health reaches the revival ratio, and other callers use the same
    /// guards.
    /// </summary>
    public void Resurrect(EntityWorld entityWorld, Entity entity, ACCharacter cha, WorldRuntime world)
    {
        if (!cha.IsDead)
        {
            if (log.IsWarnEnabled)
            {
                log.WarnFormat("skipping resurrect because {0} is not dead", entity);
            }
            return;
        }

        if  (
            cha.HasLimitedLives 
            && cha.LivesLeft <= 0
            )
        {
            if (log.IsInfoEnabled)
            {
                log.InfoFormat("skipping resurrect because {0} no lives left", entity);
            }
            return;
        }

            cha.IsDead = false;
        cha.GankCountWhileKo = 0;
        PositionHelper.NotifyPositionChange(entity);
        // The getting-up phase lasts GettingUpDuration. Process clears IsGettingUp once it has
        // passed.
        cha.GettingUpUntilTime = world.Clock.Time + cha.GettingUpDuration;
        cha.IsGettingUp = true;
        // Restores the equipment removed by DeEquipAll on knock-out.
        entityWorld.SystemManager.GetSystem<ASItems>().ReEquipAll(entity, cha);
        log.InfoFormat("character {0} is alive", entity.UniqueId);
        EventBus.Broadcast(EventBusEvent.CHARACTER_RESURRECTS, entity);
        gameEventSystem.AddEntityCentered(GameEvent.GameEventType.GET_UP_CHARACTER, entity).Dimension(entity);
        ACScript script = entity?.GetComponent<ACScript>();
        if (null != script)
        {
            if (!String.IsNullOrEmpty(script.CallbackOnGettingUp))
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("CallbackOnGettingUp {0} {1}", entity, script);
                }
                // The callback receives the knock-out duration, taken from TimeOfLastKo set when
                // the character went down.
                world.EntityWorld.SystemManager.GetSystem<ASScripts>().OnGettingUp(entity, script, (float)(world.Clock.Time - cha.TimeOfLastKo));
            }
        }
        EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
        EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, entity);
    }

    private static void DropAllItemsAt(Entity entity, ACCharacter cha, String leftoverTemplate, Vec2 dropPosition, WorldRuntime world)
    {
        if (log.IsInfoEnabled)
        {
            log.InfoFormat("entity {0} drops all items at {1}", entity, dropPosition);
        }
        ASItems items = world.EntityWorld.SystemManager.GetSystem<ASItems>();
        ACItemContainer sourceContainer = entity.GetComponent<ACItemContainer>();
        // A leftovers entity is created only when the character's container holds items, so an
        // empty inventory spawns nothing.
        ItemContainer source = items.GetContainer(sourceContainer);
        if (items.HasContainerItems(source))
        {
            // source has items, so crate the leftovers thing from template
            var createdLeftoversThing = world.EntityFactory.CreateFromTemplate(world.EntityWorld, leftoverTemplate);
            // The new entity is teleported to the drop position before items are moved into it.
            PositionHelper.TeleportToPosition(createdLeftoversThing, dropPosition, world.TicksSinceLastRestart, 
                world.EntityWorld.SystemManager.GetSystem<ASFarseer>(), true, false);

            // finally move all items 
            var targetContainer = createdLeftoversThing.GetComponent<ACItemContainer>();
            if (targetContainer != null)
            {
                ItemContainer target = items.GetContainer(targetContainer);
                if (source != null)
                {
                    // Moves everything from the character's container into the leftovers
                    // container. If the template has no container, the leftovers entity still
                    // exists but stays empty.
                    items.MoveAllItems(source, target);
                }
            }
            else if (log.IsWarnEnabled)
            {
                log.WarnFormat("no item container found so the leftover {0} will be empty", createdLeftoversThing);
            }

            // also update the skin if any skins are active
            var stats = createdLeftoversThing.GetComponent<ACStatic>();
            if (stats != null)
            {
                var skins = EntitySystem.BlackBoard.GetSkins();
                String skinAssetName = stats.Asset;
                if (skins != null)
                {
                    // Looks up a skinned asset for the leftovers category using the character's
                    // game features. Without a skins object, the template's own asset is kept.
                    skinAssetName = skins.GetSkinIfPossible("leftovers", stats.Asset, cha.tmpGameFeatures);
                }
                stats.Asset = skinAssetName;
            }
        } else if (log.IsInfoEnabled)
        {
            log.InfoFormat("entity {0} has no items so no drops", entity);
        }
    }

    /// <summary>
    /// Clears only the current determination value. Immunity state and its end time are left
    /// unchanged, and a null entity or missing ACCharacter is ignored.
    /// </summary>
    public static void ResetDetermination(Entity e)
    {
        if (null != e)
        {
            ACCharacter cha = e.GetComponent<ACCharacter>();
            if (null != cha)
            {
                cha.DeterminationCurrent = 0;
            }
        }
    }
}
