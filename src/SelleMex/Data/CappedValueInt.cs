/*
 * Integer version of the capped value: absolute access clamps to Min–Max, and the relative view
 * maps a 0–1 fraction onto the range with rounding.
 */
using ProtoBuf;
using UnityEngine;

namespace SelleMex.Data
{
	[ProtoContract]
	public struct CappedValueInt
	{
		[ProtoMember(1)]
		public int Value;

		[ProtoMember(2)]
		public int Min;

		[ProtoMember(3)]
		public int Max;

		public int ValueAbsolute
		{
			get { return Value; }
			set { Value = Mathf.Clamp(value, Min, Max); }
		}

		public float ValueRelative
		{
			get
			{
				int range = Max - Min;
				int offset = Value - Min;
				if (range == 0)
				{
					return 0f;
				}
				// Casting to float before dividing avoids integer division: Min 0, Max 3, Value 1
				// gives 0.333 rather than 0.
				return Mathf.Clamp01((float)offset / (float)range);
			}
			set
			{
				int range = Max - Min;
				// Rounding maps the fraction to the nearest int: Min 0, Max 3, value 0.4 gives
				// 1.2, stored as 1.
				Value = Min + Mathf.RoundToInt(range * Mathf.Clamp01(value));
			}
		}

		public CappedValueInt(int value, int min, int max)
		{
			Value = value;
			Min = min;
			Max = max;
		}

		public CappedValueInt(int value, int max)
		{
			Value = value;
			Min = 0;
			Max = max;
		}

		public override string ToString()
		{
			return string.Format("[CappedValueInt Value={0} Min={1} Max={2}]", Value, Min, Max);
		}

		public void Set(int min, int val, int max)
		{
			Min = min;
			Value = val;
			Max = max;
		}
	}
}
