/*
 * Grants every check: open, take-out, put-in and use go through CanAccess, which returns true
 * whatever the entity or container, and holding is accepted too. No error message is ever written,
 * and Init ignores its text, so the rule behaves the same with or without configuration.
 */
using Artemis;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleTrainer : IItemContainerRule {
        bool CanAccess(WorldRuntime world, Entity entity, ItemContainer container) {
            return true;
        }
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return CanAccess(world, entity, container);
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return CanAccess(world, entity, container);
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return CanAccess(world, entity, container);
        }
        
        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return CanAccess(world, entity, container);
        }

        public void Init(string text) {
            
        }
    }
}
