/*
 * Lets an actor open, use, put into or take out of a container only if the ASClans system finds a
 * clan for that actor. All four actor checks share HasClan, which uses the container only for a
 * null check, and none of them writes errorMessage, so a refusal carries no message text.
 */
using Artemis;
using log4net;
using SelleMex.Game;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item
{
    public class ItemContainerRuleActorHasClan : IItemContainerRule
    {
        bool HasClan(WorldRuntime world, Entity entity, ItemContainer container)
        {
            // A null entity or null container is a refusal rather than an exception.
            if (entity == null || container == null) return false;

            var clan = world.EntityWorld.SystemManager.GetSystem<ASClans>().GetClanFromEntity(entity);
            return clan != null;
        }

        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container)
        {
            return HasClan(world, entity, container);
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return HasClan(world, entity, container);
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return HasClan(world, entity, container);
        }

        /// <summary>
        /// Always true: any item may sit in the container.
        /// </summary>
        public bool CanContainerHoldItem(WorldRuntime world, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Entity entity, ItemContainer container)
        {
            return HasClan(world, entity, container);
        }

        public void Init(string text)
        {
            // nothing to do
        }
    }
}
