/*
 * Stores skill slot lists in a protobuf-serialized dictionary with string keys. Lists are saved
 * and read for each weapon and armor pair through DefaultKey, and CustomKey builds keys for named
 * entries.
 */
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using SelleMex.Data.Skill;

namespace SelleMex.Data.Skill {
    [ProtoContract]
    public class StoredSkillBarSetups {
        [ProtoMember(1, OverwriteList = true)]
        public Dictionary<string, List<int>> NameSkillDefinitionIdSlotsMap;

        public string DefaultKey(WeaponType weapon, ArmorType armor) {
            // Keys use the enums' integer values, so weapon 2 and armor 3 give "dw2a3". The "d"
            // prefix keeps these keys apart from CustomKey's "c" keys.
            return string.Format("dw{0}a{1}", (int)weapon, (int)armor);
        }

        public string CustomKey(string name) {
            return string.Format("c{0}", name);
        }

        public void SetSkillDefinitionIdSlots(WeaponType weapon, ArmorType armor, List<int> skillIds) {
            if (NameSkillDefinitionIdSlotsMap == null) {
                NameSkillDefinitionIdSlotsMap = new Dictionary<string, List<int>>();
            }
            // ToList stores a new list, so later changes to the caller's list do not change the
            // saved slots; a null skillIds throws.
            NameSkillDefinitionIdSlotsMap[DefaultKey(weapon, armor)] = skillIds.ToList();
        }

        public List<int> GetSkillDefinitionIdSlots(WeaponType weapon, ArmorType armor) {
            List<int> result = null;
            if (NameSkillDefinitionIdSlotsMap != null) {
                NameSkillDefinitionIdSlotsMap.TryGetValue(DefaultKey(weapon, armor), out result);
            }
            // Returns the stored list itself rather than a copy, or null when nothing is saved for
            // that pair.
            return result;
        }
    }
}
