/*
 * Component holding utility AI settings: a serialized skill priority list, combat and cast ranges
 * and a behavior name, plus in-memory action executors and attack and healing target entities.
 * CreatePostProcess fills a null or empty priority list with every skill id from the blackboard's
 * skill definitions, in definition order.
 */
using System.Collections.Generic;
using System.Linq;
using Artemis.Attributes;
using IniParser.Model;
using ProtoBuf;
using SelleMex.Data;
using Artemis;
using Artemis.System;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACUtilityAi : ComponentSerializable
	{
		public void CreatePostProcess(EntityWorld world, Entity e, ACUtilityAi uti, SectionData section)
		{
			// Checks and writes the uti argument rather than this; an empty list is treated the
			// same as null.
			if (uti.PrioSkillIds == null || uti.PrioSkillIds.Count == 0)
			{
				SkillDefinitions skillDefinitions = EntitySystem.BlackBoard.GetSkillDefinitions();
				uti.PrioSkillIds = (from it in skillDefinitions.Definitions
				select it.Id).ToList<int>();
			}
		}

		public List<ASUtilityAi.ActionListExecutor> ActionListExecutors;

		public Entity AttackTargetEntity;

		public Entity HealingTargetEntity;

		/// <summary>
		/// OverwriteList makes protobuf-net replace any existing list when reading instead of
		/// appending to it.
		/// </summary>
		[ProtoMember(1, OverwriteList = true)]
		public List<int> PrioSkillIds;

		[ProtoMember(2)]
		public float CombatRange;

		[ProtoMember(3)]
		public float CastRange;

		[ProtoMember(4)]
		public string Behavior;
	}
