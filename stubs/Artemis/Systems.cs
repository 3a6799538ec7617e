// Stand-in for the Artemis ECS (the project's fork): the entity system base classes.
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis.Blackboard;

namespace Artemis.System
{
    /// <summary>
    /// Holds the entities its aspect matches (OnAdded/OnRemoved when one starts or stops matching).
    /// Process() runs Begin, ProcessEntities and End when CheckProcessing allows.
    /// </summary>
    public abstract class EntitySystem
    {
        protected EntityWorld entityWorld;
        private readonly Aspect aspect;
        private readonly Dictionary<int, Entity> actives = new Dictionary<int, Entity>();

        protected EntitySystem(Aspect aspect)
        {
            this.aspect = aspect ?? Aspect.Empty();
            IsEnabled = true;
        }

        /// <summary>Matches entities that have all the types.</summary>
        protected EntitySystem(params Type[] types)
            : this(Aspect.All(types)) { }

        public static BlackBoard BlackBoard { get; protected set; } = new BlackBoard();

        public IEnumerable<Entity> ActiveEntities { get { return actives.Values; } }

        public EntityWorld EntityWorld
        {
            get { return entityWorld; }
            protected set { entityWorld = value; }
        }

        public bool IsEnabled { get; set; }

        protected static Type[] GetMergedTypes(Type requiredType, params Type[] otherTypes)
        {
            return new[] { requiredType }.Concat(otherTypes ?? new Type[0]).ToArray();
        }

        internal void Attach(EntityWorld world)
        {
            entityWorld = world;
        }

        internal void Refresh(Entity entity, bool deleted)
        {
            bool contains = actives.ContainsKey(entity.Id);
            bool interested = !deleted && aspect.Interests(entity);
            if (interested && !contains)
            {
                actives.Add(entity.Id, entity);
                OnAdded(entity);
            }
            else if (!interested && contains)
            {
                actives.Remove(entity.Id);
                OnRemoved(entity);
            }
        }

        public virtual void LoadContent() { }
        public virtual void UnloadContent() { }
        public virtual void OnAdded(Entity entity) { }
        public virtual void OnRemoved(Entity entity) { }

        /// <summary>Also the way for the host to run an ExecutionType.Manual system.</summary>
        public virtual void Process()
        {
            EntityWorld.Guarded(entityWorld, () =>
            {
                if (CheckProcessing())
                {
                    Begin();
                    ProcessEntities(actives);
                    End();
                }
            });
        }

        protected virtual bool CheckProcessing()
        {
            return IsEnabled;
        }

        protected virtual void Begin() { }
        protected virtual void ProcessEntities(IDictionary<int, Entity> entities) { }
        protected virtual void End() { }
    }

    public abstract class EntityProcessingSystem : EntitySystem
    {
        protected EntityProcessingSystem(Aspect aspect)
            : base(aspect) { }

        public abstract void Process(Entity entity);

        protected override void ProcessEntities(IDictionary<int, Entity> entities)
        {
            foreach (var entity in entities.Values)
                Process(entity);
        }
    }

    /// <summary>Runs once the world Deltas summed since the last run reach the interval.</summary>
    public abstract class IntervalEntitySystem : EntitySystem
    {
        private readonly long interval;
        private long accumulated;

        protected IntervalEntitySystem(TimeSpan timeSpan, Aspect aspect)
            : base(aspect)
        {
            interval = timeSpan.Ticks;
        }

        protected override bool CheckProcessing()
        {
            accumulated += EntityWorld.Delta;
            if (accumulated < interval)
                return false;
            accumulated -= interval;
            return IsEnabled;
        }
    }

    public abstract class IntervalEntityProcessingSystem : IntervalEntitySystem
    {
        protected IntervalEntityProcessingSystem(TimeSpan timeSpan, Aspect aspect)
            : base(timeSpan, aspect) { }

        public abstract void Process(Entity entity);

        protected override void ProcessEntities(IDictionary<int, Entity> entities)
        {
            foreach (var entity in entities.Values)
                Process(entity);
        }
    }
}
