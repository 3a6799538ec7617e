/*
 * Describes a circular region by position, radius and density, and rates its threat from 1 to 3.
 * TimeOfLastUpdate has no ProtoMember, so protobuf serialisation leaves it out.
 */
using ProtoBuf;
using System;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[Serializable]
	[ProtoContract]
	public class ZergInfo
	{
		[ProtoMember(1)]
		public Vec2 Position;
		public float TimeOfLastUpdate;
		[ProtoMember(3)]
		public float Density;
		[ProtoMember(4)]
		public float Radius;

		/// <summary>
		/// The count is circle area divided by Density, truncated: radius 2 and density 1 give
		/// 12.57, so a count of 12 and level 2. A Density of zero or less gives level 1.
		/// </summary>
		public int ThreatLevel
		{
			get
			{
				float area = Radius * Radius * (float)Math.PI;
				int count = (int)(Density > 0f ? area / Density : 0f);
				if (count <= 5)
					return 1;
				if (count <= 15)
					return 2;
				return 3;
			}
		}

		public override string ToString()
		{
			return string.Format("[ZergInfo Position={0} Radius={1} Density={2}]", Position, Radius, Density);
		}
	}
}
