/*
 * Keeps named float counters in a map that protobuf-net serializes as member 1. Inc adds to a key
 * or creates it, Dec adds the negated amount, Set overwrites, Get reports a missing key as null,
 * and Enum streams the entries as pairs.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace SelleMex.Game.Statistics
{
    [ProtoContract]
    public class StatisticsDictionary : IStatistics
    {
        /// <summary>
        /// OverwriteList makes protobuf-net replace this map's contents on deserialization instead
        /// of merging into the entries already present.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        private Dictionary<string, float> valueMap = new Dictionary<string, float>();

        public void Inc(String key, float value)
        {
            var oldV = 0f;
            if (this.valueMap.TryGetValue(key, out oldV))
            {
                oldV = oldV + value;

            }
            else
            {
                oldV = value;
            }
            this.valueMap[key] = oldV;
        }

        public void Dec(String key, float value)
        {
            Inc(key, -value);
        }

        public void Set(String key, float value)
        {
            this.valueMap[key] = value;
        }

        /// <summary>
        /// Null, not 0, marks an absent key, so a stored 0 stays distinguishable from a key that
        /// was never set.
        /// </summary>
        public float? Get(String key)
        {
            var result = 0f;
            if (this.valueMap.TryGetValue(key, out result))
            {
                return result;
            }
            return null;
        }

        public IEnumerable<UKTuple<String, float>> Enum()
        {
            foreach (var kvp in this.valueMap)
            {
                yield return new UKTuple<String, float>(kvp.Key, kvp.Value);
            }
        }

    }
}
