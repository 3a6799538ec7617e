/*
 * Protobuf map of statistics pages keyed by string; ToString shows -1 as the page count when the
 * map is null.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace SelleMex.Data.Statistics
{
	[ProtoContract]
	public class StatisticsAll
	{
		[ProtoMember(1, OverwriteList = true)]
		public Dictionary<string, StatisticsList> Pages;

		public override string ToString()
		{
			return string.Format("[StatisticsAll Pages={0}]", Pages != null ? Pages.Count : -1);
		}
	}
}
