/*
 * Restricts open, take-out, put-in and use to entities that OwnerHelper.IsOwnerOf accepts for the
 * container's entity; holding is not restricted. The container's entity is looked up by its
 * EntityUniqueId on each call. A refusal sets the access-denied message unless the entity or
 * container was null.
 */
using Artemis;
using SelleMex.Data.Item;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleOwnerOnly : IItemContainerRule {
        bool IsOwned(WorldRuntime world, Entity entity, ItemContainer container, ref string errorMessage) {
            // A null entity or container is refused early with no message.
            if (entity == null || container == null) return false;
            
            var entityOwnerOfContainer = world.EntityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);
            // The container's entity is passed first and the caller second. If the container's
            // entity is missing, the check falls through to the access-denied refusal.
            if (entityOwnerOfContainer != null && OwnerHelper.IsOwnerOf(entityOwnerOfContainer, entity)) return true;
            
            errorMessage = "{{ERROR.ITEM_ACCESS_DENIED}}";
            return false;
        } 
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            // Open and use have no ref error parameter, so the message is written to this local
            // and discarded.
            string err = null;
            return IsOwned(world, entity, container, ref err);
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return IsOwned(world, entity, container, ref errorMessage);
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return IsOwned(world, entity, container, ref errorMessage);
        }
        
        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            string err = null;
            return IsOwned(world, entity, container, ref err);
        }

        public void Init(string text) {
            
        }
    }
}
