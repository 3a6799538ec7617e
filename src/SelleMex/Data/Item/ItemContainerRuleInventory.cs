/*
 * Grants open, take-out, put-in and use to the entity that owns the container. It also grants them
 * to any entity when the container's entity is a dead character, so a dead character's items can
 * be reached by others. Holding is not restricted. All four guarded checks go through CanAccess,
 * which never writes errorMessage.
 */
using Artemis;
using SelleMex.Data.Item;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleInventory : IItemContainerRule {
        bool CanAccess(WorldRuntime world, Entity entity, ItemContainer container, ref string errorMessage) {
            // isOwner and the lookup on the next line are both worked out null-safely,
            // so a null container is simply refused.
            var isOwner = entity != null && container != null && entity.UniqueId == container.EntityUniqueId;
            var entityOfContainer = container != null ? world.EntityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId) : null;
            // An entity without ACCharacter counts as not dead, so only its owner gets access.
            var character = entityOfContainer != null ? entityOfContainer.GetComponent<ACCharacter>() : null;
            var isDead = character != null ? character.IsDead : false;
            // Example: caller X and a container owned by Y. If Y's character IsDead, access is
            // granted; if Y is alive or is not a character, access is granted only when X is Y.
            return isOwner || isDead;
        }
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            // This local is needed because CanAccess takes a ref error slot and this check has
            // none to pass on; CanAccess never writes it.
            string errorMessage = null;
            return CanAccess(world, entity, container, ref errorMessage);
        }
        
        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return CanAccess(world, entity, container, ref errorMessage);
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return CanAccess(world, entity, container, ref errorMessage);
        }
        
        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            string errorMessage = null;
            return CanAccess(world, entity, container, ref errorMessage);
        }

        public void Init(string text) {
            
        }
    }
}
