/*
 * Serializable request to move an item, naming the source item and container and the destination
 * container and item.
 */
using ProtoBuf;

namespace SelleMex.Data.Item
{
	[ProtoContract]
	public class ItemMoveCommand
	{
		[ProtoMember(1)]
		public int SrcItemId;

		[ProtoMember(2)]
		public int SrcContainerId;

		[ProtoMember(3)]
		public int DstContainerId;

		[ProtoMember(4)]
		public int DstItemId;
	}
}
