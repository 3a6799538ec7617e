/*
 * Restricts open, take-out, put-in and use to an entity whose ACSecretStashOwner component names
 * this container's Id; holding is not restricted. Access is tied to the container's Id rather than
 * to who owns the container's entity, but that entity must still exist in the entity manager. A
 * refusal sets the access-denied message unless the entity or container was null. Open and use
 * discard that message.
 */
using Artemis;
using SelleMex.Data.Item;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item
{
    public class ItemContainerRuleSecretStash : IItemContainerRule {
        bool IsOwned(WorldRuntime world, Entity entity, ItemContainer container, ref string errorMessage) {
            if (entity == null || container == null) return false;
            
            var entityOwnerOfContainer = world.EntityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);

            // An entity without this component cannot reach any stash, whatever container is
            // given.
            var secretStash = entity.GetComponent<ACSecretStashOwner>();

            // Example: the caller's stash component holds id 7. A container with Id 7 whose entity
            // exists passes, and a container with Id 8 is refused.
            if (secretStash != null 
                && entityOwnerOfContainer != null 
                && secretStash.ItemContainerId == container.Id
            )  return true;
                
            errorMessage = "{{ERROR.ITEM_ACCESS_DENIED}}";
            return false;
        } 
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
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
