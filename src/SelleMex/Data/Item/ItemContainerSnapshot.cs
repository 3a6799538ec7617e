/*
 * Serializable protobuf-net snapshot of an item container: its id, items, title, subtitle, help
 * text, type, owning entity id, template overrides, extra tabs, weight capacity and two display
 * flags. Each ProtoMember number identifies its field on the wire, so renumbering a field breaks
 * reading data serialized earlier.
 */
using System.Collections.Generic;
using ProtoBuf;
using UnityEngine;
using log4net;
using Artemis;
using Artemis.Interface;
using UnityEngine.Assertions;

namespace SelleMex.Data.Item
{
    [ProtoContract]
	public class ItemContainerSnapshot
    {
		private static readonly ILog log = LogManager.GetLogger (typeof(ItemContainerSnapshot));

		[ProtoMember(1)]
		public int Id;

		/// <summary>
		/// OverwriteList makes deserialization replace the list instead of appending to one already
		/// present.
		/// </summary>
		[ProtoMember(2, OverwriteList=true)]
		public List<Item> Items;

		[ProtoMember(3)]
		public string Title;

		[ProtoMember(4)]
		public ItemContainerType Type;

		[ProtoMember(5)]
		public int EntityId;

		[ProtoMember(6)]
		public string TemplateOverride;

		[ProtoMember(7, OverwriteList=true)]
		public List<ItemContainer.AdditionalTab> AdditionalTabs;

		[ProtoMember(8)]
		public float MaxCapacityWeight;

		[ProtoMember(9)]
		public string TemplateOverrideName;
        
		[ProtoMember(10)]
		public bool DoesNotOpenInventory;

		[ProtoMember(11)]
		public bool MergeInventoryIntoThis;
		
		[ProtoMember(12)]
		public string Subtitle;
		
		[ProtoMember(13)]
		public string Help;

		public override string ToString ()
		{
			return string.Format ("[ItemContainerSnapshot Id={0} Items={1} TemplateOverride={2} AdditionalTabs={3}]",
				Id, Items != null ? Items.Count : 0, TemplateOverride, AdditionalTabs != null ? AdditionalTabs.Count : 0);
		}
    }
}
