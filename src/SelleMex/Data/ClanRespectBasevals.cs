/*
 * Holds per-group minimum and maximum float maps for protobuf-net, with lookups that read a
 * missing map or group as 0.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class ClanRespectBasevals
	{
		[ProtoMember(1, OverwriteList = true)]
		public Dictionary<string, float> GroupMinMap;

		[ProtoMember(2, OverwriteList = true)]
        public Dictionary<string, float> GroupMaxMap;

		public IEnumerable<string> EnumGroups()
		{
			// Groups come from GroupMinMap only; a key present just in GroupMaxMap is never
			// listed, and a null map yields nothing.
			if(GroupMinMap == null)
			{
				yield break;
			}
			foreach(string s in GroupMinMap.Keys)
			{
				yield return s;
			}
		}

		public bool HasValue(string group)
		{
			if(string.IsNullOrEmpty(group))
			{
				return false;
			}
			if(GroupMinMap == null)
			{
				return false;
			}
			return GroupMinMap.ContainsKey(group);
		}

		/// <summary>
		/// A null map or missing key returns 0, indistinguishable from a stored 0; a null group
		/// throws from ContainsKey when the map exists, which HasValue guards against.
		/// </summary>
		private float Get(Dictionary<string, float> map, string group)
		{
			if(map == null)
			{
				return 0f;
			}
			if(map.ContainsKey(group))
			{
				return map[group];
			}
			return 0f;
		}

		public float GetMin(string group)
		{
			return Get(GroupMinMap, group);
		}

		public float GetMax(string group)
		{
			return Get(GroupMaxMap, group);
		}
	}
}
