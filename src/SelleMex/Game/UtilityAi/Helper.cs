/*
 * Shared routines that the utility-AI actions and scorers use to read an entity's state and to
 * write orders onto its ACAiControlled component. Target choice compares ranks through
 * RankToStrengthCustom and stores the chosen target on ACUtilityAi. Casting scans a list of skill
 * definition ids for a goal tag or a name, checks castability through ASCharacterCast, and then
 * writes a cast order with an AiSetCast_ method. The AiSetCast_ and AiSetMovement_ methods only
 * set fields, and they do nothing when the entity or its ACAiControlled component is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis;
using Artemis.Blackboard;
using Artemis.Manager;
using Artemis.System;
using Artemis.Utils;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;
using SelleMex.Game.Skills;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;

namespace SelleMex.Game.UtilityAi
{
    public static class Helper
    {
        /// <summary>
        /// Entities without ACCharacter or ACUtilityAi are left untouched.
        /// </summary>
        public static void SwitchTargetDependingOnRank(WorldRuntime world, SkillGameInterface sgi, Entity entity, Entity target)
        {
            var characterComp = entity.GetComponent<ACCharacter>();

            if (characterComp == null)
            {
                return;
            }

            var aiComp = entity.GetComponent<ACUtilityAi>();

            if (aiComp == null)
            {
                return;
            }


            // Switches only when the current attack target is strictly stronger than the new one.
            // For example, a current RANK_A target (0.6) against a new RANK_C target (0.2)
            // switches. With no current target, GetRank gives RANK_UNKNOWN, worth 0.2, which no
            // rank undercuts, so nothing switches.
            if (RankToStrengthCustom(GetRank(world, sgi, aiComp.AttackTargetEntity)) > RankToStrengthCustom(GetRank(world, sgi, target)))
            {
                AdjustToTarget(world, sgi, entity, target);
            }
        }

        /**
            Jitters caster and makes him range-aware
        */
        public static void AdjustToTarget(WorldRuntime world, SkillGameInterface sgi, Entity entity, Entity targetEntity)
        {
            var aiComp = entity.GetComponent<ACUtilityAi>();
            if (aiComp == null)
            {
                return;
            }

            if (targetEntity != null)
            {
                // The argument is 1 minus the target's strength: 0 for RANK_APP, 0.4 for RANK_A,
                // 0.8 for RANK_C or an unknown rank. It is mapped from the 0..1 range onto 0..5.
                var castJitter = GameMathHelper.MapInto(1 - RankToStrengthCustom(GetRank(world, sgi, targetEntity)), 0, 1, 0, 5);

                entity.GetComponent<ACAiControlled>().CastJitter = castJitter;
                aiComp.AttackTargetEntity = targetEntity;
                // Movement is ordered to AI_MOVE_INRANGE with the entity's CombatRange as the
                // range.
                AiSetMovement_InRange(entity, targetEntity, aiComp.CombatRange);
            }
            else
            {
                // A null target clears the stored attack target and idles both movement and
                // casting.
                aiComp.AttackTargetEntity = null;
                AiSetMovement_Idle(entity);
                AiSetCast_Idle(entity);
            }
        }

        /**
            Casts the available skill with the highest damage per second
        */
        public static bool AttackHighestDPS(WorldRuntime world, SkillGameInterface sgi, Entity entity, List<int> prioSkillIds, string words)
        {
            // Tag groups are tried in the fixed order MAXDPS, MEDDPS, ATTACK. Within each group
            // the order of prioSkillIds decides, and the first castable skill is cast at the
            // attack target.
            if (CastByTag(world, sgi, entity, prioSkillIds, "MAXDPS", words))
            {
                return true;
            }
            if (CastByTag(world, sgi, entity, prioSkillIds, "MEDDPS", words))
            {
                return true;
            }
            if (CastByTag(world, sgi, entity, prioSkillIds, "ATTACK", words))
            {
                return true;
            }

            return false;
        }

        /**
            Debuffs target 
        */
        public static bool AttackDebuff(WorldRuntime world, SkillGameInterface sgi, Entity entity, List<int> prioSkillIds, string words)
        {
            // Only skills tagged NEGBUFF are considered, and they are cast at the attack target.
            if (CastByTag(world, sgi, entity, prioSkillIds, "NEGBUFF", words))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Casts the first skill in skillDefIds whose AchievesGoal contains tag and that
        /// IsPossibleToCast allows, then says words. A castTarget of "self" targets the caster,
        /// "enemy" targets AttackTargetEntity, and any other value targets HealingTargetEntity.
        /// Returns false when skillDefIds is null, when no skill matches, or when the entity lacks
        /// ACCharacter or ACUtilityAi.
        /// </summary>
        public static bool CastByTag(WorldRuntime world, SkillGameInterface sgi, Entity e, List<int> skillDefIds, string tag, string words, string castTarget = "enemy")
        {
            var characterComp = e.GetComponent<ACCharacter>();
            var aiComp = e.GetComponent<ACUtilityAi>();

            if (characterComp == null)
            {
                return false;
            }

            if (aiComp == null)
            {
                return false;
            }

            // Skill definitions come from the shared EntitySystem blackboard. Ids without a
            // definition, or with no goal tags, are skipped.
            SkillDefinitions skillDefs = EntitySystem.BlackBoard.GetSkillDefinitions();

            if (skillDefIds != null)
            {
                foreach (var skillDefId in skillDefIds)
                {
                    var skillDef = skillDefs.FindById(skillDefId);
                    if (skillDef == null)
                    {
                        continue;
                    }
                    if (skillDef.AchievesGoal == null)
                    {
                        continue;
                    }
                    if (skillDef.AchievesGoal.Contains(tag))
                    {


                        if (IsPossibleToCast(world, sgi, e, skillDefId))
                        {
                            if (castTarget == "self")
                            {
                                // The cast order carries a priority list holding just this skill's
                                // id.
                                AiSetCast_Once(e, e, aiComp.CastRange, new List<int>() { skillDef.Id });
                                sgi.Say(VisibilityHelper.GetDimension(e), e, words);
                                return true;
                            }
                            else
                            if (castTarget == "enemy")
                            {
                                AiSetCast_Once(e, aiComp.AttackTargetEntity, aiComp.CastRange, new List<int>() { skillDef.Id });
                                sgi.Say(VisibilityHelper.GetDimension(e), e, words);
                                return true;
                            }
                            else
                            {
                                var t = aiComp.HealingTargetEntity;
                                AiSetCast_Once(e, t, aiComp.CastRange, new List<int>() { skillDef.Id });
                                sgi.Say(VisibilityHelper.GetDimension(e), e, words);
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Writes a one-off cast order of type AI_CAST_INRANGE_ONE. A null target stores unique id
        /// 0.
        /// </summary>
        public static void AiSetCast_Once(Entity entity, Entity targetEntity, float range, List<int> prioSkillIds)
        {
            
            var aiComp = entity?.GetComponent<ACAiControlled>();

            if (aiComp != null)
            {
                aiComp.CastType = ACAiControlled.AiCastType.AI_CAST_INRANGE_ONE;
                aiComp.CastTargetEntityUniqueId = targetEntity?.UniqueId ?? 0;
                // GetPosition is an extension that reads a null target as the origin.
                aiComp.CastTargetPosition = targetEntity.GetPosition();
                aiComp.CastRange = range;
                aiComp.CastPrioSkillIds = prioSkillIds;


            }
        }

        /// <summary>
        /// Sets the same fields as AiSetCast_Once, but with the AI_CAST_INRANGE cast type.
        /// </summary>
        public static void AiSetCast_InRange(Entity entity, Entity targetEntity, float range, List<int> prioSkillIds)
        {
            var aiComp = entity?.GetComponent<ACAiControlled>();

            if (aiComp != null)
            {
                aiComp.CastType = ACAiControlled.AiCastType.AI_CAST_INRANGE;
                aiComp.CastTargetEntityUniqueId = targetEntity?.UniqueId ?? 0;
                aiComp.CastTargetPosition = targetEntity.GetPosition();
                aiComp.CastRange = range;
                aiComp.CastPrioSkillIds = prioSkillIds;
            }
        }

        public static void AiSetCast_Idle(Entity entity)
        {
            var aiComp = entity?.GetComponent<ACAiControlled>();

            if (aiComp != null)
            {
                aiComp.CastType = ACAiControlled.AiCastType.AI_CAST_IDLE;
            }
        }

        /// <summary>
        /// Flee reuses the AI_MOVE_INRANGE movement type with a fixed MovementInRange of 25 instead
        /// of a caller-chosen range.
        /// </summary>
        public static void AiSetMovement_Flee(Entity entity, Entity targetEntity)
        {
            var aiComp = entity?.GetComponent<ACAiControlled>();

            if (aiComp != null)
            {
                aiComp.MovementType = ACAiControlled.AiMovementType.AI_MOVE_INRANGE;
                aiComp.MovementTargetEntityUniqueId = targetEntity?.UniqueId ?? 0;
                aiComp.MovementInRange = 25;
            }
        }

        public static void AiSetMovement_Idle(Entity entity)
        {
            var aiComp = entity?.GetComponent<ACAiControlled>();

            if (aiComp != null)
            {
                aiComp.MovementType = ACAiControlled.AiMovementType.AI_MOVE_IDLE;
            }
        }

        public static void AiSetMovement_InRange(Entity entity, Entity targetEntity, float range)
        {
            var aiComp = entity?.GetComponent<ACAiControlled>();

            if (aiComp != null)
            {
                aiComp.MovementType = ACAiControlled.AiMovementType.AI_MOVE_INRANGE;
                aiComp.MovementTargetEntityUniqueId = targetEntity?.UniqueId ?? 0;
                aiComp.MovementInRange = range;
            }
        }

        /// <summary>
        /// Moves relative to a fixed position rather than an entity. This method leaves
        /// MovementTargetEntityUniqueId unchanged.
        /// </summary>
        public static void AiSetMovement_Sphere(Entity entity, Vec2 targetPos, float range)
        {
            var aiComp = entity?.GetComponent<ACAiControlled>();

            if (aiComp != null)
            {
                aiComp.MovementType = ACAiControlled.AiMovementType.AI_MOVE_SPHERE;
                aiComp.MovementTargetPosition = targetPos;
                aiComp.MovementInRange = range;
            }
        }

        /// <summary>
        /// A null entity and an entity without ACRank both report RANK_UNKNOWN. The world and sgi
        /// arguments are not used.
        /// </summary>
        public static ACRank.RankType GetRank(WorldRuntime world, SkillGameInterface sgi, Entity e)
        {
            if (e == null)
                return ACRank.RankType.RANK_UNKNOWN;
            ACRank comp = e.GetComponent<ACRank>();
            if (comp != null)
            {
                return comp.Rank;
            }
            return ACRank.RankType.RANK_UNKNOWN;
        }

        /**
            Return the equivalent strength of a rank in percentage. (Custom)
        */
        public static float RankToStrengthCustom(ACRank.RankType rank)
        {
            switch (rank)
            {
                case ACRank.RankType.RANK_APP: return 1.0f;
                case ACRank.RankType.RANK_AP: return 0.8f;
                case ACRank.RankType.RANK_A: return 0.6f;
                case ACRank.RankType.RANK_B: return 0.4f;
                case ACRank.RankType.RANK_C: return 0.2f;
                default: return 0.2f;
            }
        }

        /**
            Return the equivalent strength of a rank in percentage.
        */
        public static float RankToStrength(ACRank.RankType rank)
        {
            switch (rank)
            {
                case ACRank.RankType.RANK_APP: return 1.0f;
                case ACRank.RankType.RANK_AP: return 0.75f;
                case ACRank.RankType.RANK_A: return 0.5f;
                case ACRank.RankType.RANK_B: return 0.25f;
                case ACRank.RankType.RANK_C: return 0.0f;
                default: return 0.0f;
            }
        }

        /// <summary>
        /// Looks up which SkillBelt slot holds skillId and asks the ASCharacterCast system whether
        /// CanCast allows that slot. Both ACCharacter and ACFarseer are required; without either
        /// one, or with a null entity, the answer is false.
        /// </summary>
        public static bool IsPossibleToCast(WorldRuntime world, SkillGameInterface sgi, Entity entity, int skillId)
        {
            if (entity == null)
            {
                return false;
            }
            var charComp = entity.GetComponent<ACCharacter>();
            var farCmp = entity.GetComponent<ACFarseer>();
            if (charComp != null && farCmp != null)
            {
                var slotIndex = charComp.SkillBelt.FindIndexOfId(skillId);
                return world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>().CanCast(entity, farCmp, charComp, slotIndex);
            }
            return false;
        }

        /**
            Check whether one of the skills in skillDefIds (the beltslots) contains this specific tag.
        */
        public static bool CanCastByTag(WorldRuntime world, SkillGameInterface sgi, Entity e, List<int> skillDefIds, string tag)
        {
            SkillDefinitions skillDefs = EntitySystem.BlackBoard.GetSkillDefinitions();

            if (skillDefIds != null)
            {
                foreach (var skillDefId in skillDefIds)
                {
                    var skillDef = skillDefs.FindById(skillDefId);
                    if (skillDef == null)
                    {
                        continue;
                    }
                    if (skillDef.AchievesGoal == null)
                    {
                        continue;
                    }
                    if (skillDef.AchievesGoal.Contains(tag))
                    {


                        if (IsPossibleToCast(world, sgi, e, skillDefId))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }


        /**
            Check whether one of the skills in skillDefIds (the beltslots) contains this specific name.
        */
        public static bool CanCastByName(WorldRuntime world, SkillGameInterface sgi, Entity e, List<int> skillDefIds, string name)
        {
            SkillDefinitions skillDefs = EntitySystem.BlackBoard.GetSkillDefinitions();

            if (skillDefIds != null)
            {
                foreach (var skillDefId in skillDefIds)
                {
                    var skillDef = skillDefs.FindById(skillDefId);
                    if (skillDef == null)
                    {
                        continue;
                    }
                    if (skillDef.Name == null)
                    {
                        continue;
                    }
                    if (skillDef.Name.Contains(name))
                    {
                        if (IsPossibleToCast(world, sgi, e, skillDefId))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
