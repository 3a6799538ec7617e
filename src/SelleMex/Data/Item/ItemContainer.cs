using System.Collections.Generic;
using Artemis;
using log4net;
using ProtoBuf;

namespace SelleMex.Data.Item
{
    [ProtoContract]
    public class ItemContainer
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ItemContainer));

        [ProtoContract]
        public struct AdditionalTab
        {
            [ProtoMember(1)]
            public string Name;
            [ProtoMember(2)]
            public string Template;
        }

        [ProtoMember(1)]
        public int Id;

        [ProtoMember(2, OverwriteList = true)]
        public List<int> ItemIds;

        [ProtoMember(3)]
        public ItemContainerType Type; // Type of this container 
        [ProtoMember(4)]
        public long EntityUniqueId; // Which entity does this container belong to? e.g. if this is an inventory

        /// <summary>
        /// Zero is the int default, so it is read as no linked container only if ids start above 0.
        /// </summary>
        [ProtoMember(5)]
        public int LinkedItemContainerId; // The other item container in case of an exchange container (e.g. building material for wall)


        [ProtoMember(6)]
        public string RuleSet; // Which rules should be used to evaluate this container? ("plugin string")

        [ProtoMember(7)]
        public InteractionType Interaction; // From where can this container be opened

        [ProtoMember(8)]
        public string TemplateOverride; // Optional: This container opens another control instead of the inventory window
        [ProtoMember(9, OverwriteList = true)]
        public List<AdditionalTab> AdditionalTabs; // Optional: Additional tabs used for specific containers

        [ProtoMember(10)]
        public float MaxCapacityWeight; // The capacity of this inventory

        [ProtoMember(11)]
        public string TemplateOverrideName;

        [ProtoMember(12)]
        public string WindowTitleOverride;

        [ProtoMember(13)]
        public bool DoesNotOpenInventory = false;

        [ProtoMember(14)]
        public bool IsSlowMoveFromHereOther = false;
        [ProtoMember(15)]
        public bool IsSlowMoveIntoHereOther = false;
        [ProtoMember(16)]
        public bool IsSlowMoveFromHereMine = false;
        [ProtoMember(17)]
        public bool IsSlowMoveIntoHereMine = false;
        [ProtoMember(18)]
        public string AnimationMoveItemOverride;

        [ProtoMember(19)]
        public bool MergeInventoryIntoThis;

        [ProtoMember(20)]
        public bool IsSafeContainer;

        [ProtoMember(21)]
        public string WindowSubtitleOverride;

        [ProtoMember(22)]
        public string Help;

        /// <summary>
        /// Matches by Id only. A null ItemIds counts as empty.
        /// </summary>
        public bool Contains(Item item)
        {
            if (ItemIds == null)
            {
                return false;
            }
            return ItemIds.Contains(item.Id);
        }

        /// <summary>
        /// Does not check for duplicates, so the same id can be listed twice.
        /// </summary>
        public void AddItemId(int id)
        {
            if (ItemIds == null)
            {
                ItemIds = new List<int>();
            }
            ItemIds.Add(id);
        }

        /// <summary>
        /// Removes only the first occurrence of a duplicated id. It creates the list even when
        /// there is nothing to remove.
        /// </summary>
        public void RemoveItemId(int id)
        {
            if (ItemIds == null)
            {
                ItemIds = new List<int>();
            }
            ItemIds.Remove(id);
        }

        public bool IsEmpty
        {
            get { return ItemIds == null || ItemIds.Count == 0; }
        }

        public override string ToString()
        {
            return string.Format(
                "ItemContainer[Id={0} Items={1} Type={2} RuleSet={3} TemplateOverride={4} AdditionalTabs={5}]", Id,
                ItemIds != null ? ItemIds.Count : 0, Type, RuleSet, TemplateOverride, AdditionalTabs != null ? AdditionalTabs.Count : 0);
        }
    }
}
