/*
 * Works out skill-point limits and which skills a character may hold, then writes skill
 * assignments into the character's skill belt. TryToSetSkillPoints and SetSkillBarFromSetup both
 * clear every slot of the belt before writing skill ids and points into slots in order. Both end
 * by calling TryToAddOrphanSkills, so the balancing's orphan skills are added after the new
 * assignments. IsSkillValidForCharacter, built on the armor and weapon family check, is shared by
 * the point-spending validation and by ClearInvalidSkillsFromSkillBelt. Skill definitions come
 * either from a SkillDefinitions passed in by the caller or from the blackboard.
 */
using Artemis;
using Artemis.System;
using log4net;
using System.Collections.Generic;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Skill;

namespace SelleMex.Game.Helpers
{
	public static class SkillPointsHelper
    {
        private static ILog log = LogManager.GetLogger(typeof(SkillPointsHelper));

		/// <summary>
		/// Returns the level of the first item whose definition type is "trainer", so later
		/// trainers are ignored; an empty sequence or one without a trainer yields 0.
		/// </summary>
		public static int GetTrainerLevelFromTrainer(IEnumerable<UKTuple<Item, ItemDefinition>> trainerItems)
		{
			foreach (UKTuple<Item, ItemDefinition> itemItemDef in trainerItems)
			{
                Item trainerItem = itemItemDef.a;
                if (itemItemDef.b.Type == "trainer")
                {
                    return trainerItem.Level;
                }
			}
			return 0;
		}

		/// <summary>
		/// Clamps trainer level plus base value minus the skill's required character level into
		/// 0..maxSkillPoints. Example: base 2, trainer 5, required 4, max 10 gives min(10, max(3,
		/// 0)) = 3; with required 10 the difference is -3 and the result is 0.
		/// </summary>
		public static int CalculateSkillMaxSkillPoints(int trainerBaseValue, int trainerLevel, int requiredCharacterLevel, int maxSkillPoints)
		{
			return System.Math.Min(maxSkillPoints, System.Math.Max(trainerLevel + trainerBaseValue - requiredCharacterLevel, 0));
		}

        /// <summary>
        /// Only the WEAPON and ARMOR families are restricted: the character's weapon or armor must
        /// be set and equal the family's value. Every other family passes.
        /// </summary>
        public static bool IsSkillFamilyValidForCharacter(ArmorType? armor, WeaponType? weapon, SkillDefinition skillDef)
        {
            switch (skillDef.Family)
            {
                case SkillFamily.WEAPON:
                    if (weapon == null || weapon.Value != skillDef.FamilyWeapon)
                    {
                        return false;
                    }
                    break;
                case SkillFamily.ARMOR:
                    if (armor == null || armor.Value != skillDef.FamilyArmor)
                    {
                        return false;
                    }
                    break;
            }
            return true;
        }

        public static bool IsSkillValidForCharacter(ACCharacter cha, SkillDefinition skillDef)
        {
            if (!IsSkillFamilyValidForCharacter(cha.Armor, cha.Weapon, skillDef))
            {
                return false;
            }
            // A character without a belt is checked on family only; with a belt, the skill must
            // also be known to it, and a null known level counts as unknown.
            if (cha.SkillBelt != null && cha.SkillBelt.GetKnownSkillLevel(skillDef.Id) == null)
            {
                return false;
            }
            return true;
        }

        public static void TryToAddOrphanSkills(Entity e, ACCharacter cha, Balancing balancing)
        {
            SkillBelt skillBelt = cha.SkillBelt;
            SkillDefinitions skillDefinitions = EntitySystem.BlackBoard.GetSkillDefinitions();
            if (balancing.SkillsOrphan != null)
            {
                foreach (int skillId in balancing.SkillsOrphan)
                {
                    // Each orphan id is looked up and offered with the balancing's initial orphan
                    // point count, and the belt chooses the slot.
                    skillBelt.TryToAddSkillWithLevelAtFittingSlot(skillDefinitions.FindById(skillId), balancing.SkillsInitialSkillPointsOrphan);
                }
            }
        }

        public static void SetSkillBarFromSetup(Entity entity, ACCharacter cha, SkillBarSetup setup, ASItems items, Balancing balancing)
        {
            // Changing either armor or weapon counts as a class switch and reports that
            // opportunity once, before the new values are stored.
            if (cha.Armor != setup.Armor || cha.Weapon != setup.Weapon)
            {
                ASOpportunity.NotifySolved(entity, balancing.OpportunityTriggerSwitchClass);
            }
            cha.Armor = setup.Armor;
            cha.Weapon = setup.Weapon;
            // Runs after the new armor and weapon are stored, so it and the following effect
            // update work on the new values.
            items.DeEquipInvalid(entity, cha);
            items._UpdateEffectsCausedByItemsOnEntity(entity.UniqueId);
            SkillBelt skillBelt = cha.SkillBelt;
            // Clearing all slots first means slots past setup.SlotCount end up empty rather than
            // keeping their old skills.
            foreach (SkillCastStatus skillCastStatus in skillBelt.Skills)
            {
                skillCastStatus.Clear();
            }
            for (int slotIdx = 0; slotIdx < setup.SlotCount; ++slotIdx)
            {
                UKTuple<int, int> skillIdPoints = setup.GetSlotSkillIdSkillPoints(slotIdx);
                skillBelt.SetSkillAndLevelAt(slotIdx, skillIdPoints.a, skillIdPoints.b);
            }
            // Orphan skills go in last, after the setup's slots are written.
            TryToAddOrphanSkills(entity, cha, balancing);
        }

