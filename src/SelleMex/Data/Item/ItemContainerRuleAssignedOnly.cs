/*
 * Lets only the entity whose UniqueId equals the container's EntityUniqueId open the container,
 * put items in, take items out or use its items. Holding is not restricted, and a refusal leaves
 * errorMessage untouched.
 */
using Artemis;
using SelleMex.Data.Item;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleAssignedOnly : IItemContainerRule {

        /// <summary>
        /// A null entity or container counts as not assigned, so each guarded check returns false.
        /// </summary>
        bool IsAssigned(Entity entity, ItemContainer container) {
            return entity != null && container != null && entity.UniqueId == container.EntityUniqueId;
        }
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            return IsAssigned(entity, container);
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return IsAssigned(entity, container);
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return IsAssigned(entity, container);
        }

        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            return IsAssigned(entity, container);
        }

        public void Init(string text) {
            
        }
    }
}
