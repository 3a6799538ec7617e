/*
 * Holds the serializable state of one skill in use, tying a caster's unique id and a skill
 * definition id to its own scripting context. Both constructors give it a fresh context. Id stays
 * zero until SkillInstances.AssignAndSetId sets it.
 */
using System.Collections.Generic;
using ProtoBuf;
using SelleMex.Data;
using Artemis;
using SelleMex.Data.Scripting;
using SelleMex.Data.Skill;

namespace SelleMex.Game.Skills
{
	[ProtoContract]
	public class SkillInstance
	{
		[ProtoMember(1)]
		public long CasterUniqueId;

		[ProtoMember(2)]
		public int SkillPoints;

		[ProtoMember(3)]
		public SelleMex.Data.Scripting.Context Context;

		[ProtoMember(4)]
		public int Id;

		[ProtoMember(5)]
		public double TimeCreated;

		/// <summary>
		/// Has no ProtoMember attribute, so it is not kept across serialization.
		/// </summary>
		public double TmpLastCleanupCheck;

		// Identifies which slot of SkillDefinition nature the skill is bound to
		[ProtoMember(6)]
		public int SkillDefinitionId;

		[ProtoMember(7)]
		public SkillPopupAndContext ActivePopupContext;

		[ProtoMember(8)]
		public int Dimension;

		[ProtoMember(9)]
		public List<long> EntityUidsPreventingCleanup;

		public SkillInstance()
		{
			Context = new SelleMex.Data.Scripting.Context();
		}

		public SkillInstance(int skillDefId, Entity caster, int skillPoints)
		{
			this.SkillDefinitionId = skillDefId;
			this.CasterUniqueId = caster.UniqueId;
			this.SkillPoints = skillPoints;
			Context = new SelleMex.Data.Scripting.Context();
		}

        public SkillDefinition GetDefinition(Dictionary<int, SkillDefinition> definitionMap)
        {
            // Throws KeyNotFoundException if the definition id is not in the map.
            return definitionMap[SkillDefinitionId];
        }

        public void AddEntityPreventingCleanup(Entity e)
        {
            if (e != null)
            {
                // The list is created lazily, so it stays null until the first non-null entity is
                // added. Duplicate ids are not filtered.
                if (EntityUidsPreventingCleanup == null)
                {
                    EntityUidsPreventingCleanup = new List<long>();
                }
                EntityUidsPreventingCleanup.Add(e.UniqueId);
            }
        }
	}
}
