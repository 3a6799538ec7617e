/*
 * One statistics page: ranked entries, a separate Self entry and the Unix time of its last update;
 * ToString reports -1 entries when the list is null.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace SelleMex.Data.Statistics
{
	[ProtoContract]
	public class StatisticsList
	{
		[ProtoMember(1, OverwriteList = true)]
		public List<StatisticsListEntry> Entries;

		[ProtoMember(2)]
		public StatisticsListEntry Self;

		[ProtoMember(3)]
		public int UnixTimestampOfLastUpdate;

		public override string ToString()
		{
			return string.Format("[StatisticsList Entries={0} Self={1}]", Entries != null ? Entries.Count : -1, Self);
		}
	}
}
