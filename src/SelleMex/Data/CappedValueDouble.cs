/*
 * Double-precision version of the capped value, clamping through GameMathHelper.Clamp; unlike the
 * float and int versions it has no three-argument constructor or Set, and no Cap.
 */
using ProtoBuf;
using SelleMex.Game.Helpers;

namespace SelleMex.Data
{
	[ProtoContract]
	public struct CappedValueDouble
	{
		[ProtoMember(1)]
		public double Value;

		[ProtoMember(2)]
		public double Min;

		[ProtoMember(3)]
		public double Max;

		public double ValueAbsolute
		{
			get { return Value; }
			// Only this setter and ValueRelative's setter clamp; writing Value directly does not.
			set { Value = GameMathHelper.Clamp(value, Min, Max); }
		}

		public double ValueRelative
		{
			get
			{
				double range = Max - Min;
				double offset = Value - Min;
				if (range == 0.0)
				{
					return 0.0;
				}
				return GameMathHelper.Clamp(offset / range, 0.0, 1.0);
			}
			set
			{
				double range = Max - Min;
				// Example: Min 0, Max 200, value 1.5 is clamped to 1, giving 200.
				Value = Min + range * GameMathHelper.Clamp(value, 0.0, 1.0);
			}
		}

		public CappedValueDouble(double value, double max)
		{
			Value = value;
			Min = 0.0;
			Max = max;
		}

		public override string ToString()
		{
			return string.Format("[CappedValueDouble Value={0} Min={1} Max={2}]", Value, Min, Max);
		}
	}
}
