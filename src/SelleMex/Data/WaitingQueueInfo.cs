/*
 * Protobuf message carrying a queue position and length, a waiting time in seconds, open-time
 * start, end and current-hour values, and a flag for whether open time applies.
 */
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class WaitingQueueInfo
	{
		[ProtoMember(1)]
		public int Position;
		[ProtoMember(2)]
		public int Length;
		[ProtoMember(3)]
		public int WaitingTimeSeconds;

		[ProtoMember(4)]
		public int OpenTimeStart;
		[ProtoMember(5)]
		public int OpenTimeEnd;
		[ProtoMember(6)]
		public bool UsesOpenTime;
		[ProtoMember(7)]
		public int OpenNowHour;
	}
}