        public static void TryToSetSkillPoints(SkillDefinitions skillDefs, int trainerLevel, Entity e, ACCharacter cha, ACExperience exp, Dictionary<int, int> skillIdPointMap, double gameTime, Balancing balancing)
        {
            // The checks run in order, and any failure logs a warning and returns with the belt
            // unchanged. The number of distinct skills may not exceed the smaller of the belt's
            // slot count and the balancing cap; with 8 slots and a cap of 6, at most 6 entries
            // pass.
            if (cha.SkillBelt == null || cha.SkillBelt.Skills == null)
            {
                if(log.IsWarnEnabled)
                {
                    log.WarnFormat("failed, no skill belt");
                }
                return;
            }
            else if (skillIdPointMap.Count > System.Math.Min(cha.SkillBelt.Skills.Count, balancing.MaxNumberOfSkillsToSpentPointsOn))
            {
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("failed, too many different skills");
                }
                return;
            }
            else if (SkillHelpers.IsAnySkillActive(cha.SkillBelt, gameTime))
            {
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("failed, atleast one active skill");
                }
                return;
            }

            // Validation finishes over the whole map before anything is written; a single invalid
            // skill, or one given more points than the trainer level and the per-skill maximum
            // allow, rejects the request.
            foreach (KeyValuePair<int, int> skill in skillIdPointMap)
            {
                SkillDefinition skillDef = skillDefs.FindById(skill.Key);
                // With trainer level 3 and MaxSkillPointsPerSkill 5, point values 0 to 3 pass and
                // 4 fails.
                if (skillDef == null || skill.Value < 0 || skill.Value > System.Math.Min(trainerLevel, balancing.MaxSkillPointsPerSkill) || !IsSkillValidForCharacter(cha, skillDef))
                {
                    if (log.IsWarnEnabled)
                    {
                        log.WarnFormat("failed, invalid skill {1} for character {0}", cha, skillDef);
                    }
                    return;
                }
            }

            foreach (KeyValuePair<int, int> skill in skillIdPointMap)
            {
                // No null check is needed here, because the previous loop already rejected unknown
                // ids.
                SkillDefinition skillDef = skillDefs.FindById(skill.Key);
                // Any requested skill whose required character level is above the character's
                // level rejects the whole request.
                if (skillDef.RequiredCharacterLevel > exp.Level)
                {
                    if (log.IsWarnEnabled)
                    {
                        log.WarnFormat("failed, character level requirement not met for character {0}", cha);
                    }

                    return;
                }
            }

            foreach (KeyValuePair<int, int> skill in skillIdPointMap)
            {
                SkillDefinition skillDef = skillDefs.FindById(skill.Key);
                if (skillDef.RequiredCharacterLevel > exp.Level)
                {
                    if (log.IsWarnEnabled)
                    {
                      log.WarnFormat("failed, character level requirement not met for character {0}", cha);
                    }

                    return;
                }
            }

            // The sum of all requested points is compared with the character's available points;
            // e.g. 3 + 2 = 5 fails when only 4 are available.
            int requestedPoints = 0;
            foreach (KeyValuePair<int, int> skill in skillIdPointMap)
            { 
                requestedPoints += skill.Value;
            }
            if (requestedPoints > exp.SkillPointsAvailable)
            {
                if (log.IsWarnEnabled)
                {
                  log.WarnFormat("failed, invalid amount of spent points for character {0}", cha);
                }
                return;
            }

            SkillBelt belt = cha.SkillBelt;

            // Every slot is cleared, so skills that are not in the map are dropped from the belt.
            foreach (SkillCastStatus skillCastStatus in belt.Skills)
            {
                skillCastStatus.Clear();
            }

            int index = 0;
            // Entries fill slots 0, 1, 2 and on in the dictionary's enumeration order; the earlier
            // count check keeps the index within the belt's slot count.
            foreach(KeyValuePair<int, int> skill in skillIdPointMap)
            {
                belt.SetSkillAndLevelAt(index, skill.Key, skill.Value);
                ++index;
            }

            // The learn-skill opportunity is reported only after the new points are written, and
            // the orphan skills are then added.
            ASOpportunity.NotifySolved(e, balancing.OpportunityTriggerLearnSkill);
            TryToAddOrphanSkills(e, cha, balancing);
        }

        public static void ClearInvalidSkillsFromSkillBelt(Entity entity, ACCharacter cha)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("clear invalid skills for {0} {1}", entity, cha);
            }
            SkillDefinitions skillDefs = EntitySystem.BlackBoard.GetSkillDefinitions();

            // Slots whose id has no definition are left as they are; the others are cleared when
            // the skill no longer fits the character or the slot's CanTake rejects the definition.
            foreach (SkillCastStatus skillCastStatus in cha.SkillBelt.Skills)
            {
                SkillDefinition def = skillDefs.FindById(skillCastStatus.Id);
                if (def != null)
                {
                    if (!IsSkillValidForCharacter(cha, def) || !skillCastStatus.CanTake(def))
                    {
                        skillCastStatus.Clear();
                    }
                }
            }
        }
	}
}
