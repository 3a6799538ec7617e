/*
 * Recomputes each character's effect-driven stats and keeps clients informed of effect changes.
 * Each frame Process runs for every entity with an ACCharacter, drops effects whose time has
 * passed, rebuilds all derived values through ApplyEffects and raises one REMOVE_EFFECT game event
 * per dropped effect. The static helpers let other systems add, remove and count effects. Every
 * helper that changes the list calls ApplyEffects afterwards, so the cached flags and modifiers on
 * the character match the list after each change, and then queues ADD_EFECT, REMOVE_EFFECT or
 * REMOVE_ALL_EFFECTS events through ASGameEvent. ApplyEffects rebuilds from the whole list rather
 * than applying deltas, so calling it twice in a row leaves the character unchanged the second
 * time.
 */
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using log4net;
using System;
using System.Collections.Generic;
using SelleMex.Data;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;
using UnityEngine;

using Entity = Artemis.Entity;

/// <summary>
/// Runs synchronously in the Update loop on layer 1; the aspect in the constructor limits Process
/// to entities carrying an ACCharacter.
/// </summary>
[ArtemisEntitySystem( ExecutionType = ExecutionType.Synchronous, GameLoopType = GameLoopType.Update, Layer = 1 )]
public class ASCharacterEffects : EntityProcessingSystem
{
    private static readonly ILog log = LogManager.GetLogger( typeof( ASCharacterEffects ) );

    /// <summary>
    /// Taken from the blackboard in LoadContent; its Clock.Time decides when expired effects are
    /// collected.
    /// </summary>
    private WorldRuntime world;
    /// <summary>
    /// Resolved in LoadContent, so Process must not run before LoadContent has.
    /// </summary>
    private ASGameEvent gameEventSystem;
    /// <summary>
    /// Begin and End wrap each processing pass in this profiler.
    /// </summary>
    private Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler( 1, "ASCharacterEffects", EntitySystem.BlackBoard.GetTracking() );

    public ASCharacterEffects()
        : base( Artemis.Aspect.All( typeof( ACCharacter ) ) )
    {
    }

    /// <summary>
    /// Looks up collaborators once; both fields stay null until this runs.
    /// </summary>
    public override void LoadContent()
    {
        if ( log.IsDebugEnabled )
        {
            log.Debug( "ASCharacterEffects" );
        }

        // systems
        gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent>();

        // bb
        world = EntitySystem.BlackBoard.GetWorld();
    }

    protected override void Begin()
    {
        profiler.Begin( null );
    }

    protected override void End()
    {
        profiler.End();
    }

    /// <summary>
    /// Reused buffer that avoids a new list each time expired effects are collected; it is cleared
    /// before and after use, so entries from one character never end up in another character's
    /// events.
    /// </summary>
    private List<Effect> tmpRemovedEffects = new List<Effect>();

    public override void Process( Entity entity )
    {
        var cha = entity.GetComponent<ACCharacter>();


        // Work is done only once the clock reaches NextUntilTime, and a value of zero or below
        // skips it entirely. Example: with the clock at 12.0 and NextUntilTime 11.5 the block
        // runs, while at 11.0 it waits.
        if ( cha.Effects != null && cha.Effects.NextUntilTime > 0 && cha.Effects.NextUntilTime <= world.Clock.Time )
        {
            tmpRemovedEffects.Clear();

            cha.Effects.RemoveInactiveEffects( entity, world.Clock.Time, tmpRemovedEffects );
            // Stats are rebuilt right after removal, so the character no longer carries the
            // expired effects' modifiers by the time the events go out.
            ApplyEffects( world, entity, cha );

            // Each removed effect gets its own event with Count 1, unlike the type-based
            // RemoveEffects, which reports a single event carrying the total.
            foreach ( var effect in tmpRemovedEffects )
            {
                var gameEvent = gameEventSystem.AddEntityCentered( GameEvent.GameEventType.REMOVE_EFFECT, entity ).Dimension( entity );
                gameEvent.Effect = effect.Type;
                gameEvent.Count = 1;
            }
            tmpRemovedEffects.Clear();

        }

        // Admin invulnerability strips every effect on each pass in which any exist, matching
        // AddEffect's early return for such characters.
        if ( cha.IsAdminInvul && cha.Effects != null && cha.Effects.List != null && cha.Effects.List.Count > 0 )
        {
            RemoveAllEffects( world, entity, cha, gameEventSystem );
        }
    }


