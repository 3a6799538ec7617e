/*
 * Limits open, take-out, put-in and use to entities close enough to the container's entity,
 * measured between their edges rather than their centres; holding is not restricted. The limit is
 * read from the balancing data on the shared blackboard each time it is needed, so a change to it
 * applies to the next check. An entity acting on its own container passes without a position
 * lookup.
 */
using Artemis;
using Artemis.System;
using SelleMex.Data.Item;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item {
    public class ItemContainerRuleNear : IItemContainerRule {
        /// <summary>
        /// Read on every access, not cached.
        /// </summary>
        float distanceLimit => BlackBoardExtension.GetBalancing(EntitySystem.BlackBoard).ItemContainerDistanceLimit;

        bool IsWithinDistance(WorldRuntime world, Entity entity, ItemContainer container, ref string errorMessage) {
            if (container == null) return false;
            if (entity.UniqueId == container.EntityUniqueId) return true; 
            
            var entityOwnerOfContainer = world.EntityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);
            // If the container's entity no longer exists, the check is refused without a message.
            if (entityOwnerOfContainer == null) return false;
            
            var pos = PositionHelper.GetPosition(entity);
            var rad = PositionHelper.GetRadius(entity);
            var pos2 = PositionHelper.GetPosition(entityOwnerOfContainer);
            var rad2 = PositionHelper.GetRadius(entityOwnerOfContainer);

            // Example: centres 10 apart with radii 1 and 2 give a gap of 7. A limit of 7 or more
            // passes, and a limit of 5 fails. Touching or overlapping bodies give a gap of 0 or
            // less, which passes whenever the limit is not negative.
            if (pos.DistTo(pos2) - rad2 - rad <= distanceLimit) return true;

            errorMessage = "{{ERROR.ITEM_TOO_FAR_AWAY}}";
            return false;
        } 
        
        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container) {
            // Open and use have no ref error parameter, so the too-far message is written to this
            // local and discarded.
            string err = null;
            return IsWithinDistance(world, entity, container, ref err);
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return IsWithinDistance(world, entity, container, ref errorMessage);
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, Item item, ItemContainer container, ref string errorMessage) {
            return IsWithinDistance(world, entity, container, ref errorMessage);
        }
        
        public bool CanContainerHoldItem(WorldRuntime world, Item item, ItemContainer container, ref string errorMessage) {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Artemis.Entity entity, ItemContainer container) {
            string err = null;
            return IsWithinDistance(world, entity, container, ref err);
        }

        public void Init(string text) {
            
        }
    }
}
