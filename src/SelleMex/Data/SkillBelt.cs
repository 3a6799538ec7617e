/*
 * Holds a character's skill slots and a record of which skills are known at what level, both
 * serialized with protobuf. Slots are SkillCastStatus entries reached by index or by skill id.
 * TryToAddSkillWithLevelAtFittingSlot puts a definition into a slot, and AddActiveSkillsToKnown
 * copies what is slotted into the known-level map. That map is created lazily by
 * SetKnownSkillLevel, so every reader treats a null map as empty.
 */
using System;
using System.Collections.Generic;
using log4net;
using ProtoBuf;
using System.Linq;

namespace SelleMex.Data
{
	[ProtoContract]
	public class SkillBelt
	{
		/// <summary>
		/// Each entry is one slot, and a slot whose Id is zero or less counts as empty.
		/// OverwriteList makes deserializing into an existing belt replace the list rather than
		/// append to it.
		/// </summary>
		[ProtoMember(1, OverwriteList = true)]
		public List<SkillCastStatus> Skills;

		[ProtoMember(2, OverwriteList = true)]
		public Dictionary<int, int> KnownSkillDefIdLevelMap;

		/// <summary>
		/// These limit values are stored with the belt, but no method in this class reads them.
		/// </summary>
		[ProtoMember(3)]
		public int MaxNumberOfKnownSkills;

		[ProtoMember(4)]
		public int MaxTotalSkillLevels;

		[ProtoMember(5)]
		public int MaxPerSkillLevels;

		[ProtoMember(6)]
		public int MaxActiveSkillSlots;

		[ProtoMember(7)]
		public int MaxActiveArmorSkillSlots;

		[ProtoMember(8)]
		public int MaxActiveWeaponSkillSlots;

		[ProtoMember(9, OverwriteList = true)]
		public Dictionary<int, int> SkillDefIdSkillLevelsMap;

		private static readonly ILog log = LogManager.GetLogger(typeof(SkillBelt));


		public int NumberOfKnownSkills
		{
			get
			{
				if (KnownSkillDefIdLevelMap == null)
				{
					return 0;
				}
				return KnownSkillDefIdLevelMap.Count;
			}
		}



		public override string ToString ()
		{
			return string.Format ("[SkillBelt Skills={0}]", (Skills != null ? Skills.Count : 0));
		}

