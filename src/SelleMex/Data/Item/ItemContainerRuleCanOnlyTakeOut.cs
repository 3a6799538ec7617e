/*
 * Allows opening the container, taking items out and using its items, but refuses every put-in
 * without setting errorMessage; holding is not restricted. None of the answers look at the entity,
 * item or container, and Init ignores its text.
 */
using Artemis;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleCanOnlyTakeOut : IItemContainerRule {
        public ItemContainerRuleCanOnlyTakeOut() : base() {}
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return true;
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
