/*
 * Holds stat changes keyed by armor type and by weapon type. Each lookup returns null when its map
 * is null or has no entry for the key.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public class EmptyCharacterStats
    {
        [ProtoMember(1, OverwriteList = true)]
        public Dictionary<ArmorType, CharacterStatsChanges> ArmorMap;
        [ProtoMember(2, OverwriteList = true)]
        public Dictionary<WeaponType, CharacterStatsChanges> WeaponMap;

        public CharacterStatsChanges FindByArmor(ArmorType armor)
        {
            CharacterStatsChanges result = null;
            // When ArmorMap is null, the ?. skips TryGetValue and result stays null.
            ArmorMap?.TryGetValue(armor, out result);
            return result;
        }

        public CharacterStatsChanges FindByWeapon(WeaponType weapon)
        {
            CharacterStatsChanges result = null;
            WeaponMap?.TryGetValue(weapon, out result);
            return result;
        }
    }
}
