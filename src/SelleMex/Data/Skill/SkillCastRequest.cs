/*
 * Protobuf-serialized cast data. It holds the skill definition id, the cast time already passed,
 * and a target made of a position, a unique entity id and a self flag. PopupSource is a separate
 * plain enum.
 */
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data.Skill
{
    public enum PopupSource
    {
        SKILL,
        SCRIPT
    }

    [ProtoContract] 
    public struct SkillCastRequest
    {
        [ProtoMember(1)]
        public int SkillDefinitionId;
        [ProtoMember(2)]
        public float InitialPassedCastTime;
        /// <summary>
        /// Because SkillTargetInfo is itself a ProtoContract, it serializes as a nested message
        /// under tag 3.
        /// </summary>
        [ProtoMember(3)]
        public SkillTargetInfo InitialTarget;
    }

    [ProtoContract]
    public struct SkillTargetInfo
    {
        [ProtoMember(1)]
        public Vec2 Position;
        [ProtoMember(2)]
        public long UniqueEntityId;
        [ProtoMember(3)]
        public bool IsSelf;
    }
}
