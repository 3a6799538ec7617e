/*
 * Maps each context and name pair to a provider delegate; Get finds the provider for the pair and
 * calls it with the world, entity and clan id, so values are computed on each request and only the
 * providers are stored.
 */
using System.Collections.Generic;
using SelleMex.Data;
using SelleMex.Data.Scripting;

namespace SelleMex.Game {
    public class DataStore {

        public delegate Value ProviderCall(WorldRuntime world, Artemis.Entity e, int clanId);

        Dictionary<string, ProviderCall> providerMap = new Dictionary<string, ProviderCall>();

        /// <summary>
        /// Joins with a dot, so ("a.b", "c") and ("a", "b.c") address the same entry.
        /// </summary>
        string Key(string context, string name) {
            return context + "." + name;
        }
        public Value Get(WorldRuntime world, Artemis.Entity e, int clanId, string context, string name) {
            ProviderCall provider;
            if (providerMap.TryGetValue(Key(context, name), out provider)) {
                return provider(world, e, clanId);
            } else {
                throw new GameExceptions(string.Format("data storage key {0}.{1} not found", context, name));
            }
        }
        public void SetProvider(string context, string name, ProviderCall provider) {
            providerMap[Key(context, name)] = provider;
        }
        public void RemoveProvider(string context, string name) {
            providerMap.Remove(Key(context, name));
        }
    }
}
