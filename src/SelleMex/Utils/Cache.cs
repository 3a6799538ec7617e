/*
 * Memoizes call per key in an unsynchronized dictionary. Get computes on a miss and stores even
 * default results. Invalidate forces recomputation, and Set seeds a value directly.
 */
using System;
using System.Collections.Generic;

namespace SelleMex.Utils {
public class Cache<TKey,TVal> {
	Func<TKey,TVal> call;
	Dictionary<TKey,TVal> map;

	public Cache(Func<TKey,TVal> call) {
		this.call = call;
		this.map = new Dictionary<TKey, TVal>();
	}

	public TVal Get(TKey key) {
		TVal val = default(TVal);
		if (this.map.TryGetValue(key, out val))
			return val;
		// If call throws, nothing is stored and the next Get retries.
		val = call(key);
		this.map[key] = val;
		return val;
	}

	public void Invalidate(TKey key) {
		if (this.map != null) {
			this.map.Remove(key);
		}
	}

    public void Set(TKey key, TVal val)
    {
        this.map[key] = val;
    }
}
}
