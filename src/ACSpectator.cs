/*
 * Component with one in-memory int, LastNextEntityId, which has no ProtoMember and so is never
 * serialized.
 */
using Artemis.Attributes;
using ProtoBuf;
using Artemis;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACSpectator : ComponentSerializable
	{
		public int LastNextEntityId;
	}
