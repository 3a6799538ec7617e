/*
 * Grants or refuses access to a container from marker items stored inside it. Every actor-facing
 * check goes through CanAccess, which fetches the container's contents from the ASItems system
 * once, scans them for deny markers that match the actor's clan or the actor itself, then scans
 * again for allow markers. A container holding no fitting allow marker stays closed.
 */
using System.Linq;
using Artemis;
using log4net;
using SelleMex.Game;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item
{
    public class ItemContainerRuleAccessItems : IItemContainerRule
    {
        /// <summary>
        /// Returns false without touching errorMessage when entity or container is null; every
        /// other refusal sets the access-denied text.
        /// </summary>
        bool CanAccess(WorldRuntime world, Entity entity, ItemContainer container, ref string errorMessage)
        {
            if (entity == null || container == null) return false;

            var owner = entity.GetComponent<ACOwner>();
            // An entity without an ACOwner component counts as clan 0, so clan markers whose Param
            // is 0 match it.
            var actorClanId = owner != null ? owner.ClanId : 0;
            var contents = world.EntityWorld.SystemManager.GetSystem<ASItems>().EnumContainerContent(container).ToArray();
            // Deny markers are checked across the whole contents before any allow marker, so one
            // deny item wins even if an allow item comes first; e.g. contents [allow-everyone,
            // deny-character for this actor] are refused.
            foreach (var item in contents)
            {
                if (item.b.Type == "access" 
                    && item.b.Provides == "access-deny-clan"
                    && item.a.Param == actorClanId)
                {
                    errorMessage = "{{ERROR.ITEM_ACCESS_DENIED}}";
                    return false;
                }

                if (item.b.Type == "access"
                    && item.b.Provides == "access-deny-character"
                    && item.a.ParamEntityUniqueId == entity.UniqueId)
                {
                    errorMessage = "{{ERROR.ITEM_ACCESS_DENIED}}";
                    return false;
                }
            }

            // Only reached when no deny marker matched; the first fitting allow marker opens the
            // container, and access-allow-everyone fits regardless of Param.
            foreach (var item in contents)
            {
                if (item.b.Type == "access"
                    && item.b.Provides == "access-allow-clan"
                    && item.a.Param == actorClanId)
                {
                    return true;
                }

                if (item.b.Type == "access"
                    && item.b.Provides == "access-allow-character"
                    && item.a.ParamEntityUniqueId == entity.UniqueId)
                {
                    return true;
                }

                if (item.b.Type == "access"
                    && item.b.Provides == "access-allow-everyone")
                {
                    return true;
                }
            }

            errorMessage = "{{ERROR.ITEM_ACCESS_DENIED}}";
            return false;
        }

        public bool CanEntityOpen(WorldRuntime world, Entity entity, ItemContainer container)
        {
            string errorMessage = null;
            return CanAccess(world, entity, container, ref errorMessage);
        }

        public bool CanEntityTakeOutItem(WorldRuntime world, Entity entity, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return CanAccess(world, entity, container, ref errorMessage);
        }

        public bool CanEntityPutInItem(WorldRuntime world, Entity entity, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return CanAccess(world, entity, container, ref errorMessage);
        }

        /// <summary>
        /// Always true: this rule limits who acts on the container, not which items it may hold.
        /// </summary>
        public bool CanContainerHoldItem(WorldRuntime world, global::SelleMex.Data.Item.Item item, ItemContainer container, ref string errorMessage)
        {
            return true;
        }

        public bool CanEntityUseItems(WorldRuntime world, Entity entity, ItemContainer container)
        {
            string errorMessage = null;
            return CanAccess(world, entity, container, ref errorMessage);
        }

        public void Init(string text)
        {
            // nothing to do
        }
    }
}
