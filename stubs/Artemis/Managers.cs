// Stand-in for the Artemis ECS (the project's fork): entity, system, group, label and component-type managers and the loop enums.
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.System;
using Artemis.Utils;

namespace Artemis.Manager
{
    public enum ExecutionType { Synchronous, Asynchronous, During, Sequential, Manual }

    public enum GameLoopType { Update, Draw }

    public delegate void AddedComponentHandler(Entity entity, IComponent component);

    public delegate void RemovedComponentHandler(Entity entity, IComponent component);

    public sealed class EntityManager
    {
        private static readonly Random random = new Random();
        private readonly EntityWorld world;
        private readonly Dictionary<int, Entity> byId = new Dictionary<int, Entity>();
        private readonly Dictionary<long, Entity> byUniqueId = new Dictionary<long, Entity>();
        private int nextId;

        internal EntityManager(EntityWorld world)
        {
            this.world = world;
            ActiveEntities = new Bag<Entity>();
        }

        public event AddedComponentHandler AddedComponentEvent;

        public event RemovedComponentHandler RemovedComponentEvent;

        /// <summary>Every entity in the world, including those marked for deletion.</summary>
        public Bag<Entity> ActiveEntities { get; private set; }

        public Bag<IComponent> GetComponents(Entity entity)
        {
            return entity.Components;
        }

        /// <summary>A new bag of the active entities the aspect matches.</summary>
        public Bag<Entity> GetEntities(Aspect aspect)
        {
            return Bag<Entity>.Of(ActiveEntities.Where(aspect.Interests));
        }

        public Entity GetEntityByUniqueId(long entityUniqueId)
        {
            Entity entity;
            return byUniqueId.TryGetValue(entityUniqueId, out entity) ? entity : null;
        }

        internal Entity Get(int id)
        {
            Entity entity;
            return byId.TryGetValue(id, out entity) ? entity : null;
        }

        internal Entity Create(long? uniqueId)
        {
            long uid = uniqueId ?? NewUniqueId();
            var entity = new Entity(world, ++nextId, uid);
            byId[entity.Id] = entity;
            byUniqueId[uid] = entity;
            ActiveEntities.Add(entity);
            return entity;
        }

        // Positive and below 2^53, so it survives a trip through a double.
        private long NewUniqueId()
        {
            long uid;
            do
            {
                lock (random)
                    uid = random.NextInt64(1, 1L << 53);
            } while (byUniqueId.ContainsKey(uid));
            return uid;
        }

        internal void FireAdded(Entity entity, IComponent component)
        {
            AddedComponentEvent?.Invoke(entity, component);
        }

        internal void FireRemoved(Entity entity, IComponent component)
        {
            RemovedComponentEvent?.Invoke(entity, component);
        }

        /// <summary>Removed events fire for every component while all are still attached, then the entity leaves the world.</summary>
        internal void Remove(Entity entity)
        {
            foreach (var component in entity.ComponentValues.ToArray())
                FireRemoved(entity, component);
            entity.ClearComponents();
            world.GroupManager.Move(entity, entity.Group, null);
            world.LabelManager.RemoveAll(entity);
            byId.Remove(entity.Id);
            Entity current;
            if (byUniqueId.TryGetValue(entity.UniqueId, out current) && current == entity)
                byUniqueId.Remove(entity.UniqueId);
            ActiveEntities.Remove(entity);
            entity.IsActive = false;
        }
    }

    internal sealed class EntitySystemEntry
    {
        public EntitySystem Instance;
        public GameLoopType GameLoopType;
        public ExecutionType ExecutionType;
        public int Layer;
    }

    /// <summary>
    /// Systems run in Layer order (ties by class name) within their GameLoopType. Asynchronous,
    /// During and Sequential systems run like Synchronous ones, one after another on the calling
    /// thread. Manual systems only run when the host calls their Process().
    /// </summary>
    public sealed class SystemManager
    {
        private readonly EntityWorld world;
        private readonly List<EntitySystemEntry> entries = new List<EntitySystemEntry>();
        private readonly Dictionary<Type, EntitySystem> byType = new Dictionary<Type, EntitySystem>();

        internal SystemManager(EntityWorld world)
        {
            this.world = world;
        }

        internal IEnumerable<EntitySystemEntry> Entries { get { return entries; } }

