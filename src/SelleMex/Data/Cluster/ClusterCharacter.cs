/*
 * Converts a player entity to and from a storage record that bundles the entity data with copies
 * of its item containers and the items they list. Create gathers containers from the gear,
 * item-container and secret-stash components and copies them and their items with Data.Copy. Spawn
 * reverses this. It deletes any entity with the same unique id and rebuilds the entity from
 * EntityData. It then hands containers and items to ASItems, which assigns new ids, and rewrites
 * item lists, component container ids and container links through old-to-new id maps.
 */
using System;
using System.Linq;
using Artemis;
using log4net;
using SelleMex.Data.Item;
using SelleMex.Utils;


namespace SelleMex.Data.Cluster
{
    /// <summary>
    /// Player character in storage format (EntityData represents the state of the player).
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class ClusterCharacter
    {
        [ProtoBuf.ProtoMember(1)] public string Id;

        [ProtoBuf.ProtoMember(2)] public EntityStorage EntityData; // player storage format

        [ProtoBuf.ProtoMember(3, OverwriteList = true)]
        public System.Collections.Generic.List<SelleMex.Data.Item.Item> Items;

        [ProtoBuf.ProtoMember(4, OverwriteList = true)]
        public System.Collections.Generic.List<ItemContainer> Containers;

        /// <summary>
        /// Copied from ACOwner, or 0 when the entity has no owner component.
        /// </summary>
        [ProtoBuf.ProtoMember(5)] public int ClanId = 0;

        // do not serialise. in the transaction store directly at the character.
        public int TimestampOfLastStorageFailure;
        /// <summary>
        /// Like the timestamp, this field has no ProtoMember, so it exists only in memory and feeds
        /// FailureBackoffTime.
        /// </summary>
        public int StorageFailureCount;

        public int FailureBackoffTime
        {
            // The value is recomputed on every read from StorageFailureCount, so resetting the
            // count also resets the backoff.
            get { return TimeUtils.BackoffTime(StorageFailureCount, 8, 1); }
        }

        private static readonly ILog log = LogManager.GetLogger(typeof (ClusterCharacter));

        public static ClusterCharacter Create(EntityWorld world, string characterId, EntityStorage entity)
        {
            var cc = new ClusterCharacter
            {
                Id = characterId,
                EntityData = entity
            };

            ACOwner owner = entity.GetComponent<ACOwner>();
            cc.ClanId = owner != null ? owner.ClanId : 0;

            var gear = entity.GetComponent<ACGear>();
            var itemContainer = entity.GetComponent<ACItemContainer>();
            var secretStashOwner = entity.GetComponent<ACSecretStashOwner>();

            // The world must have an ASItems system, because it is used to resolve both containers
            // and items.
            ASItems asItems = world.SystemManager.GetSystem<ASItems>();

            // Null results from GetContainer are filtered out before copying.
            var itemContainers = new System.Collections.Generic.List<ItemContainer>();

            if (gear != null)
            {
                itemContainers.Add(asItems.GetContainer(gear));
            }

            if (itemContainer != null)
            {
                itemContainers.Add(asItems.GetContainer(itemContainer));
            }

            if (secretStashOwner != null)
            {
                itemContainers.Add(asItems.GetContainer(secretStashOwner));
            }

            // Both lists are always created, so a record built by Create never has null lists,
            // even when the entity carries no items.
            cc.Items = new System.Collections.Generic.List<SelleMex.Data.Item.Item>();
            cc.Containers = new System.Collections.Generic.List<ItemContainer>();

            // copy instead of keeping the reference, since the server will take over
            // these objects and they shouldn't be accessible for writes by the game anymore (would be a threadding issue, since
            // these objects can be accessed simultaneously by multiple processes)
            cc.Containers.AddRange(itemContainers.Where(it => (it != null)).Select(it => Data.Copy(it)));

            // Items are collected by following each copied container's ItemIds, so only items
            // referenced by these containers are stored.
            foreach (ItemContainer container in cc.Containers)
            {
                if (container.ItemIds != null)
                {
                    foreach (int itemId in container.ItemIds)
                    {
                        cc.Items.Add(Data.Copy(asItems.FindItem(itemId)));
                    }
                }
            }

            return cc;
        }

        public static ClusterCharacter Create(EntityWorld world, string characterId, Entity entity)
        {
            // Converts the live entity into storage form first, then delegates to the storage
            // overload.
            var storageEntity = ASSerialization.PrepareEntityForStorage(entity, false);
            return Create(world, characterId, storageEntity);
        }

        public static Entity Spawn(ClusterCharacter cc, EntityWorld world)
        {
            // find old entity and delete it (in case we get a double login from the same player)
            Entity oldDuplicateEntity = world.EntityManager.GetEntityByUniqueId(cc.EntityData.UniqueId);
            if (oldDuplicateEntity != null)
            {
                // Removing the earlier entity means the restored one replaces it instead of
                // coexisting under the same unique id.
                oldDuplicateEntity.Delete();
            }

            Entity newEntity = ASSerialization.CreateEntityFromStorageEntity(cc.EntityData, world);

            // ASSerialization.CreateEntityFromStorageEntity is a two-way restore, so POST serialization
            // is also called on the Entities. apply here too.
            ASSerialization.CallPostDeserializationOnEntity(newEntity, world);
            // These maps key on the ids saved in the record. All stored references use those ids,
            // while takeover assigns new ones.
            var oldIdContainerMap = new System.Collections.Generic.Dictionary<int, ItemContainer>();
            var oldIdItemMap = new System.Collections.Generic.Dictionary<int, SelleMex.Data.Item.Item>();

            ASItems aSItems = world.SystemManager.GetSystem<ASItems>();
            
            // Fill in items if the entity is a player. Empty arrays if its a creature/thing.
            if (cc.Containers != null)
            {
                foreach (ItemContainer container in cc.Containers)
                {
                    // The id must be read before TakeOverItemContainer replaces it.
                    var oldId = container.Id;
                    aSItems.TakeOverItemContainer(container); // generates new itemContainer.Id
                    oldIdContainerMap[oldId] = container;
                }

                if (cc.Items != null)
                {
                    foreach (SelleMex.Data.Item.Item item in cc.Items)
                    {
                        var oldId = item.Id;
                        aSItems.TakeOverItem(item); // generates new item.Id
                        oldIdItemMap[oldId] = item;
                    }
                }

                // This runs only after every item has been taken over, so each stored item id can
                // be mapped. For example, a container listing [5, 9] becomes [101, 102] when items
                // 5 and 9 receive ids 101 and 102. An id missing from Items makes the dictionary
                // lookup throw.
                foreach (var kv in oldIdContainerMap)
                {
                    var container = kv.Value;

                    if (container.ItemIds != null)
                    {
                        // translate item ids using oldIdItemMap
                        container.ItemIds = container.ItemIds.Select(it => oldIdItemMap[it].Id).ToList();
                    }
                }

                
                // These components still carry the container ids from storage, which serve as keys
                // into oldIdContainerMap.
                var gear = newEntity.GetComponent<ACGear>();
                var itemContainerOwner = newEntity.GetComponent<ACItemContainer>();
                var secretStashOwner = newEntity.GetComponent<ACSecretStashOwner>();

                // A linked container id above 0 is remapped when that container was part of this
                // record, for example 7 becomes 230. Otherwise the link is logged and cleared to
                // 0.
                Action<ItemContainer> fixLinked = (ItemContainer itemContainer) =>
                {
                    if (itemContainer != null && itemContainer.LinkedItemContainerId > 0)
                    {
                        if (oldIdContainerMap.ContainsKey(itemContainer.LinkedItemContainerId))
                        {
                            itemContainer.LinkedItemContainerId = oldIdContainerMap[itemContainer.LinkedItemContainerId].Id;
                        }
                        else
                        {
                            log.ErrorFormat("could not resolve link to another container because it does point to an external character -> reset to 0");
                            itemContainer.LinkedItemContainerId = 0;
                        }
                    }
                };

                // A component whose container id has no entry in the map is left unchanged.
                if (gear != null && oldIdContainerMap.ContainsKey(gear.ItemContainerId))
                {
                    ItemContainer newIC = oldIdContainerMap[gear.ItemContainerId];
                    gear.ItemContainerId = newIC.Id;
                    gear.ItemContainer = newIC;
                    fixLinked(newIC);
                }

                if (itemContainerOwner != null && oldIdContainerMap.ContainsKey(itemContainerOwner.ItemContainerId))
                {
                    ItemContainer newIC = oldIdContainerMap[itemContainerOwner.ItemContainerId];
                    itemContainerOwner.ItemContainerId = newIC.Id;
                    itemContainerOwner.ItemContainer = newIC;
                    fixLinked(newIC);
                }

                if (secretStashOwner != null && oldIdContainerMap.ContainsKey(secretStashOwner.ItemContainerId))
                {
                    ItemContainer newIC = oldIdContainerMap[secretStashOwner.ItemContainerId];
                    secretStashOwner.ItemContainerId = newIC.Id;
                    secretStashOwner.ItemContainer = newIC;
                    fixLinked(newIC);
                }

            }

            // When Containers is null, the entity is returned without any item or container
            // processing.
            return newEntity;
        }
    }
}
