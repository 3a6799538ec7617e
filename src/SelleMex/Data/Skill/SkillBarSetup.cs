using System.Collections.Generic;
using System.Linq;
using Artemis;
using ProtoBuf;
using SelleMex.Data.Skill;
using SelleMex.Utils;
using UnityEngine;

namespace SelleMex.Data.Skill {
    /// <summary>
    /// Holds two parallel lists indexed by slot: index i of SkillDefinitionIdSlots pairs with index
    /// i of SkillPointSlots, so every method that changes a slot writes both lists. With
    /// OverwriteList, deserialization replaces each list instead of appending to it.
    /// </summary>
    [ProtoContract]
    public class SkillBarSetup {
        /// <summary>
        /// Weapon type
        /// </summary>
        [ProtoMember(1)]
        public WeaponType Weapon;
        /// <summary>
        /// Armor equipped
        /// </summary>
        [ProtoMember(2)]
        public ArmorType Armor;
        /// <summary>
        /// List of skill ids. Unassigned slots have "0" here.
        /// </summary>
        [ProtoMember(3, OverwriteList = true)]
        public List<int> SkillDefinitionIdSlots;
        /// <summary>
        /// List of slots that each contain the skill point count. Unassigned slots have "0" here.
        /// </summary>
        [ProtoMember(4, OverwriteList = true)]
        public List<int> SkillPointSlots;

        /// <summary>
        /// Calculates total skill points spent in slots (skill may be lower than expected if skill is removed from belt)
        /// </summary>
        public int TotalSkillPoints() {
            // A null list means there are no slots, so the result is 0 rather than an exception.
            if (SkillPointSlots == null || SkillDefinitionIdSlots == null) {
                return 0;
            }
            int total = 0;
            // The loop runs over the id list but reads the points list at the same index, so the
            // two lists must have the same length.
            for (int index = 0; index < SkillDefinitionIdSlots.Count; index += 1) {
                // Points left in an empty slot are not counted. For example, ids [5,0,7] with
                // points [3,2,4] give a total of 7.
                if (SkillDefinitionIdSlots[index] > 0) {
                    total += SkillPointSlots[index];
                }
            }
            return total;
        }

        /// <summary>
        /// Counts how many skill slots are assigned to a skill armor family
        /// </summary>
        public int CountOf(ArmorType armor, SkillDefinitions skillDefs) {
            if (SkillPointSlots == null || SkillDefinitionIdSlots == null) {
                return 0;
            }
            // Every assigned id must resolve in skillDefs, because the result of FindById is used
            // without a null check.
            return SkillDefinitionIdSlots.Count(id => id > 0 && skillDefs.FindById(id).Family == SkillFamily.ARMOR && skillDefs.FindById(id).FamilyArmor == armor);
        }

        /// <summary>
        /// Counts how many skill slots are assigned to a skill weapon family
        /// </summary>
        public int CountOf(WeaponType weapon, SkillDefinitions skillDefs) {
            if (SkillPointSlots == null || SkillDefinitionIdSlots == null) {
                return 0;
            }
            return SkillDefinitionIdSlots.Count(id => id > 0 && skillDefs.FindById(id).Family == SkillFamily.WEAPON && skillDefs.FindById(id).FamilyWeapon == weapon);
        }

        /// <summary>
        /// Counts how many skill slots are assigned to a skill family
        /// </summary>
        public int CountOf(SkillFamily family, SkillDefinitions skillDefs) {
            if (SkillPointSlots == null || SkillDefinitionIdSlots == null) {
                return 0;
            }
            return SkillDefinitionIdSlots.Count(id => id > 0 && skillDefs.FindById(id).Family == family);
        }
        
