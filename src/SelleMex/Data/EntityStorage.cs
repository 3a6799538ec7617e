/*
 * Stores an entity's unique id, tag, group, labels and serializable components as a protobuf
 * contract. The second constructor builds it from an Artemis Entity.
 */
using System.Collections.Generic;
using System.Linq;
using Artemis;
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public class EntityStorage
    {
        [ProtoMember(1)] public long UniqueId;
        [ProtoMember(2)] public string Tag;
        [ProtoMember(3)] public string Group;
        [ProtoMember(4, OverwriteList = true)] public List<ComponentSerializable> Components = new List<ComponentSerializable>();
        [ProtoMember(5, OverwriteList = true)] public List<string> Labels = new List<string>();

        public EntityStorage()
        {
        }

        public T GetComponent<T>() where T : ComponentSerializable
        {
            if (Components == null) return null;
            // Matches the exact runtime type, so a component whose type derives from T is not
            // returned. Returns null when nothing matches.
            return (T)Components.FirstOrDefault(it => it.GetType().Equals(typeof(T)));
        }

        /// <summary>
        /// Copies identity and labels only. Components stays the empty list from its initializer.
        /// </summary>
        public EntityStorage(Entity e)
        {
            UniqueId = e.UniqueId;
            Tag = e.Tag;
            Group = e.Group;
            Labels.Clear();
            foreach (var l in e.Labels)
                Labels.Add(l);
        }
    }
}
