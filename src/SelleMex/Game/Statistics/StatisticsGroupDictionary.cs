/*
 * Keeps one statistics record per id, serialized with protobuf, and answers ranking queries over
 * them. Get creates and stores a record on first request, so later queries include it. The ranking
 * methods sort ids by the value each record returns for a key, drop ids whose value is null, then
 * page through or search the sorted sequence.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelleMex.Game.Statistics
{
	[ProtoBuf.ProtoContract ()]
	public class StatisticsGroupDictionary : IStatisticsGroup
	{
		// key：id value：统计信息
		[ProtoBuf.ProtoMember (1, OverwriteList = true)]
		Dictionary<string, StatisticsDictionary> groupMap = new Dictionary<string, StatisticsDictionary> ();
		
		/// <summary>
		/// Returns the stored record, or stores and returns a new empty one, so asking for an
		/// unknown id adds it to the group.
		/// </summary>
		public IStatistics Get (string id)
		{
			StatisticsDictionary stat = null;
			if (groupMap.TryGetValue(id, out stat) == true) {
				return stat;
			}

			stat = new StatisticsDictionary ();
			groupMap[id] = stat;

			return stat;
		}

		#region implemented abstract members of IStatisticsGroup
		/// <summary>
		/// The index starts at offset, so each tuple holds the absolute rank: offset 10 with limit
		/// 5 yields ranks 10 through 14. The query runs lazily, on first enumeration.
		/// </summary>
		public IEnumerable<UKTuple<int, string, IStatistics>> EnumAsc (string key, int limit, int offset, System.Func<string, float?, bool> whereFilter = null)
		{
			int index = offset;
			var enumerator = (from it in groupMap
				where it.Value.Get(key).HasValue
				where whereFilter == null || whereFilter(it.Key, it.Value.Get(key))
				orderby it.Value.Get(key) ascending
				select it).Skip (offset).Take (limit).GetEnumerator ();
			while (enumerator.MoveNext()) {
				yield return new UKTuple<int, string, IStatistics> (index ++, enumerator.Current.Key,  enumerator.Current.Value);
			}

		}

		public IEnumerable<UKTuple<int, string, IStatistics>> EnumDesc (string key, int limit, int offset, System.Func<string, float?, bool> whereFilter = null)
		{
			int index = offset;
			var enumerator = (from it in groupMap where it.Value.Get(key).HasValue
				where whereFilter == null || whereFilter(it.Key, it.Value.Get(key))
				orderby it.Value.Get(key) descending
				select it).Skip (offset).Take (limit).GetEnumerator ();
			while (enumerator.MoveNext()) {
				yield return new UKTuple<int, string, IStatistics> (index ++, enumerator.Current.Key,  enumerator.Current.Value);
			}
		}

		/// <summary>
		/// Zero-based position of id among ids that have a value for key. Returns null if id is
		/// absent or has no value. The whole group is sorted on each call.
		/// </summary>
		public int? GetIndexAsc (string key, string id)
		{
			int index = 0;
			var enumerator = (from it in groupMap where it.Value.Get(key).HasValue
				orderby it.Value.Get(key) ascending
				select it).GetEnumerator ();
			while (enumerator.MoveNext()) {
				if (enumerator.Current.Key == id) {
					return index;
				}
				index ++;
			}
			return null;
		}
		public int? GetIndexDesc (string key, string id)
		{
			int index = 0;
			var enumerator = (from it in groupMap where it.Value.Get(key).HasValue
				orderby it.Value.Get(key) descending
				select it).GetEnumerator ();
			while (enumerator.MoveNext()) {
				if (enumerator.Current.Key == id) {
					return index;
				}
				index ++;
			}
			return null;
		}

		/// <summary>
		/// Counts the same ids that the ranking methods order.
		/// </summary>
		public int Count (string key)
		{
			return (from it in groupMap where it.Value.Get(key).HasValue select it).Count();
		}

		public IEnumerable<string> EnumIds ()
		{
			if (groupMap != null) {
				foreach (var it in groupMap) {
					yield return it.Key;
				}
			}
		}
		#endregion
	}
}
