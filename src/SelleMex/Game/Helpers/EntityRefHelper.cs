/*
 * Resolves a unique id through a cache the caller holds, refetching from the world only when the
 * cached entity's id differs. A failed lookup stores null in the cache.
 */
using Artemis;

namespace SelleMex.Game.Helpers
{
    public static class EntityRefHelper
    {
        public static Entity Resolve(long uid, ref Entity cache, EntityWorld world)
        {
            if(cache != null && cache.UniqueId == uid) {
                return cache;
            }
            cache = world.EntityManager.GetEntityByUniqueId(uid);
            return cache;
        }
    }
}
