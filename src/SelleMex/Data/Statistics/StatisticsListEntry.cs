/*
 * One ranked row of a statistics list, made of rank, numeric id, text and score, all carried as
 * protobuf fields.
 */
using ProtoBuf;

namespace SelleMex.Data.Statistics
{
	[ProtoContract]
	public class StatisticsListEntry
	{
		[ProtoMember(1)]
		public int Rank;
		[ProtoMember(2)]
		public long Id;
		[ProtoMember(3)]
		public string Text;
		[ProtoMember(4)]
		public int Score;

		public override string ToString()
		{
			return string.Format("[StatisticsListEntry Rank={0} Id={1} Text={2} Score={3}]", Rank, Id, Text, Score);
		}
	}
}