    /// <summary>
    /// Rebuilds every effect-driven value on the character from scratch by scanning the effect list
    /// once, then writes the totals back. Unmatched accumulators keep their neutral defaults, so a
    /// null or empty list resets every flag and modifier; this is how removed effects lose their
    /// influence.
    /// </summary>
    public static void ApplyEffects( WorldRuntime world, Entity entity, ACCharacter cha )
    {
        var effects = cha.Effects;

        // Set when max health, max energy or mesh scale changes, and triggers one body-change
        // notification at the end.
        bool healthModChanged = false;
        float snareFactor = 0f;
        float runFactor = 0f;
        // These start true and are cleared by STUN, ROOT, POWERBLOCK or MEZZ, then stored inverted
        // below as the blocked flags.
        bool canMove = true;
        bool canCast = true;
        bool isInvulnerable = false;
        bool ignoreMove = false;
        float regHealth = 0f;
        float deRegHealth = 0f;
        float regEnergy = 0f;
        float deRegEnergy = 0f;

        float inc_percent_dmg_dealt = 0f;
        float inc_const_dmg_dealt = 0f;
        float inc_percent_dmg_received = 0f;
        float inc_const_dmg_received = 0f;

        float inc_percent_heal_dealt = 0f;
        float inc_const_heal_dealt = 0f;
        float inc_percent_heal_received = 0f;
        float inc_const_heal_received = 0f;

        float dec_percent_dmg_received = 0f;
        float dec_const_dmg_received = 0f;
        float dec_percent_dmg_dealt = 0f;
        float dec_const_dmg_dealt = 0f;

        float dec_percent_heal_received = 0f;
        float dec_const_heal_received = 0f;
        float dec_percent_heal_dealt = 0f;
        float dec_const_heal_dealt = 0f;

        // Starts at 1 and can only shrink, because caps combine by minimum.
        float damageReceivedRelativeCap = 1f;

        float healthMaxInc = 0f;
        float healthMaxDec = 0f;
        float energyMaxInc = 0f;
        float energyMaxDec = 0f;

        float physicalResistInc = 0f;
        float physicalResistDec = 0f;
        float mentalResistInc = 0f;
        float mentalResistDec = 0f;
        float castSpeedInc = 0f;
        float castSpeedDec = 0f;
        float refreshSpeedInc = 0f;
        float refreshSpeedDec = 0f;
        float meshScaleInc = 0f;
        float determinationBaseInc = 0f;
        float determinationBaseDec = 0f;

        bool isInvis = false;

        bool isCCImmune = false;

        if ( effects != null && effects.List != null )
        {
            for ( var i = 0; i < effects.List.Count; i++ )
            {
                var effect = effects.List[i];
                // Most numeric effects combine by keeping the strongest one: two SNAREs with
                // factors 0.3 and 0.5 give snareFactor 0.5, not 0.8. Resist, cast speed, refresh
                // speed, scale and determination entries add up instead. Effect types not listed
                // here leave every value untouched.
                switch ( effect.Type )
                {
                    case EffectType.CC_IMMUNE:
                        isCCImmune = true;
                        break;
                    case EffectType.INVISIBILITY_UNBREAKABLE:
                        isInvis = true;
                        break;
                    case EffectType.INVISIBILITY:
                        isInvis = true;
                        break;
                    case EffectType.SNARE:
                        snareFactor = Math.Max( snareFactor, effect.Factor );
                        break;
                    case EffectType.AGILE:
                        ignoreMove = true;
                        break;
                    case EffectType.RUN:
                        runFactor = Math.Max( runFactor, effect.Factor );
                        break;
                    case EffectType.STUN:
                        canMove = false;
                        canCast = false;
                        break;
                    case EffectType.INVUL:
                        isInvulnerable = true;
                        break;
                    case EffectType.ROOT:
                        canMove = false;
                        break;
                    case EffectType.POWERBLOCK:
                        canCast = false;
                        break;
                    case EffectType.MEZZ:
                        canMove = false;
                        canCast = false;
                        break;

                    case EffectType.HEALTH_REG:
                        regHealth = Math.Max( regHealth, effect.Factor );
                        break;

                    case EffectType.HEALTH_DEREG:
                        deRegHealth = Math.Max( deRegHealth, effect.Factor );
                        break;

                    // Storm and thirst feed the same health drain as HEALTH_DEREG, so only the
                    // largest factor among all three types counts.
                    case EffectType.WORLD_END_STORM:
                    case EffectType.THIRST:
                        deRegHealth = Math.Max( deRegHealth, effect.Factor );
                        break;

                    case EffectType.ENERGY_REG:
                        regEnergy = Math.Max( regEnergy, effect.Factor );
                        break;
                    case EffectType.ENERGY_DEREG:
                        deRegEnergy = Math.Max( deRegEnergy, effect.Factor );
                        break;

                    case EffectType.DAMAGE_DONE_ABS_INC:
                        inc_const_dmg_dealt = Math.Max( inc_const_dmg_dealt, effect.Factor );
                        break;
                    case EffectType.DAMAGE_DONE_REL_INC:
                        inc_percent_dmg_dealt = Math.Max( inc_percent_dmg_dealt, effect.Factor );
                        break;
                    case EffectType.DAMAGE_RECEIVED_ABS_INC:
                        inc_const_dmg_received = Math.Max( inc_const_dmg_received, effect.Factor );
                        break;
                    case EffectType.DAMAGE_RECEIVED_REL_INC:
                        inc_percent_dmg_received = Math.Max( inc_percent_dmg_received, effect.Factor );
                        break;


                    case EffectType.HEAL_DONE_ABS_INC:
                        inc_const_heal_dealt = Math.Max( inc_const_heal_dealt, effect.Factor );
                        break;
                    case EffectType.HEAL_DONE_REL_INC:
                        inc_percent_heal_dealt = Math.Max( inc_percent_heal_dealt, effect.Factor );
                        break;
                    case EffectType.HEAL_RECEIVED_ABS_INC:
                        inc_const_heal_received = Math.Max( inc_const_heal_received, effect.Factor );
                        break;
                    case EffectType.HEAL_RECEIVED_REL_INC:
                        inc_percent_heal_received = Math.Max( inc_percent_heal_received, effect.Factor );
                        break;

                    case EffectType.DAMAGE_RECEIVED_REL_CAP:
                        // The lowest cap wins: caps of 0.8 and 0.6 give 0.6. With no cap effect
                        // present, the value stays 1.
                        damageReceivedRelativeCap = Math.Min( damageReceivedRelativeCap, effect.Factor );
                        break;




                    case EffectType.DAMAGE_DONE_ABS_DEC:
                        dec_const_dmg_dealt = Math.Max( dec_const_dmg_dealt, effect.Factor );
                        break;
                    case EffectType.DAMAGE_DONE_REL_DEC:
                        dec_percent_dmg_dealt = Math.Max( dec_percent_dmg_dealt, effect.Factor );
                        break;
                    case EffectType.DAMAGE_RECEIVED_ABS_DEC:
                        dec_const_dmg_received = Math.Max( dec_const_dmg_received, effect.Factor );
                        break;
                    case EffectType.DAMAGE_RECEIVED_REL_DEC:
                        dec_percent_dmg_received = Math.Max( dec_percent_dmg_received, effect.Factor );
                        break;


                    case EffectType.HEAL_DONE_ABS_DEC:
                        dec_const_heal_dealt = Math.Max( dec_const_heal_dealt, effect.Factor );
                        break;
                    case EffectType.HEAL_DONE_REL_DEC:
                        dec_percent_heal_dealt = Math.Max( dec_percent_heal_dealt, effect.Factor );
                        break;
                    case EffectType.HEAL_RECEIVED_ABS_DEC:
                        dec_const_heal_received = Math.Max( dec_const_heal_received, effect.Factor );
                        break;
                    case EffectType.HEAL_RECEIVED_REL_DEC:
                        dec_percent_heal_received = Math.Max( dec_percent_heal_received, effect.Factor );
                        break;


                    case EffectType.HEALTH_MAX_INC:
                        healthMaxInc = Math.Max( healthMaxInc, effect.Factor );
                        break;
                    case EffectType.ENERGY_MAX_INC:
                        energyMaxInc = Math.Max( energyMaxInc, effect.Factor );
                        break;
                    case EffectType.PHYSICAL_RESIST_INC:
                        // These stack additively: PHYSICAL_RESIST_INC factors 0.1 and 0.2 give 0.3
                        // before the matching decrease is subtracted below.
                        physicalResistInc += effect.Factor;
                        break;
                    case EffectType.MENTAL_RESIST_INC:
                        mentalResistInc += effect.Factor;
                        break;
                    case EffectType.CAST_SPEED_INC:
                        castSpeedInc += effect.Factor;
                        break;
                    case EffectType.REFRESH_SPEED_INC:
                        refreshSpeedInc += effect.Factor;
                        break;

                    case EffectType.HEALTH_MAX_DEC:
                        healthMaxDec = Math.Max( healthMaxDec, effect.Factor );
                        break;
                    case EffectType.ENERGY_MAX_DEC:
                        energyMaxDec = Math.Max( energyMaxDec, effect.Factor );
                        break;
                    case EffectType.PHYSICAL_RESIST_DEC:
                        physicalResistDec += effect.Factor;
                        break;
                    case EffectType.MENTAL_RESIST_DEC:
                        mentalResistDec += effect.Factor;
                        break;
                    case EffectType.CAST_SPEED_DEC:
                        castSpeedDec += effect.Factor;
                        break;
                    case EffectType.REFRESH_SPEED_DEC:
                        refreshSpeedDec += effect.Factor;
                        break;


                    case EffectType.SCALE_INC:
                        meshScaleInc += effect.Factor;
                        break;
                    case EffectType.DETERMINATION_BASE_INC:
                        determinationBaseInc += effect.Factor;
                        break;
                    case EffectType.DETERMINATION_BASE_DEC:
                        determinationBaseDec += effect.Factor;
                        break;
                }
            }
        }

        // Snare goes in negated and run goes in positive, and each is only the strongest effect of
        // its kind. The result is cached on the character rather than recomputed for each move.
        cha.MoveSpeedEffectiveWithoutDirection = GameMathHelper.CalculateSpeed( cha.MoveSpeed, 0, 0, -snareFactor, runFactor, 1, cha.AfterCastSlowDown );
        cha.IsMovementBlockedByEffect = !canMove;
        cha.IsCastingBlockedByEffect = !canCast;
        cha.IsInvulnerableByEffect = isInvulnerable;
        cha.IgnoreMovementDirectionSectorModifiersByEffect = ignoreMove;

        cha.HealthRegModByEffect = regHealth;
        // Drains and all decrease modifiers are stored as negative numbers. A HEALTH_DEREG factor
        // of 5 becomes -5, and a DAMAGE_RECEIVED_REL_DEC factor of 0.2 becomes RelativeMod -0.2.
        cha.HealthDeregModByEffect = -deRegHealth;

        cha.EnergyRegModByEffect = regEnergy;
        cha.EnergyDeregModByEffect = -deRegEnergy;

        cha.IsEffectsInvis = isInvis;

        cha.DamageReceivedIncByEffect.AbsoluteMod = inc_const_dmg_received;
        cha.DamageReceivedIncByEffect.RelativeMod = inc_percent_dmg_received;

        cha.DamageReceivedDecByEffect.AbsoluteMod = -dec_const_dmg_received;
        cha.DamageReceivedDecByEffect.RelativeMod = -dec_percent_dmg_received;

        cha.DamageDoneIncByEffect.AbsoluteMod = inc_const_dmg_dealt;
        cha.DamageDoneIncByEffect.RelativeMod = inc_percent_dmg_dealt;

        cha.DamageDoneDecByEffect.AbsoluteMod = -dec_const_dmg_dealt;
        cha.DamageDoneDecByEffect.RelativeMod = -dec_percent_dmg_dealt;

        cha.DamageReceivedRelativeCapByEffect = damageReceivedRelativeCap;

        cha.HealReceivedIncByEffect.AbsoluteMod = inc_const_heal_received;
        cha.HealReceivedIncByEffect.RelativeMod = inc_percent_heal_received;

        cha.HealReceivedDecByEffect.AbsoluteMod = -dec_const_heal_received;
        cha.HealReceivedDecByEffect.RelativeMod = -dec_percent_heal_received;

        cha.HealDoneIncByEffect.AbsoluteMod = inc_const_heal_dealt;
        cha.HealDoneIncByEffect.RelativeMod = inc_percent_heal_dealt;

        cha.HealDoneDecByEffect.AbsoluteMod = -dec_const_heal_dealt;
        cha.HealDoneDecByEffect.RelativeMod = -dec_percent_heal_dealt;

        // A change in max health shifts current health by the same amount, keeping the gap to the
        // maximum. Example: with a previous bonus of 0, inc 50 and dec 20 give 30, so
        // HealthCurrent rises by 30. When those effects end, the bonus falls back to 0 and
        // HealthCurrent drops by 30. Changes of 0.01 or less leave the current value alone, but
        // the stored bonus is still updated.
        var healthMaxEffect = healthMaxInc - healthMaxDec;
        if ( Mathf.Abs( cha.HealthMaxIncByEffect - healthMaxEffect ) > 0.01f )
        {
            var change = healthMaxEffect - cha.HealthMaxIncByEffect;
            cha.HealthCurrent += change;
            healthModChanged = true;
        }
        cha.HealthMaxIncByEffect = healthMaxEffect;

        // Energy follows the same rule as health and also raises the body-change flag.
        var energyMaxEffect = energyMaxInc - energyMaxDec;
        if ( Mathf.Abs( cha.EnergyMaxIncByEffect - energyMaxEffect ) > 0.01f )
        {
            var change = energyMaxEffect - cha.EnergyMaxIncByEffect;
            cha.EnergyCurrent += change;
            healthModChanged = true;
        }
        cha.EnergyMaxIncByEffect = energyMaxEffect;

        cha.PhysicalResistIncByEffect = physicalResistInc - physicalResistDec;
        cha.MetalResistIncByEffect = mentalResistInc - mentalResistDec;

        cha.CastSpeedIncByEffect = castSpeedInc - castSpeedDec;
        cha.RefreshSpeedIncByEffect = refreshSpeedInc - refreshSpeedDec;

        // A scale change only triggers the notification; nothing else is adjusted.
        if ( Mathf.Abs( cha.MeshScaleIncByEffect - meshScaleInc ) > 0.01f )
        {
            healthModChanged = true;
        }
        cha.MeshScaleIncByEffect = meshScaleInc;

        cha.EffectChangeDetermination = determinationBaseInc - determinationBaseDec;
        cha.IsCCImmunityActiveByEffect = isCCImmune;

        if ( healthModChanged )
        {
            // Notify clients about changed health related params of an entity.
            BodyChangeHelper.Notify( world.EntityWorld, entity.UniqueId );
        }
    }

