/*
 * Turns the cast requests queued on each character into cast state changes, once per draw-loop
 * pass, for every entity that has both ACCharacter and ACFarseer. Process reads three request
 * lists. It tries the start requests in order until one begins a cast, applies toggles, then
 * either finishes a cast whose end time has passed or cancels it if a cancel is queued, and it
 * clears the lists. Starting pays energy, creates a skill instance and runs its start script.
 * Finishing runs the cast script, may hand the instance over to a channel, and sets the own and
 * global cooldowns. Interrupt, cancel and channel-stop paths reset the same cast fields on the
 * character and report through ASGameEvent events and EventBus broadcasts. Lookups depend on the
 * definition map built in LoadContent and on the world that Begin refreshes.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using log4net;
using System;
using System.Collections.Generic;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Skill;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;
using UnityEngine;

/*
 * Handles casting spells.
 * 
 * Depends Components:
 * - ACCharacter
 * - ACFarseer
 */
[ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous, GameLoopType = GameLoopType.Draw, Layer = 1)]
public class ASCharacterCast : EntityProcessingSystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASCharacterCast));
    /// <summary>
    /// Refreshed from the blackboard in Begin on every pass, so public calls made between passes
    /// see the world of the latest pass; CanCast returns false while it is still null.
    /// </summary>
    private WorldRuntime world;
    /// <summary>
    /// Only read for the interest range of the outro sound event in FinishCast.
    /// </summary>
    private Balancing balancing;
    /// <summary>
    /// Resolved once in LoadContent; starts, finishes, cancels, interrupts and energy refunds all
    /// append their GameEvent to this system's Events list, so those calls rely on LoadContent
    /// having run.
    /// </summary>
    private ASGameEvent gameEventSystem;
    /// <summary>
    /// Begin and End bracket each processing pass with this profiler.
    /// </summary>
    private Profiler profiler = new Profiler(1, "ASCharacterCast", Artemis.System.EntitySystem.BlackBoard.GetTracking());
    /// <summary>
    /// Maps a definition Id to its skill definition; most lookups below use it, some with the
    /// indexer, which throws for an unknown Id, and some with TryGetValue, which just rejects.
    /// </summary>
    private Dictionary<int, SkillDefinition> skillIdDefinitionMap = new Dictionary<int, SkillDefinition>();

    /// <summary>
    /// Only entities carrying both ACCharacter and ACFarseer are handed to Process.
    /// </summary>
    public ASCharacterCast() : base(Aspect.All(typeof(ACCharacter), typeof(ACFarseer)))
    {
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled) log.Debug("ASCharacterCast");

        // Clearing first lets a repeated LoadContent rebuild the map; if two definitions share an
        // Id the later one wins, and a null Definitions list leaves the map empty, so CanCast then
        // refuses every skill.
        skillIdDefinitionMap.Clear();
        SkillDefinitions skillDefinitions = Artemis.System.EntitySystem.BlackBoard.GetSkillDefinitions();
        if (skillDefinitions.Definitions != null)
        {
            foreach (SkillDefinition skill in skillDefinitions.Definitions)
            {
                skillIdDefinitionMap[skill.Id] = skill;
            }
        }

        this.gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent>();
        // Channels are stopped just before an entity goes offline, through OnEntityOffline.
        EventBus.AddListener<Entity>(EventBusEvent.ENTITY_OFFLINE_PRE, OnEntityOffline);
        this.balancing = Artemis.System.EntitySystem.BlackBoard.GetBalancing();
    }

    private void OnEntityOffline(Entity entity)
    {
        ACCharacter cha = entity.GetComponent<ACCharacter>();
        // Only a character that is flagged as channeling needs work; its flags are recomputed
        // afterwards from whatever slots remain.
        if (cha != null && cha.IsChanneling)
        {
            this.StopAllChannelings(entity, cha);
            this.RecalculateChannelingState(cha);
        }
    }

    protected override void Begin()
    {
        profiler.Begin();
        // Re-read once per pass so Process and its helpers use the current world and clock.
        this.world = Artemis.System.EntitySystem.BlackBoard.GetWorld();
    }

    protected override void End()
    {
        profiler.End();
    }

    public override void Process(Entity entity)
    {
        ACCharacter cha = entity.GetComponent<ACCharacter>();

        // Without a belt no request can be mapped to a slot, so the entity is skipped entirely,
        // including the clearing of its request lists further down.
        if (cha.SkillBelt == null)
        {
            if (log.IsWarnEnabled)
            {
                log.WarnFormat("entity {0} is trying to cast but does not have a skill belt", entity);
            }
            return;
        }

        ACFarseer far = entity.GetComponent<ACFarseer>();

        // requested casts
        if (!cha.IsUnableToCast && cha._tmpRequestCastStart != null)
        {
            // Requests are tried in queue order and the loop stops at the first one that actually
            // starts a cast; requests whose skill id is not on the belt, or that CanCast rejects,
            // are passed over.
            for (int i = 0; i < cha._tmpRequestCastStart.Count; i++)
            {
                int requestedSkillId = cha._tmpRequestCastStart[i].Item1;

                int requestedSkillIndex = cha.SkillBelt.FindIndexOfId(requestedSkillId);
                if (requestedSkillIndex >= 0 && requestedSkillIndex < cha.SkillBelt.Skills.Count)
                {
                    // Only the IsSelf flag of the target info is used; it later decides whether
                    // FinishCast aims at the caster's own position.
                    SkillTargetInfo skillTargetInfo = cha._tmpRequestCastStart[i].Item3;
                    if (this.TryToStartCast(entity, far, cha, requestedSkillIndex, skillTargetInfo.IsSelf))
                    {
                        break;
                    }
                }
            }
        }

        // requested toggles
        if (!cha.IsUnableToToggle && cha._tmpRequestCastToggle != null)
        {
            // Unlike starts, every queued toggle is attempted, and the return value of
            // TryToToggleCast is ignored.
            for (int i = 0; i < cha._tmpRequestCastToggle.Count; i++)
            {
                int requestedToggleSkillId = cha._tmpRequestCastToggle[i];

                int toggleSkillIndex = cha.SkillBelt.FindIndexOfId(requestedToggleSkillId);
                if (toggleSkillIndex >= 0 && toggleSkillIndex < cha.SkillBelt.Skills.Count)
                {
                    this.TryToToggleCast(entity, far, cha, toggleSkillIndex);
                }
            }
        }

        // A finished cast takes precedence over a pending cancel. Because this check runs after
        // the start loop, a cast with zero effective cast time that was started above also
        // finishes in this same call, since its until-time is not after the clock time.
        if (cha.IsCasting && cha.CastingSkillUntilTime <= world.Clock.Time)
        {
            this.FinishCast(entity, far, cha);
        }
        else if (cha.IsCasting && cha._tmpRequestCastCancel != null && cha._tmpRequestCastCancel.Count > 0)
        {
            // Reached only while the cast end time is still in the future, so the progress
            // CancelCast computes stays below 1. Any entry in the cancel list cancels whatever is
            // being cast; the entries' contents are not inspected here.
            this.CancelCast(entity, cha);
        }

        // All three request lists are emptied every pass whether or not they were honoured, so a
        // failed request is dropped rather than retried.
        if (cha._tmpRequestCastCancel != null) cha._tmpRequestCastCancel.Clear();
        if (cha._tmpRequestCastStart != null) cha._tmpRequestCastStart.Clear();
        if (cha._tmpRequestCastToggle != null) cha._tmpRequestCastToggle.Clear();

        // Runs every pass so an expired after-cast slowdown is removed even when no cast activity
        // happened.
        RecalculateAfterCastSlowDown(entity, cha);
    }

    #region Artemis Game Loop methods

    private void RecalculateAfterCastSlowDown(Entity entity, ACCharacter cha)
    {
        // Once the slowdown's end time is reached it is zeroed, and ASCharacterEffects reapplies
        // the character's effects so the removal takes hold.
        if (cha.AfterCastSlowDown > 0f && world.Clock.Time >= cha.AfterCastSlowDownUntil)
        {
            cha.AfterCastSlowDown = 0f;
            ASCharacterEffects.ApplyEffects(world, entity, cha);
        }
    }

    private void RecalculateChannelingState(ACCharacter cha)
    {
        // The flags are reset and then rebuilt as an OR over all channeling slots: one channel
        // that forbids casting or movement is enough to block it, whatever the others allow.
        cha.IsChanneling = false;
        cha.IsCastingBlockedByChanneling = false;
        cha.IsMovementBlockedByChanneling = false;
        if (cha.SkillBelt != null && cha.SkillBelt.Skills != null)
        {
            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                if (skillCastStatus.IsEmpty) continue;
                if (skillCastStatus.IsChanneling)
                {
                    // Uses the indexer, so a channeling slot whose Id is missing from the map
                    // throws here.
                    SkillDefinition skillDef = skillIdDefinitionMap[skillCastStatus.Id];
                    cha.IsChanneling = true;
                    cha.IsCastingBlockedByChanneling = cha.IsCastingBlockedByChanneling ? true : !skillDef.CanCastDuringChanneling;
                    cha.IsMovementBlockedByChanneling = cha.IsMovementBlockedByChanneling ? true : !skillDef.CanMoveDuringChanneling;
                }
            }
        }
    }

    /*
     * Returns true if some state has changed.
     */
    private bool TryToToggleCast(Entity entity, ACFarseer far, ACCharacter cha, int selectedSkillIndex)
    {
        // Toggling is refused while any cast is in progress.
        if (cha.IsCasting)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("failed to toggle because there is already an ongoing cast");
            }
            return false;
        }
        SkillCastStatus skillCastStatus = cha.SkillBelt.Skills[selectedSkillIndex];
        if (skillCastStatus.IsEmpty)
        {
            return false;
        }
        SkillDefinition skillDef = skillIdDefinitionMap[skillCastStatus.Id];
        if (!this.CanUseWhileDead(entity, cha, skillDef))
        {
            return false;
        }

        // Only a slot that is currently channeling can be toggled; its channel instance runs
        // OnChannelingToggled at the caster's position, and the toggle counts as combat activity.
        if (skillCastStatus.IsChanneling)
        {
            cha.LastCombatActionTime = world.Clock.Time;
            world.SkillSystem.TryToExecuteSkillFunction(world.SkillInstances.FindById(skillCastStatus.ChannelingSkillInstanceId), skillDef.OnChannelingToggled, far.Position, entity);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
            return true;
        }

        return false;
    }

    /*
     * Interrupts the casting skill if the casting skill is the given one.
     */
    public void InterruptSkill(Entity entity, ACCharacter cha, WorldRuntime world, SkillDefinition skillDef)
    {
        // The cached instance is reloaded from CastingSkillInstanceId when empty, so the
        // definition comparison below still works after the cache was dropped.
        if (cha.tmpCastingSkillInstance == null)
        {
            cha.tmpCastingSkillInstance = world.SkillInstances.FindById(cha.CastingSkillInstanceId);
        }
        // Interrupts only when the ongoing cast belongs to the given definition; a cast of any
        // other skill keeps running.
        if (cha.IsCasting && cha.tmpCastingSkillInstance != null && cha.tmpCastingSkillInstance.SkillDefinitionId == skillDef.Id)
        {
            this.InterruptHelper(entity, cha, world);
        }
    }

    public void InterruptCast(Entity entity, ACCharacter cha, WorldRuntime world, bool evenIfDead = false)
    {
        // Dead characters are skipped unless evenIfDead is set, and there is nothing to do when no
        // cast is running.
        if (evenIfDead || !cha.IsDead)
        {
            if (cha.IsCasting)
            {
                this.InterruptHelper(entity, cha, world);
            }
        }
    }

    private void InterruptHelper(Entity entity, ACCharacter cha, WorldRuntime world)
    {
        if (log.IsDebugEnabled)
        {
            log.DebugFormat("interrupts entity {0}'s current skill", entity);
        }

        // Unlike CancelCast, there is no energy refund, and the skill gets its full effective
        // cooldown starting now.
        SkillCastStatus skillCastStatus = cha.SkillBelt.FindWithId(cha.CastSkillId);
        SkillDefinition skillDefinition = Artemis.System.EntitySystem.BlackBoard.GetSkillDefinitions().FindById(cha.CastSkillId);
        skillCastStatus.CooldownStartGameTime = world.Clock.Time;
        skillCastStatus.CooldownUntilGameTime = world.Clock.Time + CalculateEffectiveCooldownTime(entity, cha, skillDefinition, skillCastStatus.SkillPointsSpent);
        skillCastStatus.CastStartGameTime = 0;
        skillCastStatus.CastUntilGameTime = 0;
        // The interrupt script runs only when the definition names one; it gets the caster's
        // position, or the zero vector if the entity has no ACFarseer.
        if (!string.IsNullOrEmpty(skillDefinition.OnCastInterrupt))
        {
            if (cha.tmpCastingSkillInstance == null)
            {
                cha.tmpCastingSkillInstance = world.SkillInstances.FindById(cha.CastingSkillInstanceId);
            }
            Vec2 pos = Vec2.Zero;
            ACFarseer far = entity.GetComponent<ACFarseer>();
            if (far != null)
            {
                pos = far.Position;
            }
            world.SkillSystem.TryToExecuteSkillFunction(cha.tmpCastingSkillInstance, skillDefinition.OnCastInterrupt, pos, entity);
        }
        // These five fields together mark the character as not casting; CancelCast clears the same
        // set.
        cha.IsCastingRooting = false;
        cha.IsCasting = false;
        cha.CastingSkillInstanceId = 0;
        cha.tmpCastingSkillInstance = null;
        cha.CastingSkillUntilTime = 0;

        this.gameEventSystem.Events.Add(new GameEvent
        {
            Type = GameEvent.GameEventType.INTERRUPT_SKILL,
            EntityId = entity.Id,
            LocalEventPostion = PositionHelper.GetPosition(entity)
        }.Dimension(entity));

        EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
    }

    public void InterruptCastEasy(Entity entity, ACCharacter cha, WorldRuntime world)
    {
        // Only casts whose definition is flagged IsEasyInterruptible are interrupted; dead
        // characters, idle characters and unknown skill ids cause nothing.
        if (!cha.IsDead
                && cha.IsCasting
                )
        {
            SkillDefinition skill = Artemis.System.EntitySystem.BlackBoard.GetSkillDefinitions().FindById(cha.CastSkillId);
            if (skill != null && skill.IsEasyInterruptible)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("triggering interrupt because of easily interruptible on entity {0}'s current skill", entity);
                }

                this.InterruptCast(entity, cha, world, false);
            }
        }
    }

    public void CancelCast(Entity entity, ACCharacter cha)
    {
        if (cha.IsCasting)
        {
            // Progress is the fraction of the cast time already elapsed, and a zero-length cast
            // counts as progress 0. Example: a cast from 10 s to 12 s that is cancelled at 10.5 s
            // has progress 0.25.
            float castDuration = (float)(cha.CastingSkillUntilTime - cha.CastingSkillStartTime);
            float castElapsed = (float)(world.Clock.Time - cha.CastingSkillStartTime);
            float castProgress = castDuration > 0 ? (castElapsed / castDuration) : 0;

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("cancel entity {0}'s current skill (cast progress {1})", entity, castProgress);
            }
            SkillDefinition skillDef = Artemis.System.EntitySystem.BlackBoard.GetSkillDefinitions().FindById(cha.CastSkillId);

            // refund cost
            int? castSkillKnownLevel = cha.SkillBelt.GetKnownSkillLevel(cha.CastSkillId);
            // The refund is the unspent share of the energy cost: at the example progress of 0.25
            // and a cost of 40, 30 energy comes back. The cost is evaluated at GetKnownSkillLevel,
            // and a missing level counts as 0.
            float refund = skillDef.EnergyCost.Get(castSkillKnownLevel.GetValueOrDefault()) * (1 - castProgress);
            cha.EnergyCurrent += refund;
            gameEventSystem.Events.Add(new GameEvent
            {
                Type = GameEvent.GameEventType.ENERGY,
                Energy = refund,
                EntityId = entity.Id,
                LocalEventPostion = PositionHelper.GetPosition(entity)
            }.Dimension(entity));

            // cooldown
            SkillCastStatus skillCastStatus = cha.SkillBelt.FindWithId(cha.CastSkillId);
            // The cooldown scales with progress: an effective cooldown of 8 s at progress 0.25
            // gives 2 s, and cancelling at progress 0 leaves no cooldown.
            skillCastStatus.CooldownStartGameTime = world.Clock.Time;
            skillCastStatus.CooldownUntilGameTime = world.Clock.Time + (CalculateEffectiveCooldownTime(entity, cha, skillDef, castSkillKnownLevel.GetValueOrDefault()) * castProgress);
            skillCastStatus.CastStartGameTime = 0;
            skillCastStatus.CastUntilGameTime = 0;
            // Runs OnCastCancel only when the definition names one, at the caster's position, or
            // at the zero vector when there is no ACFarseer.
            if (!string.IsNullOrEmpty(skillDef.OnCastCancel))
            {
                if (cha.tmpCastingSkillInstance == null)
                {
                    cha.tmpCastingSkillInstance = world.SkillInstances.FindById(cha.CastingSkillInstanceId);
                }
                Vec2 pos = Vec2.Zero;
                ACFarseer far = entity.GetComponent<ACFarseer>();
                if (far != null)
                {
                    pos = far.Position;
                }
                world.SkillSystem.TryToExecuteSkillFunction(cha.tmpCastingSkillInstance, skillDef.OnCastCancel, pos, entity);
            }

            cha.IsCastingRooting = false;
            cha.IsCasting = false;
            cha.CastingSkillInstanceId = 0;
            cha.tmpCastingSkillInstance = null;
            cha.CastingSkillUntilTime = 0;

            this.gameEventSystem.Events.Add(new GameEvent
            {
                Type = GameEvent.GameEventType.CANCEL_SKILL,
                EntityId = entity.Id,
                LocalEventPostion = PositionHelper.GetPosition(entity)
            }.Dimension(entity));

            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
        }
    }

    /*
     * End of all channelings but do not call all 'onend' functions (e.g. because the body was changed)
     */
    public void StopAllChannelings(Entity entity, ACCharacter cha)
    {
        // Nothing happens unless the character is flagged as channeling; then each slot with a
        // positive channel instance id is passed to StopChanneling together with the instance
        // found in the world.
        if (cha.IsChanneling)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("cancel entity {0}'s current channelings", entity);
            }

            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                if (skillCastStatus.ChannelingSkillInstanceId > 0)
                {
                    this.StopChanneling(entity, cha, world.SkillInstances.FindById(skillCastStatus.ChannelingSkillInstanceId));
                }
            }
        }
    }

    private void FinishCast(Entity entity, ACFarseer far, ACCharacter cha)
    {
        // Uses the indexer, so CastSkillId must still be in the definition map when the cast ends.
        SkillDefinition skillDef = skillIdDefinitionMap[cha.CastSkillId];

        if (log.IsInfoEnabled)
        {
            log.InfoFormat("finished casting skill {0}", skillDef);
        }

        SkillCastStatus skillCastStatus = null;
        if (cha.SkillBelt != null && cha.SkillBelt.Skills != null)
        {
            // If several slots share the skill id, the last one wins; when none matches, the
            // channeling, cooldown and slowdown steps below are skipped.
            foreach (SkillCastStatus sp in cha.SkillBelt.Skills)
            {
                if (sp.Id == cha.CastSkillId)
                {
                    skillCastStatus = sp;
                }
            }
        }

        // Sent as UntilTime in the FINISH_SKILL event: the cooldown end, Double.MaxValue while the
        // cooldown is frozen, or 0 when no slot was found.
        double cooldownOutroSkillUntilTime = 0;

        // sound
        if (!string.IsNullOrEmpty(skillDef.AudioOutroSound))
        {
            // The outro sound event carries the balancing's default cast-sound interest range and
            // is positioned at the caster.
            this.gameEventSystem.Events.Add(new GameEvent
            {
                Type = GameEvent.GameEventType.SOUND_PLAY,
                Position = far.Position,
                LocalEventPostion = far.Position,
                Name = skillDef.AudioOutroSound,
            }.Dimension(entity).InterestRange(balancing.CastSoundDefaultInterestRange));
        }

        // script
        if (cha.tmpCastingSkillInstance == null)
        {
            cha.tmpCastingSkillInstance = world.SkillInstances.FindById(cha.CastingSkillInstanceId);
        }

        // Casts onto self aim at the caster's own position instead of the stored LookAt.
        Vec2 lookAt = cha.LookAt;
        if (cha.IsCastOntoSelf)
        {
            lookAt = far.Position;
        }
        // OnCast runs with the instance created in TryToStartCast, reloaded from its id if the
        // cached reference was dropped.
        world.SkillSystem.TryToExecuteSkillFunction(cha.tmpCastingSkillInstance, skillDef.OnCast, lookAt);

        // channeling
        if (skillCastStatus != null)
        {
            if (skillDef.IsChannelingSkill)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("start channeling of {0}", skillDef);
                }

                // Storing the instance id on the slot hands the skill instance from the cast over
                // to its channel; StopChanneling later finds the slot by this id.
                skillCastStatus.ChannelingSkillInstanceId = cha.CastingSkillInstanceId;
            }

            // cooldown
            if (!skillDef.IsChannelingSkill || !skillDef.IsCooldownFreezedDuringChannel)
            {
                // Non-channeling skills, and channeling skills that do not freeze their cooldown,
                // put the other slots on global cooldown and start their own full cooldown now.
                this.SetGlobalCooldown(entity, cha, skillDef);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("normal cooldown of {0}", skillDef);
                }
                skillCastStatus.CooldownStartGameTime = world.Clock.Time;
                skillCastStatus.CooldownUntilGameTime = world.Clock.Time + CalculateEffectiveCooldownTime(entity, cha, skillDef, skillCastStatus.SkillPointsSpent);
                skillCastStatus.IsCooldownFreezed = false;
                cooldownOutroSkillUntilTime = skillCastStatus.CooldownUntilGameTime;
            }
            else
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("cooldown freezed of {0}", skillDef);
                }
                // A frozen cooldown blocks recasting in CanCast until RestartCooldownIfFreezed
                // starts the real cooldown when the channel stops; the global cooldown is deferred
                // until then as well.
                skillCastStatus.IsCooldownFreezed = true;
                cooldownOutroSkillUntilTime = Double.MaxValue;
            }
        }

        // The cast is cleared before the channeling flags are recomputed, so a channel begun above
        // is already counted.
        cha.IsCastingRooting = false;
        cha.IsCasting = false;
        cha.CastingSkillInstanceId = 0;
        cha.tmpCastingSkillInstance = null;
        this.RecalculateChannelingState(cha);

        GameEvent finishEvent = this.gameEventSystem.AddEntityCentered(
            GameEvent.GameEventType.FINISH_SKILL,
            entity
            ).Dimension(entity);
        finishEvent.SkillId = skillDef.Id;
        finishEvent.UntilTime = cooldownOutroSkillUntilTime;

        if (skillCastStatus != null)
        {
            // The slowdown scales with the skill points spent in this slot, so it needs the slot
            // found above.
            this.AddAfterCastSlowDown(entity, cha, skillDef, skillCastStatus);
        }

        EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
    }

    private void AddAfterCastSlowDown(Entity entity, ACCharacter cha, SkillDefinition skill, SkillCastStatus skillStatus)
    {
        WorldClock clock = world.Clock;
        // Skipped entirely when the scaled slowdown is not positive.
        float effectiveSlowDown = ScalingNumber.Get(skill.AfterCastSlowDown, skillStatus.SkillPointsSpent);
        if (effectiveSlowDown > 0)
        {
            float effectiveDuration = ScalingNumber.Get(skill.AfterCastSlowDownDuration, skillStatus.SkillPointsSpent);

            // While an earlier slowdown is still active, the stronger amount and the later end
            // time are kept. Example: 0.3 until 12 s, then a new 0.2 for 3 s at 10 s, leaves 0.3
            // until 13 s.
            if (cha.GetTimeUntilAfterCastSlowDownEnds(clock) > 0)
            {
                // further increase duration
                cha.AfterCastSlowDown = Mathf.Max(cha.AfterCastSlowDown, effectiveSlowDown);

                cha.AfterCastSlowDownUntil = Math.Max(cha.AfterCastSlowDownUntil, clock.Time + effectiveDuration);
            }
            else
            {
                cha.AfterCastSlowDown = effectiveSlowDown;

                cha.AfterCastSlowDownUntil = clock.Time + effectiveDuration;
            }

            ASCharacterEffects.ApplyEffects(world, entity, cha);
        }
    }

    private void SetGlobalCooldown(Entity entity, ACCharacter cha, SkillDefinition skillDef)
    {
        if (cha == null || cha.SkillBelt == null || cha.SkillBelt.Skills == null)
        {
            return;
        }

        bool hasChanged = false;
        // Only skills with a positive CauseGlobalCooldown affect others; the casting skill itself,
        // slots whose id has no definition, and skills immune to global cooldown are left alone.
        if (skillDef.CauseGlobalCooldown > 0)
        {
            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                SkillDefinition otherDef = null;
                if (skillDef.Id != skillCastStatus.Id && skillIdDefinitionMap.TryGetValue(skillCastStatus.Id, out otherDef))
                {
                    if (otherDef.IsImuneAgainstGlobalCooldown) continue;
                    // A slot's remaining cooldown is never shortened: with a global cooldown of
                    // 1.5 s, a slot with 0.4 s left gets 1.5 s and one with 3 s left keeps 3 s,
                    // but in both cases its cooldown start is reset to now.
                    float remainingCooldown = Mathf.Max(skillCastStatus.CalculateRemainingCooldown(world.Clock.Time), skillDef.CauseGlobalCooldown);
                    skillCastStatus.CooldownStartGameTime = world.Clock.Time;
                    skillCastStatus.CooldownUntilGameTime = world.Clock.Time + remainingCooldown;
                    hasChanged = true;
                }
            }
        }
        // The notification goes out once, and only if at least one slot was changed.
        if (hasChanged)
        {
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
        }
    }

    public bool CanCast(Entity entity, ACFarseer far, ACCharacter cha, int skillIndex, bool doDebugLog = false)
    {
        if (world == null) return false;
        WorldClock clock = world.Clock;

        if (cha.IsUnableToCast)
        {
            if (doDebugLog && log.IsDebugEnabled)
            {
                log.DebugFormat("failed to cast because char is unable to");
            }
            return false;
        }
        // Index and belt checks come before any slot access; unlike the other rejections, this one
        // logs regardless of doDebugLog.
        if (skillIndex < 0 || cha.SkillBelt == null || cha.SkillBelt.Skills == null || skillIndex >= cha.SkillBelt.Skills.Count)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("invalid data skillIndex={0}", skillIndex);
            }

            return false;
        }

        SkillCastStatus skillCastStatus = cha.SkillBelt.Skills[skillIndex];
        if (skillCastStatus.IsEmpty) return false;
        SkillDefinition skillDef = null;
        // A slot whose id has no definition cannot be cast.
        if (!skillIdDefinitionMap.TryGetValue(skillCastStatus.Id, out skillDef)) return false;
        // Dead characters may only use skills flagged CanUseWhileDead.
        if (!this.CanUseWhileDead(entity, cha, skillDef))
        {
            return false;
        }
        if (skillCastStatus.IsChanneling)
        {
            if (doDebugLog && log.IsDebugEnabled)
            {
                log.DebugFormat("failed to cast because the skill is currently channeling");
            }
            return false;
        }
        // A slot stays on cooldown until CooldownUntilGameTime passes, or indefinitely while a
        // channel keeps its cooldown frozen.
        if ((skillCastStatus.CooldownUntilGameTime > clock.Time || skillCastStatus.IsCooldownFreezed))
        {
            if (doDebugLog && log.IsDebugEnabled)
            {
                log.DebugFormat("failed to cast because skill is on cooldown or freezed");
            }
            return false;
        }

        // invalid spell id
        if (!skillIdDefinitionMap.ContainsKey(skillCastStatus.Id))
        {
            log.WarnFormat("try to cast a non existing skill with id {0}", skillCastStatus.Id);
            return false;
        }

        // mana/energy
        if (cha.EnergyCurrent < skillDef.EnergyCost.Get(skillCastStatus.SkillPointsSpent))
        {
            if (doDebugLog && log.IsDebugEnabled)
            {
                log.DebugFormat("failed to cast because too less energy");
            }
            return false;
        }

        // some channeling spells may prevent the character to cast
        if (cha.SkillBelt != null && cha.SkillBelt.Skills != null)
        {
            // Any slot that is channeling a skill which forbids casting during its channel blocks
            // every new cast.
            foreach (SkillCastStatus sp in cha.SkillBelt.Skills)
            {
                if (sp.IsEmpty) continue;
                SkillDefinition sd = null;
                if (!skillIdDefinitionMap.TryGetValue(sp.Id, out sd))
                {
                    if (log.IsErrorEnabled)
                    {
                        log.ErrorFormat("invalid skill definition id {0} found", sp.Id);
                    }
                    continue;
                }
                if (sp.IsChanneling && sd.IsChannelingSkill && !sd.CanCastDuringChanneling)
                {
                    if (doDebugLog && log.IsDebugEnabled)
                    {
                        log.DebugFormat("failed to cast because there is a channeling skill that prevents casting");
                    }
                    return false;
                }
            }
        }
        return true;
    }

    private bool CanUseWhileDead(Entity entity, ACCharacter cha, SkillDefinition skill)
    {
        // Also serves as a null guard: a null entity, character or definition makes it false.
        return entity != null && cha != null && skill != null && (!cha.IsDead || skill.CanUseWhileDead);
    }

    private float CalculateEffectiveCastTime(Entity entity, ACCharacter cha, SkillDefinition skillDef, int skillPointsSpent)
    {
        if (skillDef.CastTime == null)
        {
            return 0;
        }
        // Cast time shrinks linearly with CastSpeed: 2 s at CastSpeed 0.25 becomes 1.5 s,
        // CastSpeed 1 makes the cast instant, and a definition without a cast time also casts
        // instantly.
        float ret = skillDef.CastTime.Get(skillPointsSpent);
        if (entity != null && cha != null)
        {
            return ret * (1f - cha.CastSpeed);
        }
        return ret;
    }

    private float CalculateEffectiveCooldownTime(Entity entity, ACCharacter cha, SkillDefinition skillDef, int skillPointsSpent)
    {
        if (skillDef.Cooldown == null)
        {
            return 0;
        }
        // Same scaling with RefreshSpeed: a 10 s cooldown at RefreshSpeed 0.2 becomes 8 s, and a
        // definition without a cooldown gives 0.
        float ret = skillDef.Cooldown.Get(skillPointsSpent);
        if (entity != null && cha != null)
        {
            return ret * (1f - cha.RefreshSpeed);
        }
        return ret;
    }

    private bool TryToStartCast(Entity entity, ACFarseer far, ACCharacter cha, int selectedSkillIndex, bool isCastingOntoSelf)
    {
        WorldClock clock = world.Clock;

        // CanCast performs every precondition check here, with debug logging on, so the steps
        // below can assume a valid non-empty slot with a known definition and enough energy.
        if (!this.CanCast(entity, far, cha, selectedSkillIndex, true))
        {
            return false;
        }

        SkillCastStatus skillCastStatus = cha.SkillBelt.Skills[selectedSkillIndex];
        SkillDefinition skillDef = skillIdDefinitionMap[skillCastStatus.Id];

        if (log.IsDebugEnabled)
        {
            log.DebugFormat("start casting {0}", skillDef);
        }

        // Energy is paid up front; CancelCast returns the unspent share.
        cha.EnergyCurrent -= skillDef.EnergyCost.Get(skillCastStatus.SkillPointsSpent);
        float castTime = this.CalculateEffectiveCastTime(entity, cha, skillDef, skillCastStatus.SkillPointsSpent);
        skillCastStatus.CastStartGameTime = clock.Time;
        skillCastStatus.CastUntilGameTime = clock.Time + castTime;
        // Casting roots the character unless the skill allows running during the cast.
        cha.IsCastingRooting = !skillDef.CanRunDuringCast;
        cha.CastingSkillStartTime = clock.Time;
        cha.CastingSkillUntilTime = clock.Time + castTime;
        cha.CastSkillId = skillDef.Id;
        cha.IsCastOntoSelf = isCastingOntoSelf;
        cha.IsCasting = true;
        // create the skill instance
        SkillCastStatus knownSkillCastStatus = null;
        if (cha.SkillBelt != null && cha.SkillBelt.Skills != null)
        {
            // Takes the spent skill points for the new instance from the last slot with this skill
            // id, or 0 if none matches.
            foreach (SkillCastStatus sp in cha.SkillBelt.Skills)
            {
                if (sp.Id == skillDef.Id)
                {
                    knownSkillCastStatus = sp;
                }
            }
        }
        SkillInstance skillInstance = world.SkillSystem.CreateSkillInstance(skillDef, entity, knownSkillCastStatus != null ? knownSkillCastStatus.SkillPointsSpent : 0);
        // The instance id is kept alongside the cached reference so the instance can be found
        // again after the cache is cleared.
        cha.CastingSkillInstanceId = skillInstance.Id;
        cha.tmpCastingSkillInstance = skillInstance;

        // start script
        if (!string.IsNullOrEmpty(skillDef.OnCastStart))
        {
            // OnCastStart runs only when the definition names one, aimed at the current LookAt.
            world.SkillSystem.TryToExecuteSkillFunction(skillInstance, skillDef.OnCastStart, cha.LookAt, entity);
        }

        gameEventSystem.Events.Add(new GameEvent
        {
            Type = GameEvent.GameEventType.START_SKILL,
            SkillId = skillDef.Id,
            EntityId = entity.Id,
            UntilTime = cha.CastingSkillUntilTime,
            LocalEventPostion = far.Position,
            Position2 = cha.LookAt,
        }.Dimension(entity));

        // Starting a cast ends invisibility and any effects that end on cast, and records the time
        // of the last combat action.
        ASCharacterEffects.TryToBreakInvisibility(world, entity, cha, gameEventSystem);
        ASCharacterEffects.TryToBreakEndsOnCast(world, entity, cha, gameEventSystem);
        cha.LastCombatActionTime = world.Clock.Time;

        EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
        return true;
    }
    #endregion

    #region Public Calls
    public void StopChanneling(Entity e, ACCharacter cha, SkillInstance skillInstance)
    {
        // A null instance is only logged.
        if (skillInstance == null)
        {
            if (log.IsWarnEnabled)
            {
                log.WarnFormat("failed to stop channel because {0} has a null skill instance", e);
            }
            return;
        }


        if (cha.IsChanneling)
        {
            // Searches for the slot whose channel holds this instance; only the first match is
            // stopped.
            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                if (skillCastStatus.ChannelingSkillInstanceId == skillInstance.Id)
                {
                    SkillDefinition skillDef = skillInstance.GetDefinition(skillIdDefinitionMap);
                    if (log.IsInfoEnabled)
                    {
                        log.InfoFormat("stop channeling of {0} on {1}", skillDef, e);
                    }

                    Vec2 pos = PositionHelper.GetPosition(e);
                    world.SkillSystem.TryToExecuteSkillFunction(skillInstance, skillDef.OnChannelingCleanup, pos, e);

                    // The frozen cooldown is restarted before the id is cleared, because
                    // RestartCooldownIfFreezed looks the instance up through
                    // ChannelingSkillInstanceId.
                    RestartCooldownIfFreezed(e, cha, skillCastStatus);
                    skillCastStatus.ChannelingSkillInstanceId = 0;
                    this.RecalculateChannelingState(cha);
                    EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
                    return;
                }
            }

            if (log.IsWarnEnabled)
            {
                log.WarnFormat("failed to stop channel because {0} the instance was not present in the character", e);
            }
        }
        else
        {
            if (log.IsWarnEnabled)
            {
                log.WarnFormat("failed to stop channel because {0} is not channeling", e);
            }
        }
    }

    private void RestartCooldownIfFreezed(Entity entity, ACCharacter cha, SkillCastStatus skillCastStatus)
    {
        if (skillCastStatus.IsCooldownFreezed)
        {
            // The definition comes from the channel instance; if that can no longer be found, the
            // freeze is still lifted and the slot's previous cooldown times stay unchanged.
            SkillInstance skillInstance = world.SkillInstances.FindById(skillCastStatus.ChannelingSkillInstanceId);
            if (skillInstance != null)
            {
                // The restart applies the deferred global cooldown to the other slots, then starts
                // this slot's full effective cooldown from now.
                this.SetGlobalCooldown(entity, cha, skillInstance.GetDefinition(skillIdDefinitionMap));
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("restart cooldown on status {0}", skillCastStatus);
                }
                skillCastStatus.CooldownStartGameTime = world.Clock.Time;
                skillCastStatus.CooldownUntilGameTime = world.Clock.Time + this.CalculateEffectiveCooldownTime(entity, cha, skillInstance.GetDefinition(skillIdDefinitionMap), skillCastStatus.SkillPointsSpent);
            }
            else
            {
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("freezed cooldown but without an skill instance in status {0}", skillCastStatus);
                }
            }
            skillCastStatus.IsCooldownFreezed = false;
        }
    }

    /**
     * Stops all channelings except the given one.
     */
    public void StopAllOtherChannelings(Entity e, ACCharacter cha, SkillInstance skillInstance)
    {
        // Every slot whose channel instance is found and is a different object from the given one
        // is cleaned up and released the way StopChanneling does, without stopping after the
        // first.
        if (cha.IsChanneling)
        {
            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                SkillInstance inst = world.SkillInstances.FindById(skillCastStatus.ChannelingSkillInstanceId);
                if (inst != null && inst != skillInstance)
                {
                    SkillDefinition skillDef = inst.GetDefinition(skillIdDefinitionMap);
                    if (log.IsInfoEnabled)
                    {
                        log.InfoFormat("stop channeling of {0} on {1}", skillDef, e);
                    }

                    Vec2 pos = PositionHelper.GetPosition(e);
                    world.SkillSystem.TryToExecuteSkillFunction(inst, skillDef.OnChannelingCleanup, pos, e);

                    RestartCooldownIfFreezed(e, cha, skillCastStatus);

                    skillCastStatus.ChannelingSkillInstanceId = 0;
                    this.RecalculateChannelingState(cha);
                    EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
                }
            }
        }
        else
        {
            if (log.IsWarnEnabled)
            {
                log.WarnFormat("failed to stop other channelings because {0} is not channeling", e);
            }
        }
    }

    public void OnDamageCalls(Entity e, ACCharacter cha, float amount, Entity causingEntity)
    {
        // Only channeling slots are visited. Each one whose definition names OnChannelingDamage
        // runs it at the damaging entity's position, or the zero vector if there is none, and
        // passes that entity, which may be null, to the function.
        if (cha.IsChanneling)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("call ondamage callbacks on {0}", e);
            }

            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                if (skillCastStatus.IsChanneling)
                {
                    SkillInstance skillInstance = world.SkillInstances.FindById(skillCastStatus.ChannelingSkillInstanceId);
                    if (skillInstance != null && !string.IsNullOrEmpty(skillInstance.GetDefinition(skillIdDefinitionMap).OnChannelingDamage))
                    {
                        Vec2 pos = causingEntity != null ? PositionHelper.GetPosition(causingEntity) : Vec2.Zero;
                        world.SkillSystem.TryToExecuteSkillFunction(skillInstance, skillInstance.GetDefinition(skillIdDefinitionMap).OnChannelingDamage, pos, causingEntity);
                    }
                }
            }
        }
    }

    public void OnAddEffectCalls(Entity e, ACCharacter cha)
    {
        // Like OnDamageCalls, but runs OnChannelingEffect at the character's own position and
        // passes the character's entity in.
        if (cha.IsChanneling)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("call oneffect callbacks on {0}", e);
            }

            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                if (skillCastStatus.IsChanneling)
                {
                    SkillInstance skillInstance = world.SkillInstances.FindById(skillCastStatus.ChannelingSkillInstanceId);
                    if (skillInstance != null && !string.IsNullOrEmpty(skillInstance.GetDefinition(skillIdDefinitionMap).OnChannelingEffect))
                    {
                        Vec2 pos = PositionHelper.GetPosition(e);
                        world.SkillSystem.TryToExecuteSkillFunction(skillInstance, skillInstance.GetDefinition(skillIdDefinitionMap).OnChannelingEffect, pos, e);
                    }
                }
            }
        }
    }

    public void SetSkillCooldown(Entity entity, ACCharacter cha, string skillIniId, float cooldownInSec, bool onlyIncrease)
    {
        // Matches slots by the definition's IniFileId rather than by Id, and only the first
        // matching slot is updated.
        if (entity != null && cha != null && cha.SkillBelt != null && cha.SkillBelt.Skills != null)
        {
            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                if (skillIdDefinitionMap.ContainsKey(skillCastStatus.Id) && skillIdDefinitionMap[skillCastStatus.Id].IniFileId == skillIniId)
                {
                    float remainingCooldown = skillCastStatus.CalculateRemainingCooldown(world.Clock.Time);
                    // With onlyIncrease the longer of the remaining and requested cooldown wins: 4
                    // s remaining and 2 s requested keeps 4 s. Without it the request replaces the
                    // cooldown, so 0 ends it at once.
                    float finalCooldown = onlyIncrease ? Mathf.Max(remainingCooldown, cooldownInSec) : cooldownInSec;

                    skillCastStatus.CooldownStartGameTime = world.Clock.Time;
                    skillCastStatus.CooldownUntilGameTime = world.Clock.Time + finalCooldown;

                    EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
                    return;
                }
            }
        }
    }

    /// <summary>
    /// These three entry points only queue a request on the ACCharacter; Process applies or drops
    /// it when it next handles the entity, and entities without the component are ignored.
    /// </summary>
    public void RequestCastStart(Entity e, int skillDefinitionId, int relativeTickStart, SkillTargetInfo skillTargetInfo)
    {
        ACCharacter cha = e.GetComponent<ACCharacter>();
        if (cha != null)
        {
            cha.RequestCastStart(skillDefinitionId, relativeTickStart, skillTargetInfo);
        }
    }

    public void RequestCastCancel(Entity e, int skillDefinitionId)
    {
        ACCharacter cha = e.GetComponent<ACCharacter>();
        if (cha != null)
        {
            cha.RequestCastCancel(skillDefinitionId);
        }
    }

    public void RequestCastToggle(Entity e, int skillDefinitionId)
    {
        ACCharacter cha = e.GetComponent<ACCharacter>();
        if (cha != null)
        {
            cha.RequestCastToggle(skillDefinitionId);
        }
    }


    #endregion
}
