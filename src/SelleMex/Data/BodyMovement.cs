/*
 * One movement step as a protobuf-net struct: sequence number and restart flag, position change
 * and resulting position, look and movement directions, skill number, preferred target and
 * DeltaTime; tags 5, 8 and 10–13 are unused.
 */
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[ProtoContract]
	public struct BodyMovement
	{
		[ProtoMember(1)]
		public int SeqNr;

		[ProtoMember(2)]
		public Vec2 PositionChange;

		[ProtoMember(3)]
		public Vec2 LookAt;

		[ProtoMember(4)]
		public int CastSkillNr;

		[ProtoMember(6)]
		public Vec2 PositionAfterChange;

		[ProtoMember(7)]
		public Vec2 LastMovementDirection;

		[ProtoMember(9)]
		public int PreferredTargetEntityId;

		[ProtoMember(14)]
		public float DeltaTime;

		[ProtoMember(15)]
		public bool RestartSequenceNr;

		public override string ToString()
		{
			return string.Format("[BodyMovement SeqNr={0} PositionChange={1} LookAt={2} Skill={3} DeltaTime={4}]", SeqNr, PositionChange, LookAt, CastSkillNr, DeltaTime);
		}
	}
}