    /// <summary>
    /// Removes up to count effects of one type and reports them as a single REMOVE_EFFECT event
    /// whose Count is the number removed. When nothing is removed, no stats are rebuilt and no
    /// event is raised. A missing Effects container is created first, so the call is valid on a
    /// character that never had effects.
    /// </summary>
    public static int RemoveEffects( WorldRuntime world, Entity e, ACCharacter cha, EffectType type, int count, ASGameEvent gameEvent, List<Effect> resultRemovedEffects = null )
    {
        if ( cha.Effects == null )
            cha.Effects = new Effects();

        var removed = cha.Effects.RemoveEffects( e, type, count, resultRemovedEffects );
        if ( removed > 0 )
        {
            ApplyEffects( world, e, cha );
            
            var ge = gameEvent.AddEntityCentered( GameEvent.GameEventType.REMOVE_EFFECT, e ).Dimension(e);
            ge.Effect = type;
            ge.Count = removed;
        }

        return removed;
    }

    /// <summary>
    /// Works like the type-based overload but selects by predicate, and raises one event per
    /// removed effect carrying that effect's own type.
    /// </summary>
    public static int RemoveEffects( WorldRuntime world, Entity e, ACCharacter cha, Func<Effect,bool> removeTrueCondition, int count, ASGameEvent gameEvent, List<Effect> resultRemovedEffects = null )
    {
        if ( cha.Effects == null )
            cha.Effects = new Effects();

        // A caller-supplied list receives the removed effects and is walked in full, so entries
        // already in it also produce events.
        var removedEffects = resultRemovedEffects ?? new List<Effect>();
        var removed = cha.Effects.RemoveEffects( e, removeTrueCondition, count, removedEffects );
        if ( removed > 0 )
        {
            ApplyEffects( world, e, cha );

            foreach ( var removedEffect in removedEffects )
            {
                var ge = gameEvent.AddEntityCentered( GameEvent.GameEventType.REMOVE_EFFECT, e ).Dimension( e );
                ge.Effect = removedEffect.Type;
                ge.Count = 1;
            }
        }

        return removed;
    }
    

