// Stand-in for the Artemis ECS (the project's fork): the world (entities, managers, template and system registration, game loop) and Aspect.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;

namespace Artemis
{
    /// <summary>
    /// Host use: InitializeAll(assemblies) once (registers every [ArtemisEntitySystem] and
    /// [ArtemisEntityTemplate] class, then runs LoadContent), then per tick Update(deltaTicks),
    /// Draw(), and Process() on each of SystemManager.ManualSystems.
    /// Entities that start or stop matching a system, and deleted entities, are settled at safe
    /// points: before each system runs (never while one is processing) and at the end of Update/Draw.
    /// </summary>
    public sealed class EntityWorld
    {
        private readonly bool processAttributes;
        private readonly Dictionary<string, IEntityTemplate> templates = new Dictionary<string, IEntityTemplate>();
        private readonly List<Entity> refreshQueue = new List<Entity>();
        private readonly List<Entity> deleteQueue = new List<Entity>();
        internal int processingDepth;

        public EntityWorld(bool isSortedEntities = false, bool processAttributes = true, bool initializeAll = false)
        {
            this.processAttributes = processAttributes;
            EntityManager = new EntityManager(this);
            GroupManager = new GroupManager();
            LabelManager = new LabelManager();
            SystemManager = new SystemManager(this);
            if (initializeAll)
                InitializeAll();
        }

        /// <summary>Length of the current Update step in TimeSpan ticks.</summary>
        public long Delta { get; private set; }

        public EntityManager EntityManager { get; private set; }

        public GroupManager GroupManager { get; private set; }

        public SystemManager SystemManager { get; private set; }

        public LabelManager LabelManager { get; private set; }

        /// <summary>Without a unique id a new random positive one is chosen.</summary>
        public Entity CreateEntity(long? entityUniqueId = null)
        {
            Entity entity = EntityManager.Create(entityUniqueId);
            QueueRefresh(entity);
            return entity;
        }

        public Entity GetEntity(int entityId)
        {
            return EntityManager.Get(entityId);
        }

        /// <summary>Scans the given assemblies (all loaded ones when none are given).</summary>
        public void InitializeAll(params Assembly[] assemblies)
        {
            if (!processAttributes)
                return;
            if (assemblies == null || assemblies.Length == 0)
                assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var added = new List<EntitySystemEntry>();
            foreach (var type in assemblies.SelectMany(LoadableTypes).Where(t => t.IsClass && !t.IsAbstract))
            {
                var sys = type.GetCustomAttribute<ArtemisEntitySystem>();
                if (sys != null && typeof(EntitySystem).IsAssignableFrom(type))
                {
                    var entry = SystemManager.Register((EntitySystem)Activator.CreateInstance(type), sys);
                    if (entry != null)
                        added.Add(entry);
                }
                var tpl = type.GetCustomAttribute<ArtemisEntityTemplate>();
                if (tpl != null && typeof(IEntityTemplate).IsAssignableFrom(type) && !templates.ContainsKey(tpl.Name))
                    templates[tpl.Name] = (IEntityTemplate)Activator.CreateInstance(type);
            }
            foreach (var entry in added.OrderBy(e => e.Layer))
                entry.Instance.LoadContent();
            foreach (var entity in EntityManager.ActiveEntities)
                QueueRefresh(entity);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }

        /// <summary>Returns null when no [ArtemisEntityTemplate] has this name.</summary>
        public Entity CreateEntityFromTemplate(string name, params object[] args)
        {
            IEntityTemplate template;
            if (name == null || !templates.TryGetValue(name, out template))
                return null;
            return template.BuildEntity(CreateEntity(), this, args ?? new object[0]);
        }

        public void Update(long deltaTicks)
        {
            Delta = deltaTicks;
            SystemManager.Run(GameLoopType.Update);
            Refresh();
        }

        public void Draw()
        {
            SystemManager.Run(GameLoopType.Draw);
            Refresh();
        }

        public void UnloadContent()
        {
            foreach (var entry in SystemManager.Entries)
                entry.Instance.UnloadContent();
        }

        internal void QueueRefresh(Entity entity)
        {
            if (!entity.refreshQueued && entity.IsActive)
            {
                entity.refreshQueued = true;
                refreshQueue.Add(entity);
            }
        }

        internal void QueueDelete(Entity entity)
        {
            deleteQueue.Add(entity);
        }

        /// <summary>Runs a system step after settling queued changes; nested steps settle nothing.</summary>
        internal static void Guarded(EntityWorld world, Action step)
        {
            if (world == null)
            {
                step();
                return;
            }
            world.Refresh();
            world.processingDepth++;
            try
            {
                step();
            }
            finally
            {
                world.processingDepth--;
            }
        }

        /// <summary>Settles queued changes and deletions, unless a system is processing right now.</summary>
        internal void Refresh()
        {
            if (processingDepth > 0)
                return;
            while (refreshQueue.Count > 0 || deleteQueue.Count > 0)
            {
                if (refreshQueue.Count > 0)
                {
                    var batch = refreshQueue.ToArray();
                    refreshQueue.Clear();
                    foreach (var entity in batch)
                    {
                        entity.refreshQueued = false;
                        if (entity.IsActive && !entity.DeletingState)
                            SystemManager.Refresh(entity, false);
                    }
                }
                else
                {
                    var batch = deleteQueue.ToArray();
                    deleteQueue.Clear();
                    foreach (var entity in batch)
                    {
                        SystemManager.Refresh(entity, true);
                        EntityManager.Remove(entity);
                    }
                }
            }
        }
    }

    public class Aspect
    {
        private Type[] all = new Type[0];
        private Type[] one = new Type[0];

        /// <summary>Matches entities that have every one of the types.</summary>
        public static Aspect All(params Type[] types)
        {
            return new Aspect { all = types ?? new Type[0] };
        }

        /// <summary>Matches entities that have at least one of the types.</summary>
        public static Aspect One(params Type[] types)
        {
            return new Aspect { one = types ?? new Type[0] };
        }

        /// <summary>Matches no entity.</summary>
        public static Aspect Empty()
        {
            return new Aspect();
        }

        internal bool Interests(Entity entity)
        {
            if (all.Length == 0 && one.Length == 0)
                return false;
            return all.All(entity.Has) && (one.Length == 0 || one.Any(entity.Has));
        }
    }

    /// <summary>Identifies a component class (one instance per class, from ComponentTypeManager).</summary>
    public sealed class ComponentType
    {
        internal ComponentType() { }
    }
}
