/*
 * Stores skill instances by id and issues random unused ids. AssignAndSetId creates the map on
 * first use, takes an id from FindFreeId, writes it into the instance and stores it. Lookups and
 * removal treat a null map as empty.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace SelleMex.Game.Skills
{
	[ProtoContract]
	public class SkillInstances
	{
		[ProtoMember(1, OverwriteList = true)]
		public Dictionary<int, SkillInstance> SkillInstanceMap;

		public int FindFreeId()
		{
			int candidate = 0;
			for (int attempt = 0; attempt < 10000; attempt++)
			{
				// The int overload excludes the upper bound, so ids range from 1 to Int32.MaxValue
				// - 1 and zero is never issued.
				candidate = UnityEngine.Random.Range(1, Int32.MaxValue);
				if (!SkillInstanceMap.ContainsKey(candidate))
				{
					return candidate;
				}
			}

			throw new Exception("could not find a free skill instance id!!!!");
		}

		public SkillInstance FindById(int id)
		{
			if (SkillInstanceMap == null)
			{
				return null;
			}
			SkillInstance result = null;
			SkillInstanceMap.TryGetValue(id, out result);
			return result;
		}

		public void RemoveById(int id)
		{
			if (SkillInstanceMap == null)
			{
				return;
			}
			SkillInstanceMap.Remove(id);
		}

		public SkillInstance AssignAndSetId(SkillInstance si)
		{
			if (SkillInstanceMap == null)
			{
				SkillInstanceMap = new Dictionary<int, SkillInstance>();
			}
			int id = FindFreeId();
			si.Id = id;
			SkillInstanceMap[id] = si;
			return si;
		}
	}
}