    /// <summary>
    /// Adds one effect, then brings derived state, casting and clients up to date, in that order.
    /// Admin-invulnerable characters ignore new effects entirely.
    /// </summary>
    public static void AddEffect( WorldRuntime world, Entity e, ACCharacter cha, EffectType type, double untilTime, float factor, SkillInstance skillInstance, string onTriggered, ASGameEvent gameEvent, bool endsOnCast = false, int param = 0 )
    {
        if ( cha.IsAdminInvul )
            return;

        // Any incoming effect first breaks ordinary INVISIBILITY. INVISIBILITY_UNBREAKABLE is a
        // separate type and survives this.
        TryToBreakInvisibility( world, e, cha, gameEvent );

        cha.LastCombatActionTime = world.Clock.Time;
        if ( cha.Effects == null )
            cha.Effects = new Effects();

        cha.Effects.AddEffect( type, untilTime, factor, skillInstance, onTriggered, endsOnCast,param );

        cha.Effects.RelativeTickLastChange = world.TicksSinceLastRestart;

        // Stats are rebuilt before the cast system is called, so the blocked flags already reflect
        // the new effect when InterruptCast or OnAddEffectCalls runs.
        ApplyEffects( world, e, cha );

        // Only effects that also clear casting in ApplyEffects interrupt. ROOT blocks movement
        // only and lets a cast continue.
        if ( IsEffectInterrupting( type ) )
        {
            world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().InterruptCast( e, cha, world, false );
        }
        if ( cha.IsChanneling )
        {
            world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().OnAddEffectCalls( e, cha );
        }

        var ge = gameEvent.AddEntityCentered( GameEvent.GameEventType.ADD_EFECT, e ).Dimension(e );
        ge.Effect = type;
        ge.Count = 1;
    }

