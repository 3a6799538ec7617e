using System;
using System.Collections.Generic;
using ProtoBuf;
using log4net;

namespace SelleMex.Data {
    /// <summary>
    /// Definition of the collection of skins usable in a match.
    /// </summary>
    [ProtoContract]
    public class Skins {
        /// <summary>
        /// A map stating a list of skins for a specific context and asset name.
        /// </summary>
        [ProtoMember(1, OverwriteList = true)]
        private Dictionary<string, List<FeatureSkinInfo>> contextAssetToFeatureSkinMap = new Dictionary<string, List<FeatureSkinInfo>>();

        /// <summary>
        /// Logger for unit.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(Skins));

        /// <summary>
        /// Clears all skins.
        /// </summary>
        public void Clear() {
            contextAssetToFeatureSkinMap.Clear();
        }

        /// <summary>
        /// Get the key for a specific skin.
        /// </summary>
        /// <returns>The key.</returns>
        /// <param name="context">Context.</param>
        /// <param name="asset">Asset name.</param>
        private string Key(string context, string asset) {
            // Context and asset are joined with "/", so a context ending in or an asset starting
            // with "/" can collide with another pair.
            return context + "/" + asset;
        }

        /// <summary>
        /// Sets the skin.
        /// </summary>
        /// <param name="context">Context.</param>
        /// <param name="asset">Asset.</param>
        /// <param name="skin">Skin.</param>
        /// <param name="feature">Feature.</param>
        public void SetSkin(string context, string asset, string skin, string feature = null) {
            // Appends rather than replaces, so the earliest entry for a key wins in
            // GetSkinIfPossible.
            string key = Key(context, asset);
            if (contextAssetToFeatureSkinMap == null) {
                contextAssetToFeatureSkinMap = new Dictionary<string, List<FeatureSkinInfo>>();
            }
            if (!contextAssetToFeatureSkinMap.ContainsKey(key)) {
                contextAssetToFeatureSkinMap[key] = new List<FeatureSkinInfo>();
            }
            contextAssetToFeatureSkinMap[key].Add(new FeatureSkinInfo() { Feature = feature, Skin = skin });
        }

        /// <summary>
        /// Gets the skin if possible for the given context, asset name and features.
        /// </summary>
        /// <returns>Skin.</returns>
        /// <param name="context">Context.</param>
        /// <param name="asset">Asset.</param>
        /// <param name="features">Features.</param>
        public string GetSkinIfPossible(string context, string asset, List<string> features) {
            // Null map can result from deserialization, so it is recreated instead of failing.
            if (contextAssetToFeatureSkinMap == null) {
                contextAssetToFeatureSkinMap = new Dictionary<string, List<FeatureSkinInfo>>();
            }
            string key = Key(context, asset);
            List<FeatureSkinInfo> featureSkinInfos = null;
            if (contextAssetToFeatureSkinMap.TryGetValue(key, out featureSkinInfos)) {
                for (int i = 0; i < featureSkinInfos.Count; i++) {
                    FeatureSkinInfo fsi = featureSkinInfos[i];
                    if (fsi != null) {
                        // An entry without a feature matches always, so placed before featured
                        // entries it shadows them.
                        if (fsi.Feature == null || (features != null && features.Contains(fsi.Feature))) {
                            if (log.IsDebugEnabled) {
                                log.DebugFormat("skin override {0} -> {1}", asset, fsi.Skin);
                            }
                            return fsi.Skin;
                        }
                    }
                }
            }
            if (log.IsDebugEnabled) {
                log.DebugFormat("no skin override for given features for {0}", asset);
            }
            // With no match the asset name itself is returned, so callers always get a usable
            // name.
            return asset;
        }

        /// <summary>
        /// Gets a textual description of this instance.
        /// </summary>
        /// <returns>A string that represents the current.</returns>
        public override string ToString() {
            return String.Format("Skins[contextAssetToFeatureSkinMap={0}]",
                                 (contextAssetToFeatureSkinMap != null ? contextAssetToFeatureSkinMap.Count : 0));
        }

        [ProtoContract]
        public class FeatureSkinInfo {
            [ProtoMember(1)]
            public string Feature;

            [ProtoMember(2)]
            public string Skin;
        }
    }
}
