/*
 * Allows opening the container and using its items but refuses every take-out and put-in, without
 * setting errorMessage; holding is not restricted. Its answers are the same as those of
 * ItemContainerRuleCanNotPutInOrTakeOut, and none of them look at the arguments.
 */
using Artemis;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleReadOnly : IItemContainerRule {
        public ItemContainerRuleReadOnly() : base() {}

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