    /// <summary>
    /// Clears every effect and raises a single REMOVE_ALL_EFFECTS event instead of one per effect.
    /// Unlike AddEffect it does not check admin invulnerability, which lets Process use it for that
    /// case.
    /// </summary>
    public static void RemoveAllEffects( WorldRuntime world, Entity e, ACCharacter cha, ASGameEvent gameEvent )
    {
        cha.LastCombatActionTime = world.Clock.Time;
        if ( cha.Effects == null )
            cha.Effects = new Effects();
        
        cha.Effects.Clear( e );

        cha.Effects.RelativeTickLastChange = world.TicksSinceLastRestart;

        ApplyEffects( world, e, cha );

        gameEvent.AddEntityCentered( GameEvent.GameEventType.REMOVE_ALL_EFFECTS, e ).Dimension(e);
    }

    /// <summary>
    /// The guard makes the call cheap when no MEZZ is present; int.MaxValue removes every MEZZ at
    /// once.
    /// </summary>
    public static void TryToBreakMezz( WorldRuntime world, Entity e, ACCharacter cha, ASGameEvent gameEvent )
    {
        if ( cha != null && cha.Effects != null && cha.Effects.List != null && cha.Effects.List.Count > 0 && cha.Effects.Contains_MEZZ )
        {
            RemoveEffects( world, e, cha, EffectType.MEZZ, int.MaxValue, gameEvent );
        }
    }

