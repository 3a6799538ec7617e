/*
 * Holds the serialized array of all skill definitions and finds entries in it by linear search.
 */
using System.Collections.Generic;
using SelleMex.Data.Core;
using ProtoBuf;
using log4net;

namespace SelleMex.Data
{
	[ProtoContract]
	public class SkillDefinitions
	{
		[ProtoMember(1, OverwriteList = true)]
		public SkillDefinition[] Definitions;

		/// <summary>
		/// The first match in array order wins. Returns null when nothing matches or the array is
		/// missing.
		/// </summary>
		public SkillDefinition FindById(int skillId)
		{
			if (Definitions != null) {
				foreach (SkillDefinition skillDef in Definitions) {
					if (skillDef.Id == skillId) {
						return skillDef;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Evaluated lazily, as the result is enumerated. A null tag yields nothing.
		/// </summary>
		public IEnumerable<SkillDefinition> EnumByTag(string tag)
		{
			if (Definitions != null) {
				foreach (SkillDefinition skillDef in Definitions) {
					if (skillDef.ContainsTag(tag)) {
						yield return skillDef;
					}
				}
			}
		}

		/// <summary>
		/// Matches the numeric id as text or the ini id, and returns the first definition that fits
		/// either.
		/// </summary>
		public SkillDefinition FindByReadableId(string id)
		{
			if (Definitions != null) {
				foreach (SkillDefinition skillDef in Definitions) {
					if (skillDef.Id.ToString() == id || skillDef.IniFileId == id) {
						return skillDef;
					}
				}
			}
			return null;
		}
	}
}
