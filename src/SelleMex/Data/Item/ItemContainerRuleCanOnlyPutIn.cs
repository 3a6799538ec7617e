/*
 * Allows putting an item into a container only when the item's definition type is one of
 * ItemTypes; all other checks pass. This is an allow list, so an empty ItemTypes refuses every
 * put-in. Definitions are looked up on each call through the world's ASItems system.
 */
using System.Linq;
using Artemis;
using SelleMex.Data.Item;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleCanOnlyPutIn : IItemContainerRule {
        /// <summary>
        /// Allowed type names, taken from the params constructor or split from text by Init.
        /// </summary>
        public string[] ItemTypes;

        public ItemContainerRuleCanOnlyPutIn() : base() {}

        public ItemContainerRuleCanOnlyPutIn(params string[] onlyItemTypes) : base() {
            ItemTypes = onlyItemTypes;
        }
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }
        
        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            // A null container is refused without a message.
            if (container == null) return false;
            
            var itemDef = world.EntityWorld.SystemManager.GetSystem<ASItems>().FindItemDefinition(item.DefinitionId);
            
            if (ItemTypes.Contains(itemDef.Type)) return true;
            
            // Reached for any type that is not listed.
            errorMessage = "{{ERROR.ITEM_INVALID_ITEM_TYPE}}";
            return false;
        }

        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }
        
        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return true;
        }

        public void Init(string text) {
            ItemTypes = StringUtil.CannonicalSplit(text);
        }
    }
}