    public static void TryToBreakInvisibility( WorldRuntime world, Entity e, ACCharacter cha, ASGameEvent gameEvent )
    {
        if ( cha != null && cha.Effects != null && cha.Effects.List != null && cha.Effects.List.Count > 0 && cha.Effects.Contains_INVISIBILITY )
        {
            RemoveEffects( world, e, cha, EffectType.INVISIBILITY, int.MaxValue, gameEvent );
        }
    }

    /// <summary>
    /// Uses the predicate overload, so each removed EndsOnCast effect gets its own event.
    /// </summary>
    public static void TryToBreakEndsOnCast( WorldRuntime world, Entity e, ACCharacter cha, ASGameEvent gameEvent )
    {
        if ( cha != null && cha.Effects != null && cha.Effects.List != null && cha.Effects.List.Count > 0 && cha.Effects.Contains_EndsOnCast )
        {
            RemoveEffects( world, e, cha, x=> x.EndsOnCast, int.MaxValue, gameEvent ); 
        }
    }

    /// <summary>
    /// Static buffer shared by RemoveEffectsWithParam and RemoveEffectsCausedBySkill. Each clears
    /// it on entry, so its contents hold only until the next call of either method.
    /// </summary>
    static List<Effect> tmp_RemoveEffectsCausedBySkill = new List<Effect>();

