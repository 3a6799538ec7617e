/*
 * Contracts for keyed float statistics. One IStatistics holds values per key, and a group maps
 * string ids to them and ranks ids by a key in ascending or descending order. Ranking supports
 * limit, offset and an optional filter.
 */
using System.Collections.Generic;

namespace SelleMex.Game.Statistics {
	public interface IStatistics {
		void Inc(string key, float value);
		void Dec(string key, float value);
		void Set(string key, float value);
		float? Get(string key);
		IEnumerable<UKTuple<string, float>> Enum();
	}

	public interface IStatisticsGroup {
		IStatistics Get(string id);
		IEnumerable<UKTuple<int, string, IStatistics>> EnumAsc(string key, int limit, int offset, global::System.Func<string, float?, bool> whereFilter = null);
		IEnumerable<UKTuple<int, string, IStatistics>> EnumDesc(string key, int limit, int offset, global::System.Func<string, float?, bool> whereFilter = null);
		int? GetIndexAsc(string key, string id);
		int? GetIndexDesc(string key, string id);
		int Count(string key);
	}
}
