/*
 * Applies damage, healing and energy to entities, and validates and applies skill belt reordering.
 * Bare health components and characters each get their own damage and heal routines. These first
 * check vulnerability or death, then adjust the amount (for characters: effect modifiers,
 * resistance, a cap, inverse-damage and drain-life effects). Next they report to progression and
 * damage stats, fire script callbacks, change the health value and queue game events. Inverse
 * damage and drain life route back into DoHealToCharacter. Belt reordering is split into a
 * validation step and a swap step that repeats only the null and length checks.
 */
using System;
using System.Collections.Generic;
using Artemis;
using Artemis.System;
using log4net;
using SelleMex.Game.Skills;
using SelleMex.Data;
using UnityEngine;

namespace SelleMex.Game.Helpers
{
    public static class SkillHelpers
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(SkillHelpers));

        /// <summary>
        /// Damage path for entities with a bare health component. An invulnerable target returns
        /// before anything happens, including the damage event. For positive damage, stats,
        /// progression and scripts run before health is reduced, so callbacks see the health from
        /// before this hit. Here the script hooks get 0 as their last argument, where the character
        /// path passes the causing skill id.
        /// </summary>
        public static void DoDamageToHealth(WorldRuntime world, Entity e, ACHealth hea, float dmg, ASGameEvent gameEventSystem, long sourceEntityId)
        {            
            if (!hea.IsVulnerable)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ignore damage to {0} because it is invulnerable", e);
                }
                return;
            }

            if(log.IsInfoEnabled)
            {
                log.InfoFormat("entity {0} get {1} damage", e.UniqueId, dmg);
            }

            if (dmg > 0)
            {
                var acSt = e.GetComponent<ACDamageStats>();
                if (acSt != null)
                {          
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("track {0} damage to {1} from {2}", dmg, e, sourceEntityId);
                    }

                    acSt.TotalDamage += dmg;
                    acSt.LastDamageSourceEntityUniqueId = sourceEntityId;
                }
                // notify progression system about damage
                world.EntityWorld.SystemManager.GetSystem<ASProgression>().NotifyDamage(e, hea, dmg, sourceEntityId);
            }


            // trigger scripts (another script damaged entity with script)
            if (dmg > 0)
            {
                var scr = e?.GetComponent<ACScript>();
                if (scr != null)
                {
                    if (!String.IsNullOrEmpty(scr.CallbackOnDamage) || !String.IsNullOrEmpty(scr.CallbackOnDamageWhileSafeContainerIsOpen))
                    {
                        var sourceEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(sourceEntityId);
                        // trigger custom event
                        if (!String.IsNullOrEmpty(scr.CallbackOnDamage))
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.DebugFormat("CallbackOnDamage {0} {1} {2} {3}", e, scr, sourceEntity, dmg);
                            }

                            world.EntityWorld.SystemManager.GetSystem<ASScripts>().OnDamage(e, scr, sourceEntity, dmg, 0);
                        }
                        if (!String.IsNullOrEmpty(scr.CallbackOnDamageWhileSafeContainerIsOpen))
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.DebugFormat("CallbackOnDamageWhileSafeContainerIsOpen {0} {1} {2} {3}", e, scr, sourceEntity, dmg);
                            }

                            world.EntityWorld.SystemManager.GetSystem<ASScripts>()
                                .OnDamageWhileSafeContainerIsOpen(e, scr, sourceEntity, dmg, 0);
                        }
                    }
                }
            }

            // These two lines run for any amount, so a zero hit still records its source as the
            // last damager.
            hea.LastDamageEntityId = sourceEntityId;

            hea.HealthCurrent -= dmg;

            if (gameEventSystem != null && dmg > 0)
            {
                if (log.IsInfoEnabled)
                {
                    log.InfoFormat("set static health on {0}: {1} / {2}", e, hea.HealthCurrent, hea.HealthMax);
                }

                // The health snapshot is floored to integers and sent only for positive damage.
                // The DAMAGE event below is queued for any amount whenever an event system is
                // passed in.
                var evtStaticHealthUpdate =
                    gameEventSystem.AddEntityCentered(GameEvent.GameEventType.STATIC_HEALTH_UPDATE, e).Dimension(e);
                evtStaticHealthUpdate.IntCurrent = Mathf.FloorToInt(hea.HealthCurrent);
                evtStaticHealthUpdate.IntMax = Mathf.FloorToInt(hea.HealthMax);
            }

            if (gameEventSystem != null)
            {
                gameEventSystem.Events.Add((new GameEvent
                {
                    Type = GameEvent.GameEventType.DAMAGE,
                    Damage = dmg,
                    EntityId = e.Id,
                    LocalEventPostion = PositionHelper.GetPosition(e),
                }).Dimension(e));
            }
        }

        /// <summary>
        /// Character damage pipeline, which runs in this order: effect modifiers, then resistance,
        /// then either inverse conversion or the cap, then side effects, then the health change and
        /// the event.
        /// </summary>
        public static void DoDamageToCharacter(WorldRuntime world, Entity character, ACCharacter cha,
                                               float dmg,
                                               ASGameEvent gameEventSystem, long sourceEntityUniqueId, DamageType dmgType, int causingSkillDefinitionId)
        {
            // Combat time and the invisibility break come before the death check, so even a hit on
            // a dead or rising character updates them.
            cha.LastCombatActionTime = world.Clock.Time;

            ASCharacterEffects.TryToBreakInvisibility(world, character, cha, gameEventSystem);

            if (cha.IsDeadOrGettingUp)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ignore damage to {0} because she is dead", character);
                }
                return;
            }

            // Invulnerability zeroes the amount but does not return, so the pipeline continues and
            // still queues a DAMAGE event of 0.
            if (cha.IsInvul)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ignore damage to {0} because she is invulnerable", character);
                }
                dmg = 0;
            }

            dmg = GameMathHelper.CalculateDamageHealInput(dmg, cha.DamageReceivedIncByEffect, cha.DamageReceivedDecByEffect);

            // Resistance scales the amount by 1 minus the resistance and clamps at 0. For example,
            // 100 physical damage with PhysicalResistance 0.25 gives 75, and a resistance of 1 or
            // more gives 0. Damage types other than physical and mental skip this step.
            if(dmgType == DamageType.PHYSICAL_DMG)
            {                
                dmg = Mathf.Max(0, dmg * (1.0f - cha.PhysicalResistance));
            } else if(dmgType == DamageType.MENTAL_DMG)
            {                
                dmg = Mathf.Max(0, dmg * (1.0f - cha.MentalResistance));
            }            

            if (log.IsInfoEnabled)
            {
                log.InfoFormat("entity {0} get {1} damage", character.UniqueId, dmg);
            }

            // With an inverse-damage effect, the hit becomes a heal of the same amount, taken
            // after resistance but before the cap. One such effect is consumed, and its
            // OnTriggered skill function runs when it belongs to a skill instance. The method then
            // returns without a DAMAGE event, stats, scripts or health loss.
            if (cha.Effects != null && cha.Effects.Contains_INVERSE_DMG)
            {
                var removed = new List<Effect>();

                ASCharacterEffects.RemoveEffects(world, character, cha, EffectType.INVERSE_DMG, 1, gameEventSystem, removed);
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("inverse damage to {0}");
                }
                DoHealToCharacter(world, character, cha, dmg, gameEventSystem, sourceEntityUniqueId);

                if(removed[0].SkillInstanceId > 0)
                {
                    var instance = world.SkillInstances.FindById(removed[0].SkillInstanceId);
                    world.SkillSystem.TryToExecuteSkillFunction(instance, removed[0].OnTriggered, PositionHelper.GetPosition(character), character);
                }
                return;
            }
            else
            {
                // damage cap
                dmg = Mathf.Min(dmg, cha.HealthMax * cha.DamageReceivedRelativeCapByEffect);

                // The cap above is HealthMax times DamageReceivedRelativeCapByEffect: HealthMax
                // 200 with a factor of 0.3 limits a hit to 60. Only capped damage above zero
                // breaks mezz.
                if (dmg > 0)
                {
                    // break mezzing
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("damage to {0} so break mezz if there is one", character);
                    }

                    ASCharacterEffects.TryToBreakMezz(world, character, cha, gameEventSystem);
                }

                // track damage
                if (dmg > 0)
                {
                    var acSt = character.GetComponent<ACDamageStats>();
                    if (acSt != null)
                    {
                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("track {0} damage to {1} from {2}", dmg, character, sourceEntityUniqueId);
                        }

                        acSt.TotalDamage += dmg;
                        acSt.LastDamageSourceEntityUniqueId = sourceEntityUniqueId;
                    }
                    // notify progression system about damage
                    world.EntityWorld.SystemManager.GetSystem<ASProgression>().NotifyDamage(character, cha, dmg, sourceEntityUniqueId);
                }

                // apply drain life effect of the damage source
                if (dmg > 0)
                {
                    // The attacker heals by its largest drain-life factor times the damage
                    // actually dealt, rounded; a factor of 0.2 on 37 damage heals 7. The heal goes
                    // through DoHealToCharacter, so the attacker's own heal modifiers apply, its
                    // invisibility breaks, and it is recorded as its own heal source.
                    var sourceEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(sourceEntityUniqueId);
                    if (sourceEntity != null)
                    {
                        var sourceCha = sourceEntity.GetComponent<ACCharacter>();

                        if (sourceCha != null && sourceCha.Effects != null &&
                            sourceCha.Effects.Contains_DRAIN_LIFE)
                        {
                            var factor = sourceCha.Effects.GetMaxFactor(EffectType.DRAIN_LIFE);

                            var healFromDrainLife = Mathf.Round(factor * dmg);

                            if (log.IsDebugEnabled)
                            {
                                log.DebugFormat("healing from drain life buff {0} (factor {1})",
                                                healFromDrainLife, factor);
                            }

                            if (healFromDrainLife > 0)
                            {
                                DoHealToCharacter(world, sourceEntity, sourceCha, healFromDrainLife,
                                                  gameEventSystem, sourceEntityUniqueId);
                            }
                        }
                    }
                }

                // trigger scripts (another script damaged entity with script)
                if (dmg > 0)
                {
                    // As in DoDamageToHealth, callbacks fire before health drops, but here they
                    // receive the causing skill definition id.
                    var scr = character?.GetComponent<ACScript>();
                    if (scr != null)
                    {
                        if (!String.IsNullOrEmpty(scr.CallbackOnDamage) || !String.IsNullOrEmpty(scr.CallbackOnDamageWhileSafeContainerIsOpen))
                        {
                            var sourceEntity =
                                    world.EntityWorld.EntityManager.GetEntityByUniqueId(sourceEntityUniqueId);

                            // trigger custom event
                            if (!String.IsNullOrEmpty(scr.CallbackOnDamage))
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.DebugFormat("CallbackOnDamage {0} {1} {2} {3}", character, scr, sourceEntity, dmg);
                                }

                                world.EntityWorld.SystemManager.GetSystem<ASScripts>().OnDamage(character, scr, sourceEntity, dmg, causingSkillDefinitionId);
                            }
                            if (!String.IsNullOrEmpty(scr.CallbackOnDamageWhileSafeContainerIsOpen))
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.DebugFormat("CallbackOnDamageWhileSafeContainerIsOpen {0} {1} {2} {3}", character, scr, sourceEntity, dmg);
                                }

                                world.EntityWorld.SystemManager.GetSystem<ASScripts>().OnDamageWhileSafeContainerIsOpen(character, scr, sourceEntity, dmg, causingSkillDefinitionId);
                            }
                        }
                    }
                }

                cha.LastDamageEntityUniqueId = sourceEntityUniqueId;
                cha.HealthCurrent -= dmg;

                // Channel damage handling runs only after the health change and only while the
                // target is channeling.
                if (dmg > 0 && cha.IsChanneling)
                {
                    world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().OnDamageCalls(character, cha, dmg,
                                                                                               world.EntityWorld.EntityManager.GetEntityByUniqueId(sourceEntityUniqueId));
                }
            }

            // Reached only on the non-inverse path, including zero-damage hits on invulnerable
            // characters.
            if (gameEventSystem != null)
            {
                gameEventSystem.Events.Add((new GameEvent
                {
                    Type = GameEvent.GameEventType.DAMAGE,
                    Damage = dmg,
                    EntityId = character.Id,
                    LocalEventPostion = PositionHelper.GetPosition(character),
                }).Dimension(character));
            }
        }     

        /// <summary>
        /// Heal for a bare health component. Invulnerable or dead targets get nothing, not even an
        /// event. The amount is added unchanged, with no effect modifiers, and progression hears
        /// only about positive heals.
        /// </summary>
        public static void DoHealToHealth(WorldRuntime world, Entity e, ACHealth hea, float heal, ASGameEvent gameEventSystem, long sourceEntityId)
        {
            if (!hea.IsVulnerable)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ignore heal to {0} because it is invulnerable", e);
                }
                return;
            }

            if (hea.IsDead)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ignore heal to {0} because it is dead", e);
                }
                return;
            }

            if (log.IsInfoEnabled)
            {
                log.InfoFormat("entity {0} get {1} heal", e.UniqueId, heal);
            }

            hea.HealthCurrent += heal;

            if (heal > 0)
            {
                world.EntityWorld.SystemManager.GetSystem<ASProgression>().NotifyHeal(e, hea, heal, sourceEntityId);
            }

            if (gameEventSystem != null)
            {
                gameEventSystem.Events.Add((new GameEvent
                {
                    Type = GameEvent.GameEventType.HEAL,
                    Heal = heal,
                    EntityId = e.Id,
                    LocalEventPostion = PositionHelper.GetPosition(e),
                }).Dimension(e));
            }
        }

        /// <summary>
        /// Character heal. Unlike damage, it has no invulnerability check, and only IsDead blocks
        /// it, not getting up. Combat time and the invisibility break precede that check, and
        /// effect modifiers adjust the amount before it is added.
        /// </summary>
        public static void DoHealToCharacter(WorldRuntime world, Entity character, ACCharacter cha, float heal,
                                             ASGameEvent gameEventSystem, long sourceEntityId)
        {
            cha.LastCombatActionTime = world.Clock.Time;

            ASCharacterEffects.TryToBreakInvisibility(world, character, cha, gameEventSystem);

            if (cha.IsDead)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("ignore heal to {0} because she is dead", character);
                }
                return;
            }

            heal = GameMathHelper.CalculateDamageHealInput(heal, cha.HealReceivedIncByEffect, cha.HealReceivedDecByEffect);            

            if (log.IsInfoEnabled)
            {
                log.InfoFormat("entity {0} get {1} heal", character.UniqueId, heal);
            }

            cha.HealthCurrent += heal;

            if (heal > 0)
            {
                world.EntityWorld.SystemManager.GetSystem<ASProgression>().NotifyHeal(character, cha, heal, sourceEntityId);
            }

            if (gameEventSystem != null)
            {
                gameEventSystem.Events.Add((new GameEvent
                {
                    Type = GameEvent.GameEventType.HEAL,
                    Heal = heal,
                    EntityId = character.Id,
                    LocalEventPostion = PositionHelper.GetPosition(character),
                }).Dimension(character));
            }
        }

        /// <summary>
        /// Adds the amount to energy with no death or invulnerability check. The ENERGY event is
        /// queued for any amount, zero included.
        /// </summary>
        public static void DoEnergyToCharacter(WorldRuntime world, Entity character, ACCharacter cha, float amount,
                                               ASGameEvent gameEventSystem)
        {
            cha.LastCombatActionTime = world.Clock.Time;

            ASCharacterEffects.TryToBreakInvisibility(world, character, cha, gameEventSystem);

            if (log.IsInfoEnabled)
            {
                log.InfoFormat("entity {0} get {1} energy", character.UniqueId, amount);
            }

            cha.EnergyCurrent += amount;

            if (gameEventSystem != null)
            {
                gameEventSystem.Events.Add((new GameEvent
                {
                    Type = GameEvent.GameEventType.ENERGY,
                    Energy = amount,
                    EntityId = character.Id,
                    LocalEventPostion = PositionHelper.GetPosition(character)
                }).Dimension(character));
            }
        }

        /// <summary>
        /// A slot counts as active when it is non-empty and casting, has any remaining cooldown, or
        /// is channeling. The first such slot ends the scan.
        /// </summary>
        public static bool IsAnySkillActive(SkillBelt belt, double gameTime)
        {
            for (var i = 0; i < belt.Skills.Count; i++)
            {
                var sk = belt.Skills[i];

                if (!sk.IsEmpty && sk.IsCasting(gameTime) || sk.CalculateRemainingCooldown(gameTime) > 0f || sk.IsChanneling)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Validates a complete new belt order, given as one skill id per target slot, where a
        /// non-positive id marks an empty slot. It rejects a missing belt, a list longer than the
        /// belt, any active slot, repeated positive ids, unknown positive ids, a list that does not
        /// cover every slot, and any id its target slot cannot take.
        /// </summary>
        public static bool CanReorderSkillBelt(SkillBelt belt, int[] skillIds, double gameTime)
        {
            if (belt == null || belt.Skills == null)
            {
                return false;
            }

            if (skillIds.Length > belt.Skills.Count)
            {
                return false;
            }

            var found = 0;

            if (IsAnySkillActive(belt, gameTime))
            {
                return false;
            }

            // Each pair is compared once, with j starting at i. Repeated non-positive ids are
            // allowed, since several slots may be empty.
            for (var i = 0; i < skillIds.Length; i++)
            {
                // detect duplicated ids
                for (var j = i; j < skillIds.Length; j++)
                {
                    if (i != j && skillIds[i] == skillIds[j])
                    {
                        if (skillIds[i] > 0)
                        {
                            return false;
                        }
                    }
                }
            }

            // found counts the positive ids present on the belt plus every non-positive entry.
            // found cannot exceed skillIds.Length, which cannot exceed the belt size, so the check
            // below passes only with exactly one entry per slot and every positive id present.
            // Example: a belt holding 7, 3, empty, 9 with the request 9, 0, 7, 3 gives found 4 and
            // passes; the request 9, 7, 3 gives found 3 and fails.
            for (var i = 0; i < skillIds.Length; i++)
            {
                var sk = skillIds[i];

                if (sk > 0)
                {
                    if (belt.FindWithId(sk) == null)
                    {
                        // sk id not found in current skill belt
                    }
                    else
                    {
                        found++;
                    }
                }
                else
                {
                    found++;
                }
            }

            if (found != belt.Skills.Count)
            {
                // skills id missing (some dropped out / are not available) - invalid reorder
                return false;
            }

            // check skill band (possible some skills are not allowed to be here for whatever reason)

            var skillDefinitions = BlackBoardExtension.GetSkillDefinitions(EntitySystem.BlackBoard);

            // Each positive id is checked against the slot currently at its target index, using
            // skill definitions from the shared blackboard.
            for (var i = 0; i < skillIds.Length; i++)
            {
                if (skillIds[i] > 0)
                {
                    if (!belt.Skills[i].CanTakeByIfEmpty(skillDefinitions.FindById(skillIds[i])))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Applies a new order by swapping slots in place. Because ids are distinct, a slot settled
        /// for a positive id at step i is not moved again. Example: a belt 7, 3, 9 with ids 9, 7,
        /// 3: swapping 0 and 2 gives 9, 3, 7; swapping 1 and 2 gives 9, 7, 3; step 2 finds 3
        /// already in place. Slots given a non-positive id keep whatever later swaps leave there.
        /// </summary>
        public static void ReorderSkillBelt(SkillBelt belt, int[] skillIds)
        {
            if (belt == null || belt.Skills == null)
            {
                return;
            }

            if (skillIds.Length > belt.Skills.Count)
            {
                return;
            }

            // reorder Skills
            for (var i = 0; i < skillIds.Length; i++)
            {
                var sk = skillIds[i];
                if (sk > 0)
                {
                    var newIndex = belt.FindIndexOfId(sk);
                    if (newIndex != i)
                    {
                        // swap the item at i with the item at the found index

                        var currentItemAtIndex = belt.Skills[i];

                        belt.Skills[i] = belt.Skills[newIndex];
                        belt.Skills[newIndex] = currentItemAtIndex;
                    }
                }
            }
        }

        /// <summary>
        /// Checks a skill definition against a family and the equipped weapon or armor type. WEAPON
        /// and ARMOR require the definition to be in that family and a non-null type equal to the
        /// definition's. ORPHAN requires only the family. A null definition or any other family
        /// returns false.
        /// </summary>
        public static bool IsMatchingFamily(SkillFamily family, WeaponType? weapon, ArmorType? armor, SkillDefinition def)
        {
            if (def == null)
            {
                return false;
            }

            switch (family)
            {
                case SkillFamily.WEAPON:
                    {                        
                        return (def.Family == SkillFamily.WEAPON && weapon != null && def.FamilyWeapon == weapon);
                    }
                case SkillFamily.ARMOR:
                    {
                        
                        return (def.Family == SkillFamily.ARMOR && armor != null && def.FamilyArmor == armor);
                    }
                case SkillFamily.ORPHAN:
                    return def.Family == SkillFamily.ORPHAN;
                default:
                    return false;
            }
        }
    }
}
