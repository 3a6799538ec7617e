namespace SelleMex.Data
{
    /// <summary>
    /// Per-level limits table; not a protobuf contract, so it is never sent over the wire by this
    /// serializer.
    /// </summary>
    public class Progression
    {
        public struct PerLevel
        {
            public int Level ;
            public float XpNeeded;
            public float BindPoints;

            public int MaxNumberOfKnownSkills;             //maximum number of all skills combined. can be a skill and 10 levels of the same skill. this applies to both skill slots and all the unused skills a player has.
            public int MaxTotalSkillPoints;                //maximum all skill points. spread out over all skills, i.e. 10 levels of one skill and 7 levels of another skill would be 17 skill points. bind points have kind of a similar effect.  
            public int MaxPerSkillPoints;                  //maximum per skill points. i.e. 6 levels of fireball and 5 levels of electricity are 5 skill points max.
            public int MaxActiveSkillSlots;                //maximum slotted or active skills.
            public int MaxActiveWeaponSkillSlots;          //maximum number of active weapon skills
            public int MaxActiveArmorSkillSlots;           //maximum number of active armor skills

        }

        public int MaxLevel;
        public int MinLevel;
        public PerLevel[] PerLevels;

        /// <summary>
        /// PerLevels must be dense, from MinLevel on. With MinLevel 1, level 1 is index 0, and a
        /// level outside the table throws IndexOutOfRangeException.
        /// </summary>
        public PerLevel GetByLevel(int level)
        {
            return PerLevels[level - MinLevel];
        }
    }
}
