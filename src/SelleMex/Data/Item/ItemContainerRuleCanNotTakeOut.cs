/*
 * Refuses taking an item out of a container when the item's definition type is in ItemTypes; every
 * other check passes. The definition is looked up on each check through the ASItems system of the
 * world's entity world. The type names are compared as text on every call rather than cached.
 */
using System.Linq;
using Artemis;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleCanNotTakeOut : IItemContainerRule {
        /// <summary>
        /// Denied type names, taken from the params constructor or split from text by Init.
        /// </summary>
        public string[] ItemTypes;

        public ItemContainerRuleCanNotTakeOut() : base() {}

        public ItemContainerRuleCanNotTakeOut(params string[] deniedItemTypes) : base() {
            ItemTypes = deniedItemTypes;
        }
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            // A null container is refused without a message.
            if (container == null) return false;
            
            var itemDef = world.EntityWorld.SystemManager.GetSystem<ASItems>().FindItemDefinition(item.DefinitionId);
            
            // Example: with ItemTypes {"X"}, an item whose definition type is "X" is refused with
            // the invalid-item-type message, and any other type passes.
            if (ItemTypes.Contains(itemDef.Type)) {
                errorMessage = "{{ERROR.ITEM_INVALID_ITEM_TYPE}}";
                return false;
            }
            
            return true;
        }
        
        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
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
