/*
 * Converts a running game world to a storable form and back, and moves single entities between the
 * live entity world and an offline storage map. Saving copies the world-level fields onto a
 * WorldStorage and turns each active entity into an EntityStorage that holds only its
 * ComponentSerializable components, each after PrepareSerialization. Loading builds a fresh
 * EntityWorld and recreates every stored entity with its tag, group, labels and components. Only
 * after all of them exist does it call PostDeserialization on each serializable component, and
 * then the runtime's own PostDeserialisation. Taking one entity offline or online uses the same
 * two halves, with event broadcasts around them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelleMex.Counter;
using SelleMex.Data;
using Artemis;
using SelleMex.Game;
using Artemis.Interface;
using log4net;

public static class ASSerialization
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASSerialization));

    /// <summary>
    /// throwExceptionsOnError is passed unchanged to each component's PrepareSerialization.
    /// </summary>
    public static EntityStorage PrepareEntityForStorage(Entity entity, bool throwExceptionsOnError)
    {
        var result = new EntityStorage(entity);
        foreach (var c in entity.Components)
        {
            // ignore non Serializable components like EntityComponentValues
            if (!(c is ComponentSerializable))
                continue;
            PrepareComponentForStorage(result, entity, c, throwExceptionsOnError);
        }
        return result;
    }

    public static Entity CreateEntityFromStorageEntity(EntityStorage es, EntityWorld entityWorld)
    {
        // The entity is created with its stored unique id, so ids stay the same across save and
        // load. Components are attached as the stored objects, and no PostDeserialization runs
        // here, so callers must call CallPostDeserializationOnEntity once all needed entities
        // exist.
        var entity = entityWorld.CreateEntity(es.UniqueId);

        // no guarantees that the EntityStorage information is valid!
        if (!string.IsNullOrEmpty(es.Tag))
            entity.Tag = es.Tag;

        if (!string.IsNullOrEmpty(es.Group))
            entity.Group = es.Group;

        // Labels are trimmed before they are registered, so " boss " and "boss" end up as the same
        // label.
        if (es.Labels != null && 0 < es.Labels.Count)
            foreach (var label in es.Labels)
                entityWorld.LabelManager.Add(label.Trim(), entity);

        foreach (var c in es.Components)
            entity.AddComponent(c);
        
        return entity;
    }

    public static void SetupEntitiesFromStorage(WorldStorage storage, EntityWorld entityWorld)
    {
        LinkedList<Entity> createdEntities = new LinkedList<Entity>();
        foreach (var p in storage.Entities)
        {
            // The spawn counter is incremented once per stored entity, before that entity is
            // created.
            CounterGroupGame.EntitySpawns.Increment();
            Entity esEntity = CreateEntityFromStorageEntity(p.Value, entityWorld);
            createdEntities.AddLast(esEntity);
        }

        // needs second loop to emit post deserialization for entity(s) because some serialisation opertaions needs an existing entity
        // and other components on this entity
        foreach (var esEntity in createdEntities)
            CallPostDeserializationOnEntity(esEntity, entityWorld);
    }

    public static void CallPostDeserializationOnEntity(Entity entity, EntityWorld entityWorld)
    {
        foreach (var c in entity.Components)
        {
            var cs = c as ComponentSerializable;
            // ignore non Serializable components like EntityComponentValues
            if (cs == null)
                continue;
            cs.PostDeserialization(entity, entityWorld);
        }
    }

    /// <summary>
    /// World-level fields are taken from storage as they are, without conversion.
    /// </summary>
    public static WorldRuntime DeserializeWorld(WorldStorage storage)
    {
        WorldRuntime result = new WorldRuntime();
        result.Clock = storage.Clock;
        result.CharacterIdEntityUniqueIdMap = storage.CharacterIdEntityIdMap;
        result.CharacterIdLastKnownLocationMap = storage.CharacterIdLastKnownLocationMap;
        result.EntitiesOffline = storage.EntitiesOffline;
        result.IsWorldSetupNecessary = storage.IsWorldSetupNecessary;
        result.IsCharacterCreationForbidden = storage.IsCharacterCreationForbidden;
        result.IsWorldEnded = storage.IsWorldEnded;
        result.UnixTimestampOfWorldEnd = storage.UnixTimestampOfWorldEnd;
        result.WorldEndFinalProcessTicks = storage.WorldEndFinalProcessTicks;
        result.SkillInstances = storage.SkillInstances;
        result.CharacterGeneralStorageMap = storage.CharacterGeneralStorageMap;
        result.ReleasedCharacterMap = storage.ReleasedCharacterMap;
        result.ClusterCharactersToSaveMap = storage.ClusterCharactersToSaveMap;
        result.IsWorldEndReleaseCharactersTriggered = storage.IsWorldEndReleaseCharactersTriggered;
        result.UnprocessesStatisticUpdates = storage.UnprocessesStatisticUpdates;
        result.CcuHourlyAvg = storage.CcuHourlyAvg;
        result.CcuHourlyMax = storage.CcuHourlyMax;
        result.WelcomeText = storage.WelcomeText;
        result.SpawnedPhases = storage.SpawnedPhases;

        // The entity world is filled before PostDeserialisation runs, so the runtime's post step
        // sees every restored entity with its components already post-deserialized.
        result.EntityWorld = new EntityWorld(false, true, false);
        SetupEntitiesFromStorage(storage, result.EntityWorld);
        result.PostDeserialisation();

        return result;
    }

    public static WorldStorage PrepareWorldForSerialization(WorldRuntime world, int version, bool throwExceptionsOnError)
    {
        WorldStorage result = new WorldStorage();
        result.Version = version;
        result.Clock = world.Clock;

        result.Entities = new Dictionary<long, EntityStorage>();
        result.CharacterIdEntityIdMap = world.CharacterIdEntityUniqueIdMap;
        result.CharacterIdLastKnownLocationMap = world.CharacterIdLastKnownLocationMap;
        result.EntitiesOffline = world.EntitiesOffline;

        result.IsCharacterCreationForbidden = world.IsCharacterCreationForbidden;
        result.IsWorldEnded = world.IsWorldEnded;
        result.UnixTimestampOfWorldEnd = world.UnixTimestampOfWorldEnd;
        result.WorldEndFinalProcessTicks = world.WorldEndFinalProcessTicks;
        result.IsWorldSetupNecessary = world.IsWorldSetupNecessary;
        result.SkillInstances = world.SkillInstances;

        result.CharacterGeneralStorageMap = world.CharacterGeneralStorageMap;
        result.ReleasedCharacterMap = world.ReleasedCharacterMap;
        result.ClusterCharactersToSaveMap = world.ClusterCharactersToSaveMap;
        result.IsWorldEndReleaseCharactersTriggered = world.IsWorldEndReleaseCharactersTriggered;

        result.UnprocessesStatisticUpdates = world.UnprocessesStatisticUpdates;

        // Only the two hourly CCU values are copied into new lists with ToList, and a null stays
        // null.
        result.CcuHourlyAvg = (world.CcuHourlyAvg != null) ? world.CcuHourlyAvg.ToList() : null;
        result.CcuHourlyMax = (world.CcuHourlyMax != null) ? world.CcuHourlyMax.ToList() : null;
        result.WelcomeText = world.WelcomeText;
        result.SpawnedPhases = world.SpawnedPhases;

        // add entities
        foreach (Entity entity in world.EntityWorld.EntityManager.ActiveEntities)
        {
            // Null entries in ActiveEntities are skipped. Entities are keyed by UniqueId, so a
            // repeated id replaces the earlier entry.
            if (entity == null)
                continue;
            EntityStorage es = PrepareEntityForStorage(entity, throwExceptionsOnError);
            result.Entities[es.UniqueId] = es;
        }
        return result;
    }

    private static void PrepareComponentForStorage(EntityStorage storage, Entity entity, IComponent component, bool throwExceptionsOnError)
    {
        var csr = component as ComponentSerializable;
        // A component that is not serializable is logged and skipped rather than stopping the
        // whole save.
        if (csr == null)
        {
            log.ErrorFormat("component {0} in {1} is not serializable", component, entity);
            return;
        }
        csr.PrepareSerialization(throwExceptionsOnError);
        storage.Components.Add(csr);
    }

    #region entity offline / online

    /// <summary>
    /// Takes a online entity and converts it to a offline one. Deletes the entity.
    /// </summary>
    /// <param name="entity"></param>
    public static void TakeEntityOffline(WorldRuntime world, Entity entity)
    {
        // ENTITY_OFFLINE_PRE goes out while the entity is still live and not yet captured. The
        // snapshot never throws on component errors, and it replaces any earlier offline entry for
        // the same id. CHARACTER_LEAVE follows once the snapshot is stored, and the entity is
        // deleted last.
        EventBus.Broadcast(EventBusEvent.ENTITY_OFFLINE_PRE, entity);

        // convert to EntityStorage and save
        EntityStorage storage = ASSerialization.PrepareEntityForStorage(entity, false);

        // world persistence
        if (world.EntitiesOffline == null)
            world.EntitiesOffline = new Dictionary<long, EntityStorage>();
        world.EntitiesOffline[entity.UniqueId] = storage;

        EventBus.Broadcast(EventBusEvent.CHARACTER_LEAVE, entity);

        // delete in world
        entity.Delete();
    }

    /// <summary>
    /// Takes a entity off and puts it alive in the world
    /// </summary>
    /// <param name="es"></param>
    /// <returns>the runtime Entity</returns>
    public static Entity TakeEntityOnline(WorldRuntime world, EntityStorage es)
    {
        // create in world
        Entity entity = ASSerialization.CreateEntityFromStorageEntity(es, world.EntityWorld);
        // The entity is created before its offline entry is removed, and the removal uses the id
        // of the new entity. Post-deserialization runs only after that, so ENTITY_ONLINE_POST
        // listeners receive a fully restored entity.
        if (world.EntitiesOffline == null)
            world.EntitiesOffline = new Dictionary<long, EntityStorage>();
        world.EntitiesOffline.Remove(entity.UniqueId);

        ASSerialization.CallPostDeserializationOnEntity(entity, world.EntityWorld);

        EventBus.Broadcast(EventBusEvent.ENTITY_ONLINE_POST, entity);

        return entity;
    }

    #endregion
}