    /// <summary>
    /// Removes every effect whose Param equals param, with no count limit, and raises one event per
    /// removed effect. LastCombatActionTime is updated even when nothing matches.
    /// </summary>
    public static int RemoveEffectsWithParam( WorldRuntime world, Entity e, ACCharacter cha, int param, ASGameEvent gameEvent )
    {
        cha.LastCombatActionTime = world.Clock.Time;
        tmp_RemoveEffectsCausedBySkill.Clear();

        if ( cha.Effects == null )
            cha.Effects = new Effects();
            
        int removed = cha.Effects.RemoveEffectsWhere( e, effect => effect.Param == param, tmp_RemoveEffectsCausedBySkill );
        if ( removed > 0 )
        {
            ApplyEffects( world, e, cha );
            
            for ( int i = 0; i < tmp_RemoveEffectsCausedBySkill.Count; i++ )
            {
                var removeEffect = tmp_RemoveEffectsCausedBySkill[i];

                var ge = gameEvent.AddEntityCentered( GameEvent.GameEventType.REMOVE_EFFECT, e ).Dimension(e );
                ge.Effect = removeEffect.Type;
                ge.Count = 1;
            }
        }
        return removed;
    }

    /// <summary>
    /// Works like RemoveEffectsWithParam but matches on the skill instance id, which is read from
    /// skillInstance inside the match predicate.
    /// </summary>
    public static int RemoveEffectsCausedBySkill( WorldRuntime world, Entity e, ACCharacter cha, SkillInstance skillInstance, ASGameEvent gameEvent )
    {
        cha.LastCombatActionTime = world.Clock.Time;
        tmp_RemoveEffectsCausedBySkill.Clear();

        if ( cha.Effects == null )
            cha.Effects = new Effects();
            
        int removed = cha.Effects.RemoveEffectsWhere( e, effect => effect.SkillInstanceId == skillInstance.Id, tmp_RemoveEffectsCausedBySkill );
        if ( removed > 0 )
        {
            ApplyEffects( world, e, cha );
            
            for ( int i = 0; i < tmp_RemoveEffectsCausedBySkill.Count; i++ )
            {
                var removeEffect = tmp_RemoveEffectsCausedBySkill[ i ];

                var ge = gameEvent.AddEntityCentered( GameEvent.GameEventType.REMOVE_EFFECT, e ).Dimension(e );
                ge.Effect = removeEffect.Type;
                ge.Count = 1;
            }
        }
        return removed;
    }

    /// <summary>
    /// Returns true for exactly the effects that clear canCast in ApplyEffects.
    /// </summary>
    public static bool IsEffectInterrupting( EffectType effect )
    {
        switch ( effect )
        {
            case EffectType.STUN:
            case EffectType.POWERBLOCK:
            case EffectType.MEZZ:
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Read-only count by Param; a null character, container or list gives 0.
    /// </summary>
    public static int CountEffectsWithParam( WorldRuntime world, Entity e, ACCharacter cha, int param )
    {
        int counter = 0;
        if ( cha != null && cha.Effects != null && cha.Effects.List != null )
        {
            foreach ( var effect in cha.Effects.List )
            {
                if ( effect.Param == param )
                    counter++;
            }
        }
        return counter;
    }
    /// <summary>
    /// An effect counts only when both the skill instance id and the type match.
    /// </summary>
    public static int CountEffectsCausedBySkillInstance( WorldRuntime world, Entity e, ACCharacter cha, SkillInstance skillInstance, EffectType effect )
    {
        int counter = 0;
        if ( cha != null && cha.Effects != null && cha.Effects.List != null )
        {
            foreach ( var eff in cha.Effects.List )
            {
                if ( eff.SkillInstanceId == skillInstance.Id && eff.Type == effect )
                    counter++;
            }
        }
        return counter;
    }

    /// <summary>
    /// Counts effects of one type regardless of which skill caused them.
    /// </summary>
    public static int CountEffects( WorldRuntime world, Entity e, ACCharacter cha, EffectType effect )
    {
        int counter = 0;
        if ( cha != null && cha.Effects != null && cha.Effects.List != null )
        {
            foreach ( var eff in cha.Effects.List )
            {
                if ( eff.Type == effect )
                    counter++;
            }
        }
        return counter;
    }
}
