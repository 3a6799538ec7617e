// Stand-in for the Artemis ECS (the project's fork): attributes, interfaces, Bag<T> and the BlackBoard.
using System;
using System.Collections;
using System.Collections.Generic;
using Artemis.Manager;

namespace Artemis.Attributes
{
    /// <summary>Marks a system that EntityWorld.InitializeAll registers.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ArtemisEntitySystem : Attribute
    {
        public GameLoopType GameLoopType { get; set; }
        public int Layer { get; set; }
        public ExecutionType ExecutionType { get; set; }
    }

    /// <summary>Marks an IEntityTemplate that EntityWorld.CreateEntityFromTemplate finds by name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ArtemisEntityTemplate : Attribute
    {
        public ArtemisEntityTemplate(string name)
        {
            Name = name;
        }

        internal string Name { get; private set; }
    }

    /// <summary>Pool settings of a component class; components are not pooled here.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ArtemisComponentPool : Attribute
    {
        public int InitialSize { get; set; }
        public int ResizeSize { get; set; }
        public bool IsResizable { get; set; }
        public bool IsSupportMultiThread { get; set; }
    }
}

namespace Artemis.Interface
{
    public interface IComponent { }

    public interface IEntityTemplate
    {
        Entity BuildEntity(Entity entity, EntityWorld entityWorld, params object[] args);
    }
}

namespace Artemis.Utils
{
    /// <summary>A growable array. Remove moves the last element into the gap.</summary>
    public class Bag<T> : IEnumerable<T>
    {
        private T[] items;

        public Bag(int capacity = 16)
        {
            items = new T[Math.Max(capacity, 1)];
        }

        internal static Bag<T> Of(IEnumerable<T> elements)
        {
            var bag = new Bag<T>();
            foreach (var element in elements)
                bag.Add(element);
            return bag;
        }

        public int Count { get; private set; }

        /// <summary>Setting past the end grows the bag.</summary>
        public T this[int index]
        {
            get { return items[index]; }
            set
            {
                if (index >= items.Length)
                    Array.Resize(ref items, Math.Max(index + 1, items.Length * 2));
                items[index] = value;
                if (index >= Count)
                    Count = index + 1;
            }
        }

        public void Add(T element)
        {
            this[Count] = element;
        }

        public void Clear()
        {
            Array.Clear(items, 0, Count);
            Count = 0;
        }

        public bool Contains(T element)
        {
            return Array.IndexOf(items, element, 0, Count) >= 0;
        }

        public bool Remove(T element)
        {
            int index = Array.IndexOf(items, element, 0, Count);
            if (index < 0)
                return false;
            items[index] = items[--Count];
            items[Count] = default(T);
            return true;
        }

        /// <summary>Walks by index, so adding or removing while iterating does not throw.</summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
                yield return items[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Artemis.Blackboard
{
    /// <summary>Named values shared by the systems (EntitySystem.BlackBoard).</summary>
    public class BlackBoard
    {
        private readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        /// <summary>default(T) when the name is unset or holds another type.</summary>
        public T GetEntry<T>(string name)
        {
            object value;
            lock (entries)
                entries.TryGetValue(name, out value);
            return value is T ? (T)value : default(T);
        }

        public void SetEntry<T>(string name, T intel)
        {
            lock (entries)
                entries[name] = intel;
        }
    }
}
