// Stand-in for the Artemis ECS (the project's fork): the entity, a bag of components with a unique id, tag, group and labels.
using System;
using System.Collections;
using System.Collections.Generic;
using Artemis.Interface;
using Artemis.Utils;

namespace Artemis
{
    public sealed class Entity
    {
        private readonly EntityWorld world;
        private readonly Dictionary<Type, IComponent> components = new Dictionary<Type, IComponent>();
        internal readonly List<string> labels = new List<string>();
        internal bool refreshQueued;
        private string group;

        internal Entity(EntityWorld world, int id, long uniqueId)
        {
            this.world = world;
            Id = id;
            UniqueId = uniqueId;
            IsActive = true;
            Labels = new LabelCollection(this);
        }

        public int Id { get; private set; }

        public long UniqueId { get; private set; }

        public string Tag { get; set; }

        /// <summary>Setting the group moves the entity in the world's GroupManager.</summary>
        public string Group
        {
            get { return group; }
            set
            {
                if (group == value)
                    return;
                world.GroupManager.Move(this, group, value);
                group = value;
            }
        }

        /// <summary>Adding or removing here goes through the world's LabelManager, so both stay in sync.</summary>
        public ICollection<string> Labels { get; private set; }

        /// <summary>True from creation until the world removes the entity after Delete().</summary>
        public bool IsActive { get; internal set; }

        /// <summary>Set by Delete(); the entity stays active until the world's next safe point.</summary>
        public bool DeletingState { get; private set; }

        /// <summary>A snapshot; changing the entity while iterating it is safe.</summary>
        public Bag<IComponent> Components
        {
            get { return Bag<IComponent>.Of(components.Values); }
        }

        internal ICollection<IComponent> ComponentValues { get { return components.Values; } }

        internal bool Has(Type type)
        {
            return components.ContainsKey(type);
        }

        /// <summary>Components are keyed by their runtime type; a different instance of that type is replaced (removed event, then added event).</summary>
        public void AddComponent(IComponent component)
        {
            if (component == null)
                throw new ArgumentNullException("component");
            Type type = component.GetType();
            IComponent old;
            if (components.TryGetValue(type, out old))
            {
                if (ReferenceEquals(old, component))
                    return;
                world.EntityManager.FireRemoved(this, old);
            }
            components[type] = component;
            world.EntityManager.FireAdded(this, component);
            world.QueueRefresh(this);
        }

        public void AddComponent<T>(T component) where T : IComponent
        {
            AddComponent((IComponent)component);
        }

        public T GetComponent<T>() where T : IComponent
        {
            IComponent c;
            return components.TryGetValue(typeof(T), out c) ? (T)c : default(T);
        }

        public bool HasComponent<T>() where T : IComponent
        {
            return components.ContainsKey(typeof(T));
        }

        /// <summary>The removed event fires while the component is still attached.</summary>
        public void RemoveComponent<T>() where T : IComponent
        {
            IComponent c;
            if (!components.TryGetValue(typeof(T), out c))
                return;
            world.EntityManager.FireRemoved(this, c);
            components.Remove(typeof(T));
            world.QueueRefresh(this);
        }

        internal void ClearComponents()
        {
            components.Clear();
        }

        public void Delete()
        {
            if (DeletingState || !IsActive)
                return;
            DeletingState = true;
            world.QueueDelete(this);
        }

        public override string ToString()
        {
            return "Entity " + Id + " (" + UniqueId + ")";
        }

        private sealed class LabelCollection : ICollection<string>
        {
            private readonly Entity entity;

            public LabelCollection(Entity entity)
            {
                this.entity = entity;
            }

            public int Count { get { return entity.labels.Count; } }
            public bool IsReadOnly { get { return false; } }
            public void Add(string item) { entity.world.LabelManager.Add(item, entity); }
            public bool Remove(string item) { return entity.world.LabelManager.RemoveLabel(item, entity); }
            public bool Contains(string item) { return entity.labels.Contains(item); }
            public void CopyTo(string[] array, int arrayIndex) { entity.labels.CopyTo(array, arrayIndex); }
            public IEnumerator<string> GetEnumerator() { return entity.labels.GetEnumerator(); }
            IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

            public void Clear()
            {
                foreach (var label in entity.labels.ToArray())
                    Remove(label);
            }
        }
    }
}
