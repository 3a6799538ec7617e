/*
 * Broadcasts body-change notifications on the event bus for an entity found by unique id, to the
 * entity itself, to others, or both. The two shorter overloads always send both and route through
 * the uid overload.
 */
using Artemis;
using PrilaRia;

namespace SelleMex.Game.Helpers
{
    public static class BodyChangeHelper
    {
        public static void Notify(EntityWorld world, bool self, bool other, long uid)
        {
            var changeEntity = world.EntityManager.GetEntityByUniqueId(uid);
            // An unknown uid finds no entity, and nothing is broadcast.
            if(changeEntity != null) {
                if(self) {
                    EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, changeEntity);
                }
                if (other) {
                    EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, changeEntity);
                }
            }
        }

        /// <summary>
        /// A null entity is skipped before its UniqueId is read.
        /// </summary>
        public static void Notify(EntityWorld world, Entity entity)
        {
            if(entity != null) {
                Notify(world, true, true, entity.UniqueId);
            }
        }

        public static void Notify(EntityWorld world, long uid)
        {
            Notify(world, true, true, uid);
        }
    }
}