        /// <summary>
        /// Empties the skillbar, creating as many slots as requested.
        /// </summary>
        public void Clear(int slots) {
            // Both lists are replaced with new instances, so a caller holding a reference to an
            // old list no longer sees changes to the bar.
            SkillDefinitionIdSlots = new List<int>(slots);
            SkillPointSlots = new List<int>(slots);
            for (int i = 0; i < slots; i += 1 ) {
                SkillDefinitionIdSlots.Add(0);
                SkillPointSlots.Add(0);
            }
        }

        /// <summary>
        /// Changes weapon and armor and if changed, resets slots that require the old classes.
        /// </summary>
        public void SetWeaponArmor(WeaponType weapon, ArmorType armor, SkillDefinitions skillDefs) {
            // Both fields are assigned on every call, and the slots are then checked against the
            // new values even if nothing changed.
            Weapon = weapon;
            Armor = armor;
            for (int i = 0; i < SlotCount; i += 1) {
                var id = SkillDefinitionIdSlots[i];
                if (id > 0) {
                    var def = skillDefs.FindById(id);
                    // && binds tighter than ||. A slot is cleared when it holds an armour skill
                    // for other armour, or a weapon skill for another weapon. Skills of any other
                    // family are kept.
                    if (def.Family == SkillFamily.ARMOR && def.FamilyArmor != armor || def.Family == SkillFamily.WEAPON && def.FamilyWeapon != weapon) {
                        SkillDefinitionIdSlots[i] = 0;
                        SkillPointSlots[i] = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Clears all slots to "0" which are unknown in the belt.
        /// </summary>
        public void RefreshSlots(SkillBelt belt) {
            for (int i = 0; i < SlotCount; i += 1) {
                if (!belt.KnownSkillDefIdLevelMap.ContainsKey(SkillDefinitionIdSlots[i])) {
                    ClearSlot(i);
                }
            }
        }

        /// <summary>
        /// Sets a slot to a specific value. Skill point value may be outside of the usual range. Use 0 to clear a slot.
        /// </summary>
        public void SetSlot(int slot, int skillDefId, int skillPoints) {
            // There is no range check. The slot must be below SlotCount, or the list indexer
            // throws ArgumentOutOfRangeException.
            SkillDefinitionIdSlots[slot] = skillDefId;
            SkillPointSlots[slot] = skillPoints;
        }

        /// <summary>
        /// Clears a slot to 0
        /// </summary>
        public void ClearSlot(int slot) {
            SkillDefinitionIdSlots[slot] = 0;
            SkillPointSlots[slot] = 0;
        }

        /// <summary>
        /// Returns a slot entry as a tuple (skill id / skill points)
        /// </summary>
        public UKTuple<int, int> GetSlotSkillIdSkillPoints(int slot) {
            // a is the skill definition id and b is the skill points.
            return new UKTuple<int, int>(SkillDefinitionIdSlots[slot], SkillPointSlots[slot]);
        }

        /// <summary>
        /// Returns how many total slots exist
        /// </summary>
        public int SlotCount {
            get {
                if (SkillPointSlots == null || SkillDefinitionIdSlots == null) {
                    return 0;
                }
                // The count comes from the points list only, which assumes the id list has the
                // same length.
                return SkillPointSlots.Count;
            }            
        }

        /// <summary>
        /// Changes the amount of skill points placed into a slot
        /// </summary>
        public void SetSkillPointsInSlot(int slot, int skillPoints) {
            SkillPointSlots[slot] = skillPoints;
        }

        /// <summary>
        /// Returns a list of prices that may be payed or paid when switching into this setup.
        /// </summary>
        public Dictionary<string, int> CalculateCosts (
            ArmorType oldArmor,
            WeaponType oldWeapon,
            SkillBelt belt,
            SkillDefinitions defs,
            WeaponArmorThings weaponArmorThings
            ) {
            // Keys are cost names. Increment adds to an existing key, so weapon, armour and skill
            // costs with the same name end up summed into one entry.
            var costs = new Dictionary<string, int>();
            // calculate direct switching costs
            if (oldWeapon != Weapon) {
                // The switch cost is taken from the weapon or armour being switched to, not the
                // old one.
                var thing = weaponArmorThings.FindByEnum(Weapon);
                costs.Increment(thing.SwitchCosts);
            }
            if (oldArmor != Armor) {
                var thing = weaponArmorThings.FindByEnum(Armor);
                costs.Increment(thing.SwitchCosts);
            }
            // calculate skill costs
            for (int i = 0; i < SlotCount; i += 1) {
                var s = GetSlotSkillIdSkillPoints(i);
                var skillDefId = s.a;
                var skillDefPoints = s.b;
                if (skillDefId > 0) {
                    var alreadyKnownPoints = belt.GetKnownSkillLevel(skillDefId);
                    // Only points above the known level are charged, and an unknown skill counts
                    // as level 0. For example, 5 points with 3 known and a cost of 10 per point
                    // gives 2 * 10 = 20.
                    int pointsToAssign = Mathf.Max(skillDefPoints - (alreadyKnownPoints ?? 0), 0);
                    if (pointsToAssign > 0) {
                        var skillDefinition = defs.FindById(skillDefId);
                        if (skillDefinition != null) {
                            if (skillDefinition.SkillpointIncreaseCosts != null) {
                                foreach (var c in skillDefinition.SkillpointIncreaseCosts) {
                                    // Cost entries of zero or below are skipped.
                                    if (c.Value > 0) {
                                        costs.Increment(c.Key, c.Value * pointsToAssign);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return costs;
        }

        /// <summary>
        /// Returns true if this setup may be applied, and false if doing so would break the rules.
        /// Outputs an error message.
        /// </summary>
        public bool IsValid(out string error, int trainerLevel, SkillBelt belt, SkillDefinitions skillDefs) {
            if (belt == null || skillDefs == null || SkillDefinitionIdSlots == null || SkillDefinitionIdSlots == null) {
                error = Tr._("ERROR.MISSING_DATA");
                return false;
            }

            // ABILITY RULES:
            // 1. Max number of abilities can't be exceeded
            // 2. An ability may only appear once
            // 3. If an ability is not known it can't be assigned
            // 4. No more points can be assigned than the known level
            // 5. No more points can be assigned than max for trainer, considering assigned increases
            // 6. Max total number of levels can't be exceeded (SkillPointsMax)
            var numAbilities = SkillDefinitionIdSlots.Count(it => it > 0);
            // The slot-count limits are checked before any per-slot rule. An overfilled bar
            // therefore reports these errors first.
            var numWeaponAbilities = CountOf(SkillFamily.WEAPON, skillDefs);
            var numArmorAbilities = CountOf(SkillFamily.ARMOR, skillDefs);
            if (numWeaponAbilities > belt.MaxActiveWeaponSkillSlots) {
                error = Tr._("ERROR.TOO_MANY_WEAPON_ABILITIES");
                return false;
            }
            if (numArmorAbilities > belt.MaxActiveArmorSkillSlots) {
                error = Tr._("ERROR.TOO_MANY_ARMOR_ABILITIES");
                return false;
            }
            if (numAbilities > belt.MaxActiveSkillSlots) {
                error = Tr._("ERROR.TOO_MANY_ABILITIES");
                return false;
            }
            // The per-skill cap is the lower of the two limits. For example, trainer level 4 with
            // a belt maximum of 6 gives a cap of 4.
            var maxPoints = Mathf.Min(trainerLevel, belt.MaxPerSkillLevels);
            var totalSkillPoints = 0;
            for (int i = 0; i < SlotCount; i += 1) {
                var skillDefId = SkillDefinitionIdSlots[i];
                var skillDefPoints = SkillPointSlots[i];
                if (skillDefId > 0) {
                    // rule 2
                    if (SkillDefinitionIdSlots.Count(it => it == skillDefId) > 1) {
                        error = string.Format(Tr._("ERROR.DUPLICATE_ABILITY_IN_SLOT"), i);
                        return false;
                    }
                    // rule 3 / 4
                    var knownLevel = belt.GetKnownSkillLevel(skillDefId);
                    if (!knownLevel.HasValue) {
                        error = string.Format(Tr._("ERROR.UNKNOWN_ABILITY_IN_SLOT"), i);
                        return false;
                    } else {
                        // The total includes points up to the known level as well, so rule 6
                        // counts every assigned point.
                        totalSkillPoints += skillDefPoints;
                        var pointsToAssign = Mathf.Max(skillDefPoints - knownLevel.Value, 0);
                        // rule 5
                        if (pointsToAssign > 0 && skillDefPoints > maxPoints) {
                            error = string.Format(Tr._("ERROR.TOO_MANY_POINTS_FOR_ABILITY"), i);
                            return false;
                        }
                    }
                    // ability must match the equipped weapon / armor
                    var skillDef = skillDefs.FindById(skillDefId);
                    if (skillDef.Family == SkillFamily.ARMOR && Armor != skillDef.FamilyArmor) {
                        error = string.Format(Tr._("ERROR.INVALID_ARMOR_ABILITY"), i);
                        return false;
                    } else if (skillDef.Family == SkillFamily.WEAPON && Weapon != skillDef.FamilyWeapon) {
                        error = string.Format(Tr._("ERROR.INVALID_WEAPON_ABILITY"), i);
                        return false;
                    }
                    if (skillDef.Family == SkillFamily.UNDEFINED) {
                        error = string.Format(Tr._("ERROR.INVALID_ABILITY"), i);
                        return false;
                    }
                    // hidden abilities can't be assigned
                    if (skillDef.IsHidden) {
                        error = string.Format(Tr._("ERROR.INVALID_ABILITY"), i);
                        return false;
                    }
                }
            }
            // The total is checked after all slots, so any per-slot error takes precedence.
            if (totalSkillPoints > belt.MaxTotalSkillLevels) {
                error = Tr._("ERROR.TOO_MANY_POINTS_ASSIGNED");
                return false;
            }
            // error is null only when the setup is valid.
            error = null;
            return true;
        }
                
        /// <summary>
        /// Every slot holding the id is cleared, not just the first.
        /// </summary>
        public void RemoveSkillDefId(int skillDefinitionId) {
            for (int i = 0; i < SlotCount; i += 1) {
                if (SkillDefinitionIdSlots[i] == skillDefinitionId) {
                    SkillDefinitionIdSlots[i] = 0;
                    SkillPointSlots[i] = 0;
                }
            }            
        }

        /// <summary>
        /// Returns the first matching slot, or null if there is none. Passing 0 finds the first
        /// empty slot.
        /// </summary>
        public int? FindSlotOfSkillDefinitionId(int skillDefinitionId) {
            for (int i = 0; i < SlotCount; i += 1) {
                if (SkillDefinitionIdSlots[i] == skillDefinitionId) {
                    return i;
                }
            }
            return null;                        
        }

        /// <summary>
        /// Clears all slots with unknown skills
        /// </summary>
        public void RemoveUnknownSkills(SkillBelt belt) {
            if (SkillDefinitionIdSlots != null) {
                // The ids are copied into a snapshot because RemoveSkillDefId changes the slot
                // list while the loop runs.
                var currentSkillIds = SkillDefinitionIdSlots.Where(id => id > 0).ToList();
                foreach (var skillId in currentSkillIds) {
                    var points = belt.GetKnownSkillLevel(skillId);
                    if (!points.HasValue) {
                        RemoveSkillDefId(skillId);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true if a skill id is contained in this setup
        /// </summary>
        public bool HasSkillId(int skillId) {
            // Passing 0 reports whether any slot is empty.
            return SkillDefinitionIdSlots != null && SkillDefinitionIdSlots.Contains(skillId);
        }


    }
}
