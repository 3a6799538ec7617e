/*
 * Component storing an asset string and an entity unique id under ProtoMember tags 1 and 2, with
 * ToString showing only the asset.
 */
using Artemis.Attributes;
using ProtoBuf;
using Artemis;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACStatic : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACStatic[Asset={0}]", Asset);
		}

		[ProtoMember(1)]
		public string Asset;

		[ProtoMember(2)]
		public long OnlyVisibleToEntityUniqueId;
	}
