/*
 * Lets the container be opened and its items used, but refuses every take-out and put-in without
 * setting an error message; holding is not restricted. None of the answers depend on the entity,
 * item or container, and Init ignores its text.
 */
using Artemis;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleCanNotPutInOrTakeOut : IItemContainerRule {
        public ItemContainerRuleCanNotPutInOrTakeOut() : base() {}
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return false;
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return false;
        }

        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return true;
        }

        public void Init(string text) {
            
        }
    }
}
