/*
 * Tracks one skill slot: which skill it holds, the points spent on it, cast and cooldown times in
 * game time, its channeling state, and an optional tag that a skill must carry to enter the slot
 * while it is empty.
 */
using UnityEngine;
using ProtoBuf;
using log4net;
using System;

namespace SelleMex.Data
{
	[ProtoContract]
	public class SkillCastStatus
	{
		[ProtoMember(1)]
		public int Id;
		
		[ProtoMember(2)]
		public double CastUntilGameTime;
		
		[ProtoMember(3)]
		public double CooldownUntilGameTime;

		[ProtoMember(4)]
		public double CastStartGameTime;

		[ProtoMember(5)]
		public double CooldownStartGameTime;

		[ProtoMember(6)]
		public bool IsToggled;

		[ProtoMember(7)]
		public bool IsCooldownFreezed;

		[ProtoMember(8)]
		public int SkillPointsSpent;

		[ProtoMember(9)]
		public string TagRequired;

        [ProtoMember(10)]
        public int ChannelingSkillInstanceId;

        public bool IsChanneling { get { return ChannelingSkillInstanceId > 0; } }

        /// <summary>
        /// Runs before protobuf writes the object, so the stored IsToggled always mirrors whether
        /// ChannelingSkillInstanceId is positive.
        /// </summary>
        [ProtoBeforeSerialization]
		private void Before()
		{
            IsToggled = IsChanneling;
		}

		/// <summary>
		/// Both bounds are inclusive. With start 10 and until 12, times 10 and 12 count as casting,
		/// but 12.1 does not.
		/// </summary>
		public bool IsCasting(double gameTime)
		{
			return CastStartGameTime <= gameTime && gameTime <= CastUntilGameTime;
		}

		/// <summary>
		/// The result is clamped at zero. With until 30, time 27.5 gives 2.5 and time 31 gives 0.
		/// </summary>
		public float CalculateRemainingCooldown(double gameTime)
		{
			return (float)Math.Max (0, CooldownUntilGameTime - gameTime);
		}

		public override string ToString ()
		{
			return string.Format ("SkillCastStatus[Id={0} CastUntilGameTime={1} CooldownUntilGameTime={2}]", Id, CastUntilGameTime, CooldownUntilGameTime);
		}

		public void Clear()
		{
			Id = -1;
			CastUntilGameTime = 0;
			CooldownUntilGameTime = 0;
			CastStartGameTime = 0;
			CooldownStartGameTime = 0;
			IsToggled = false;
			IsCooldownFreezed = false;
			SkillPointsSpent = 0;
			ChannelingSkillInstanceId = 0;
		}

		public bool IsEmpty { get { return Id <= 0; } }

		/// <summary>
		/// An occupied slot accepts only its own skill, while an empty one defers to the tag check.
		/// </summary>
		public bool CanTake(SkillDefinition skillDef)
		{
			bool result = false;
			if (!IsEmpty && Id != skillDef.Id) {
				result = false;
			} else if (!IsEmpty && Id == skillDef.Id) {
				return true;
			} else {
				result = CanTakeByIfEmpty (skillDef);
			}
			return result;
		}

		public bool CanTakeByIfEmpty(SkillDefinition skillDef)
		{
			// An empty tag or "_" lets the slot take any skill.
			if (string.IsNullOrEmpty (TagRequired) || TagRequired == "_") {
				return true;
			} else if (skillDef.Tags == null || !skillDef.Tags.Contains(TagRequired)) {
				return false;
			}
			return true;
		}
	}
}
