/*
 * Holds named script values in a dictionary that is serialized with protobuf and created only on
 * first write. Every reader treats a null ValueMap as empty.
 */
using System.Collections.Generic;
using SelleMex.Data.Scripting;
using ProtoBuf;
using System.Xml.Serialization;

namespace SelleMex.Data.Scripting {
    [ProtoContract]
    public class Context {
        [ProtoMember(1, OverwriteList = true)]
        public Dictionary<string, Value> ValueMap;

        public void Set(string key, Value val) {
            if (ValueMap == null) {
                ValueMap = new Dictionary<string, Value>();
            }
            // Assigning through the indexer overwrites an existing key instead of throwing.
            ValueMap[key] = val;
        }

        public bool Has(string key) {
            if (ValueMap == null) {
                return false;
            }
            return ValueMap.ContainsKey(key);
        }

        /// <summary>
        /// When the map exists, a missing key throws KeyNotFoundException; use Has or the overload
        /// with a default when the key may be absent.
        /// </summary>
        public Value Get(string key) {
            if (ValueMap == null) {
                return null;
            }
            return ValueMap[key];
        }

        public Value Get(string key, Value defaultVal) {
            if (ValueMap == null) {
                return defaultVal;
            }
            return ValueMap.ContainsKey(key) ? ValueMap[key] : defaultVal;
        }

        public void Clear() {
            if (ValueMap == null) {
                return;
            }
            ValueMap.Clear();
        }
    }
}
