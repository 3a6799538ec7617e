/*
 * Advances game time in fixed ticks of Delta seconds and separately shifts the real Unix timestamp
 * by an offset that is not serialised.
 */
using ProtoBuf;
using SelleMex.Data.Core;
using SelleMex.Game;

namespace SelleMex.Data
{
	[ProtoContract]
	public class WorldClock
	{
		[ProtoMember(1)]
		public double Time;
		[ProtoMember(2)]
		public long Ticks;
		[ProtoMember(3)]
		public float Delta;

		public int TmpRelativeTicksSinceLastRestart;

		public void OneStep()
		{
			Ticks++;
			// Time is recomputed from Ticks rather than accumulated, e.g. Delta 0.05 at tick 100
			// gives 5.0.
			Time = (double)Ticks * Delta;
			TmpRelativeTicksSinceLastRestart++;
		}

		public Moment CaptureMoment(int serverTime)
		{
			return new Moment() { Time = Time };
		}
		public override string ToString()
		{
			return string.Format("WorldClock[Time={0} Ticks={1} Delta={2}]", Time, Ticks, Delta);
		}
		// Unixtimestamp
		private int unixTimestampOffset;

		public void IncrementFakeUnixTimestampOffset(int timestampOffset)
		{
			this.unixTimestampOffset += timestampOffset;
		}

		public int UnixTimestamp()
		{
			return TimeUtils.UnixTimestamp() + unixTimestampOffset;
		}

		public void SetToGametime(float gametime)
		{
			// Truncates to whole ticks: gametime 1.23 with Delta 0.1 gives tick 12 and Time 1.2.
			Ticks = (long)(gametime / Delta);
			Time = (double)Ticks * Delta;
		}
	}
}
