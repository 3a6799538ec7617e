/*
 * Component holding a target entity's unique id as its only serialized field, plus an unserialized
 * Entity slot, TmpEntityUidResolved, that is null after deserialization.
 */
using Artemis.Attributes;
using ProtoBuf;
using Artemis;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACSkillEntityTargetRelay : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACSkillEntityTargetRelay[EntityId={0}]", EntityUid);
		}

		[ProtoMember(1)]
		public long EntityUid;

		public Entity TmpEntityUidResolved;
	}
