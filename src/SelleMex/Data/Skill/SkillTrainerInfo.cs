/*
 * Protobuf record linking a skill id to a required character level and a minimum and maximum skill
 * point count.
 */
using ESM;
using ProtoBuf;
using SelleMex.Data.Skill;

namespace SelleMex.Data.Skill {
    [ProtoContract]
    public class SkillTrainerInfo {
        [ProtoMember(1)]
        public int SkillId;
        [ProtoMember(2)]
        public int RequiredCharacterLevel;
        [ProtoMember(3)]
        public int MinSkillPoints;
        [ProtoMember(4)]
        public int MaxSkillPoints;
    }
}
