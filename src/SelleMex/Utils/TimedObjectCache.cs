/*
 * Memoizes values per key against a caller-supplied clock: Get returns the stored value while its
 * TimeoutAt is later than time, and otherwise calls fun and stores the result.
 */
using System;
using System.Collections.Generic;

namespace SelleMex.Utils {

    public class TimedObjectCache<TKey> {
        private struct Entry {
            public double TimeoutAt;
            public object Value;
        }

        private Dictionary<TKey, Entry> cachedItemMap = new Dictionary<TKey, Entry>();

        public TVal Get<TVal>(TKey key, double time, double timeout, Func<TVal> fun) {
            // Values are stored as object, so reading a key with a different TVal than it was
            // filled with throws InvalidCastException.
            return (TVal)this._Get(key, time, timeout, delegate {return fun(); });
        }

        public void Invalidate(TKey key) {
            cachedItemMap.Remove(key);
        }

        object _Get(TKey key, double time, double timeout, Func<object> fun) {
            var entry = new Entry();
            if (cachedItemMap.TryGetValue(key, out entry)) {
                // Example: time 10 with timeout 5 keeps the entry until time 15, and a call at 15
                // recomputes it. If fun throws, the old entry is left as it was.
                if (entry.TimeoutAt > time) {
                    return entry.Value;
                }
            }
            var ret = fun();
            cachedItemMap[key] = new Entry() {TimeoutAt = time + timeout, Value = ret};
            return ret;
        }
    }
}
