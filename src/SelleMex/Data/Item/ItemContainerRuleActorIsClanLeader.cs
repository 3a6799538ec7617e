/*
 * Limits a container to an actor who leads a clan and owns the entity the container belongs to.
 * Every actor-facing check runs HasClanAndIsLeader, which looks up the actor's clan through
 * ASClans and the container's entity by its EntityUniqueId, while CanContainerHoldItem accepts any
 * item.
 */
using Artemis;
using log4net;
using SelleMex.Data.Clan;
using SelleMex.Game;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item
{
    public class ItemContainerRuleActorIsClanLeader : IItemContainerRule
    {
        bool HasClanAndIsLeader(WorldRuntime world, Entity entity, ItemContainer container, ref string errorMessage)
        {
            // Returns false on null input without setting errorMessage; only the failed leader
            // test below writes it.
            if (entity == null || container == null) return false;

            var clan = world.EntityWorld.SystemManager.GetSystem<ASClans>().GetClanFromEntity(entity);
            var entityOfContainer = world.EntityWorld.EntityManager.GetEntityByUniqueId(container.EntityUniqueId);
            // All three must hold: the actor has a clan, that clan's LeaderUniqueId equals the
            // actor's UniqueId, and OwnerHelper reports the actor as owner of the container's
            // entity. A clan leader at a container whose entity they do not own is refused.
            if (clan != null && clan.LeaderUniqueId == entity.UniqueId && OwnerHelper.IsOwnerOf(entityOfContainer, entity))
            {
                return true;
            }

            errorMessage = "{{ERROR.ITEM_ACCESS_DENIED}}";
            return false;
        }

        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container)
        {
            string errorMessage = null;
            return HasClanAndIsLeader(world, entity, container, ref errorMessage);
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return HasClanAndIsLeader(world, entity, container, ref errorMessage);
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return HasClanAndIsLeader(world, entity, container, ref errorMessage);
        }

        public bool CanContainerHoldItem(WorldRuntime world, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Entity entity, ItemContainer container)
        {
            string errorMessage = null;
            return HasClanAndIsLeader(world, entity, container, ref errorMessage);
        }

        public void Init(string text)
        {
            // nothing to do
        }
    }
}
