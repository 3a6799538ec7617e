/*
 * Accepts an item into a container only when the item's definition type is one of ItemTypes,
 * checked in CanContainerHoldItem; every entity check passes. The definition is looked up through
 * the world's ASItems system on each call, and the names are compared as plain strings.
 */
using System.Linq;
using Artemis;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleRequiredItemType : IItemContainerRule {
        /// <summary>
        /// Allowed type names; an empty array refuses every item.
        /// </summary>
        public string[] ItemTypes;

        public ItemContainerRuleRequiredItemType() : base() {}

        public ItemContainerRuleRequiredItemType(params string[] itemTypes) : base() {
            ItemTypes = itemTypes;
        }

        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }
        
        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            // The container is not tested for null here, because only the item is examined.
            var itemDef = world.EntityWorld.SystemManager.GetSystem<ASItems>().FindItemDefinition(item.DefinitionId);

            if (ItemTypes.Contains(itemDef.Type)) return true;
            
            errorMessage = "{{ERROR.ITEM_INVALID_ITEM_TYPE}}";
            return false;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return true;
        }

        public void Init(string text) {
            ItemTypes = StringUtil.CannonicalSplit(text);
        }
    }
}
