/*
 * Holds a character's level, points and experience for protobuf-net, including capped activity and
 * consumable pools with multipliers and rested remainders; XpProgress and XpProgressCap scale
 * current and capped experience to the span from XpCurrentLevelStart to XpNextLevel.
 */
using ProtoBuf;
using UnityEngine;

namespace SelleMex.Data
{
	[ProtoContract]
	public class CharacterProgress
	{
		[ProtoMember(1)]
		public int Level;

		[ProtoMember(3)]
		public int SkillPoints;

        [ProtoMember(4)]
        public int BindPoints;

        [ProtoMember(5)]
        public float XpCurrent;

        [ProtoMember(6)]
        public float XpNextLevel;

        [ProtoMember(7)]
        public float XpCap;

        [ProtoMember(9)]
        public CappedValue XpActivities;

        [ProtoMember(10)]
        public CappedValue XpConsumable;

        [ProtoMember(11)]
        public float XpCurrentLevelStart;

        [ProtoMember(12)]
        public float XpActivitiesMultiplier;

        [ProtoMember(13)]
        public float XpConsumableMultiplier;

        [ProtoMember(14)]
        public float XpConsumableRemainingRested;

        [ProtoMember(15)]
        public float XpAcitivitiesRemainingRested;

		public float XpProgress
		{
			get
			{
				// The negated test also returns 0 when the span is NaN, not only when it is zero
				// or negative.
				if (!(XpNextLevel - XpCurrentLevelStart > 0f))
				{
					return 0f;
				}
				// Not clamped: start 100, next 300, current 150 gives 50 / 200 = 0.25, while
				// current 350 would give 1.25.
				return (XpCurrent - XpCurrentLevelStart) / (XpNextLevel - XpCurrentLevelStart);
			}
		}

		public float XpProgressCap
		{
			get
			{
				if (!(XpNextLevel - XpCurrentLevelStart > 0f))
				{
					return 0f;
				}
				// Same scale: start 100, next 300, cap 400 gives 1.5.
				return (XpCap - XpCurrentLevelStart) / (XpNextLevel - XpCurrentLevelStart);
			}
		}

		public override string ToString()
		{
            return string.Format("[CharacterProgress Level={0}]", Level);
		}
	}
}
