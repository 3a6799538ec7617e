/*
 * Protobuf message carrying a level, a percentage figure and six integer changes to skill slot and
 * skill level limits; ToString prints only the level and the percentage.
 */
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public class LevelUpInfo
    {
        [ProtoMember(1)]
        public int Level;
        [ProtoMember(2)]
        public float PlayerPercentLowerThanMe;
        [ProtoMember(3)]
        public int MaxActiveSkillSlotsChange;
        [ProtoMember(4)]
        public int MaxNumberOfKnownSkillsChange;
        [ProtoMember(5)]
        public int MaxPerSkillLevelsChange;
        [ProtoMember(6)]
        public int MaxActiveWeaponSkillSlotsChange;
        [ProtoMember(7)]
        public int MaxActiveArmorSkillSlotsChange;
        [ProtoMember(8)]
        public int MaxTotalSkillLevelsChange;

        public override string ToString()
        {
            return string.Format("[LevelUpInfo Level={0} PlayerPercentLowerThanMe={1}]", Level, PlayerPercentLowerThanMe);
        }
    }
}