        /// <summary>The registered ExecutionType.Manual systems in Layer order.</summary>
        public IEnumerable<EntitySystem> ManualSystems
        {
            get { return entries.Where(e => e.ExecutionType == ExecutionType.Manual).Select(e => e.Instance).ToList(); }
        }

        public T GetSystem<T>() where T : EntitySystem
        {
            EntitySystem system;
            if (byType.TryGetValue(typeof(T), out system))
                return (T)system;
            return entries.Select(e => e.Instance).OfType<T>().FirstOrDefault();
        }

        internal EntitySystemEntry Register(EntitySystem system, ArtemisEntitySystem attribute)
        {
            if (byType.ContainsKey(system.GetType()))
                return null;
            system.Attach(world);
            var entry = new EntitySystemEntry { Instance = system, GameLoopType = attribute.GameLoopType, ExecutionType = attribute.ExecutionType, Layer = attribute.Layer };
            entries.Add(entry);
            entries.Sort((a, b) => a.Layer != b.Layer ? a.Layer.CompareTo(b.Layer) : string.CompareOrdinal(a.Instance.GetType().FullName, b.Instance.GetType().FullName));
            byType[system.GetType()] = system;
            return entry;
        }

        internal void Run(GameLoopType loop)
        {
            foreach (var entry in entries.ToArray())
            {
                if (entry.GameLoopType != loop || entry.ExecutionType == ExecutionType.Manual)
                    continue;
                EntityWorld.Guarded(world, entry.Instance.Process);
            }
        }

        internal void Refresh(Entity entity, bool deleted)
        {
            foreach (var entry in entries)
                entry.Instance.Refresh(entity, deleted);
        }
    }

    public sealed class GroupManager
    {
        private readonly Dictionary<string, List<Entity>> groups = new Dictionary<string, List<Entity>>();

        /// <summary>A new bag of the entities in the group.</summary>
        public Bag<Entity> GetEntities(string group)
        {
            return LabelManager.ToBag(groups, group);
        }

        internal void Move(Entity entity, string from, string to)
        {
            List<Entity> list;
            if (from != null && groups.TryGetValue(from, out list))
                list.Remove(entity);
            if (!string.IsNullOrEmpty(to) && entity.IsActive)
            {
                if (!groups.TryGetValue(to, out list))
                    groups[to] = list = new List<Entity>();
                list.Add(entity);
            }
        }
    }

    public sealed class LabelManager
    {
        private readonly Dictionary<string, List<Entity>> labels = new Dictionary<string, List<Entity>>();

        public void Add(string label, Entity entity)
        {
            if (label == null || !entity.IsActive || entity.labels.Contains(label))
                return;
            entity.labels.Add(label);
            List<Entity> list;
            if (!labels.TryGetValue(label, out list))
                labels[label] = list = new List<Entity>();
            list.Add(entity);
        }

        public void Remove(string label, Entity entity)
        {
            RemoveLabel(label, entity);
        }

        internal bool RemoveLabel(string label, Entity entity)
        {
            if (label == null || !entity.labels.Remove(label))
                return false;
            labels[label].Remove(entity);
            return true;
        }

        public bool HasLabel(string label, Entity entity)
        {
            return entity.labels.Contains(label);
        }

        /// <summary>A new bag of the labelled entities, in the order they got the label.</summary>
        public Bag<Entity> GetEntities(string label)
        {
            return ToBag(labels, label);
        }

        internal void RemoveAll(Entity entity)
        {
            foreach (var label in entity.labels.ToArray())
                RemoveLabel(label, entity);
        }

        internal static Bag<Entity> ToBag(Dictionary<string, List<Entity>> map, string key)
        {
            List<Entity> list;
            return Bag<Entity>.Of(key != null && map.TryGetValue(key, out list) ? list : new List<Entity>());
        }
    }

    public static class ComponentTypeManager
    {
        private static readonly Dictionary<Type, ComponentType> types = new Dictionary<Type, ComponentType>();

        /// <summary>The same ComponentType instance for the same component class.</summary>
        public static ComponentType GetTypeFor(Type component)
        {
            lock (types)
            {
                ComponentType result;
                if (!types.TryGetValue(component, out result))
                    types[component] = result = new ComponentType();
                return result;
            }
        }
    }
}
