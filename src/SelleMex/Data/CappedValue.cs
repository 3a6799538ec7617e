/*
 * Keeps a float with Min and Max bounds, exposing it absolutely with clamping or relatively as a
 * 0–1 fraction of the range.
 */
using ProtoBuf;
using SelleMex.Game.Helpers;
using UnityEngine;

namespace SelleMex.Data
{
	[ProtoContract]
	public struct CappedValue
	{
		[ProtoMember(1)]
		public float Value;

		[ProtoMember(2)]
		public float Min;

		[ProtoMember(3)]
		public float Max;

		public float ValueAbsolute
		{
			get { return Value; }
			// Bounds are enforced only here, in the relative setter and in Cap; constructors, Set
			// and direct writes to Value store unclamped.
			set { Value = Mathf.Clamp(value, Min, Max); }
		}

		public float ValueRelative
		{
			get
			{
				float range = Max - Min;
				float offset = Value - Min;
				// A zero-width range returns 0 rather than dividing by zero.
				if (range == 0f)
				{
					return 0f;
				}
				return Mathf.Clamp01(offset / range);
			}
			set
			{
				float range = Max - Min;
				// Example: Min 10, Max 30, value 0.5 gives 10 + 20 × 0.5 = 20; inputs outside 0–1
				// are clamped first.
				Value = Min + range * Mathf.Clamp01(value);
			}
		}

		public CappedValue(float value, float min, float max)
		{
			Value = value;
			Min = min;
			Max = max;
		}

		public CappedValue(float value, float max)
		{
			Value = value;
			Min = 0f;
			Max = max;
		}

		public override string ToString()
		{
			return string.Format("[CappedValue Value={0} Min={1} Max={2}]", Value, Min, Max);
		}

		public void Set(float min, float val, float max)
		{
			Min = min;
			Value = val;
			Max = max;
		}

		public void Cap()
		{
			Value = Mathf.Clamp(Value, Min, Max);
		}
	}
}
