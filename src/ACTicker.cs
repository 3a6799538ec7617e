/*
 * Component holding serialized ticker state: a target position and entity id, a tick count, a
 * float timeout, a callback name, the last tick time as a double, and a skill instance id.
 * ToString shows only position, entity and callback.
 */
using Artemis.Attributes;
using ProtoBuf;
using SelleMex.Data.Core;
using Artemis;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACTicker : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACTicker[pos={0} ent={1} callback={2}]", TargetPosition, TargetEntityUniqueId, Callback);
		}

		[ProtoMember(1)]
		public Vec2 TargetPosition;

		[ProtoMember(2)]
		public long TargetEntityUniqueId;

		[ProtoMember(3)]
		public int Ticks;

		[ProtoMember(4)]
		public float Timeout;

		[ProtoMember(5)]
		public string Callback;

		[ProtoMember(6)]
		public double LastTickTime;

		[ProtoMember(7)]
		public int SkillInstanceId;
	}
