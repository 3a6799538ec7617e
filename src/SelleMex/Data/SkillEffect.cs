/*
 * Carries the values of one skill effect for serialization: damage and its type, heal, slow, push
 * or pull, invulnerability time and a determination increase, plus the entity and skill it came
 * from. Apart from a fixed ToString, it has no behavior.
 */
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class SkillEffect
	{
		[ProtoMember(1)]
		public float Damage;

		[ProtoMember(2)]
		public float Radius;

		[ProtoMember(3)]
		public bool NoSourceEntityDamage; // if true, entities with a SourceEntityUniqueId with that value will not be damaged

		[ProtoMember(4)]
		public float Heal;

		[ProtoMember(5)]
		public float SlowFactor;

		[ProtoMember(6)]
		public float SlowTime;

		[ProtoMember(7)]
		public bool Gank;

		[ProtoMember(8)]
		public float InvulnerableTime;

		[ProtoMember(9)]
		public bool Push;

		[ProtoMember(10)]
		public float PushDistance;

		[ProtoMember(11)]
		public bool Pull;

		[ProtoMember(12)]
		public string Asset;

		[ProtoMember(13)]
		public long SourceEntityUniqueId;

		[ProtoMember(14)]
		public int SourceSkillId;

		[ProtoMember(15)]
		public float DeterminationInc;

		[ProtoMember(16)]
		public DamageType DamageType;

		/// <summary>
		/// Returns the same text for every instance, without any field values.
		/// </summary>
		public override string ToString ()
		{
			return string.Format ("SkillPart[]");
		}
	}
}