		/// <summary>
		/// Requires Skills to be non-null. Returns the first matching slot or -1. Because Clear
		/// sets Id to -1, searching for -1 finds the first cleared slot.
		/// </summary>
		public int FindIndexOfId(int skillId)
		{
			for (int i = 0; i < Skills.Count; i++) {
				if (skillId == Skills [i].Id) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// A null list, or an index outside 0..Count-1, is ignored without error.
		/// </summary>
		public void ClearSkillAt (int nr)
		{
			if (Skills != null && nr >= 0 && nr < Skills.Count) {
				Skills [nr].Clear ();
			}
		}

		/// <summary>
		/// Resets every slot but keeps the list length and each slot's TagRequired, so slot
		/// restrictions survive.
		/// </summary>
		public void Clear ()
		{
			if (Skills != null) {
				foreach (var skill in Skills) {
					skill.Clear ();
				}
			}
		}

		public SkillCastStatus FindWithId(int skillId)
		{
			foreach (SkillCastStatus skill in Skills) 
			{
				if (skill.Id == skillId) {
					return skill;
				}
			}
			return null;
		}

		/// <summary>
		/// Builds one slot per id, in argument order, with no tag requirement. With no ids the belt
		/// gets an empty list.
		/// </summary>
		public static SkillBelt CreateWithIds(params int[] ids)
		{
			var result = new SkillBelt { Skills = new List<SkillCastStatus>() };
			foreach (var id in ids) {
				result.Skills.Add(new SkillCastStatus { Id = id } );
			}
			return result;
		}

		/// <summary>
		/// Only Id and SkillPointsSpent change; cast timings and the tag requirement stay as they
		/// were.
		/// </summary>
		public void SetSkillAndLevelAt(int nr, int skillId, int skillLevel)
		{
			if (Skills != null && nr >= 0 && nr < Skills.Count) {
				Skills [nr].Id = skillId;
				Skills [nr].SkillPointsSpent = skillLevel;
			}
		}

		/// <summary>
		/// Takes the slot that already holds this skill, else the first slot that accepts its tag, so
		/// an already-slotted skill may be overwritten at a new level.
		/// </summary>
		public bool TryToAddSkillWithLevelAtFittingSlot(SkillDefinition skillDef, int skillLevel)
		{
			if (Skills != null) {
				int existing = FindIndexOfId (skillDef.Id);
				if (existing >= 0) {
					Skills [existing].SkillPointsSpent = skillLevel;
					return true;
				}
				// The id was not found above, so CanTake can only succeed here for an empty slot
				// whose tag requirement the definition meets.
				for (int i = 0; i < Skills.Count; i++) {
					if (Skills [i].CanTake (skillDef)) {
						Skills [i].Id = skillDef.Id;
						Skills [i].SkillPointsSpent = skillLevel;
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns null both when the map is missing and when the id is absent, so an unknown skill
		/// differs from one known at level 0.
		/// </summary>
		public int? GetKnownSkillLevel(int skillId)
		{
			if (KnownSkillDefIdLevelMap == null) {
				return null;
			}
			int result = 0;
			if (KnownSkillDefIdLevelMap.TryGetValue(skillId, out result)) {
				return result;
			}
			return null;
		}

		public void SetKnownSkillLevel(int skillId, int level)
		{
			if (KnownSkillDefIdLevelMap == null) {
				KnownSkillDefIdLevelMap = new Dictionary<int, int> ();
			}
			KnownSkillDefIdLevelMap [skillId] = level;
		}

		public void RemoveKnownSkill(int skillId)
		{
			if (KnownSkillDefIdLevelMap == null) {
				return;
			}
			if (KnownSkillDefIdLevelMap.ContainsKey (skillId)) {
				KnownSkillDefIdLevelMap.Remove (skillId);
			}
		}

		/// <summary>
		/// Counts entries in defs, not map entries. A definition of the armor family with this
		/// armor type counts when its id is known, and one listed twice in defs counts twice.
		/// </summary>
		public int CountKnownSkillsOfArmorFamily(ArmorType armor, SkillDefinition[] defs)
		{
			if (KnownSkillDefIdLevelMap == null) {
				return 0;
			}
			return defs.Count(it => it.Family == SkillFamily.ARMOR && it.FamilyArmor == armor && KnownSkillDefIdLevelMap.ContainsKey(it.Id));
		}

		public int CountKnownSkillsOfWeaponFamily(WeaponType weapon, SkillDefinition[] defs)
		{
			if (KnownSkillDefIdLevelMap == null) {
				return 0;
			}
			return defs.Count(it => it.Family == SkillFamily.WEAPON && it.FamilyWeapon == weapon && KnownSkillDefIdLevelMap.ContainsKey(it.Id));
		}

		/// <summary>
		/// Raises levels but never lowers them. For each non-empty slot whose definition is not
		/// hidden, the known level becomes level if the skill was unknown or lower. For example,
		/// known 2 with level 3 becomes 3, while known 5 stays 5.
		/// </summary>
		public void AddActiveSkillsToKnown(int level, SkillDefinitions skillDefs)
		{
			if (Skills != null) {
				foreach (var skill in Skills) {
					if (skill.Id > 0 && !skillDefs.FindById(skill.Id).IsHidden) {
						var existingLevel = GetKnownSkillLevel(skill.Id);
						if (existingLevel == null || existingLevel.Value < level) 
						{
							if (log.IsInfoEnabled) {
								log.InfoFormat ("{0} learns skilldefid {1} with level {2} from active skills", ToString(), skill.Id, level);
							}
							SetKnownSkillLevel (skill.Id, level);
						}
					}
				}
			}
		}
	}
}
