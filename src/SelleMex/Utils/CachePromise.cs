/*
 * Promise-based memo caches: Get returns a fresh Deferred that resolves at once from the map, or
 * after the loader's promise completes. Only successful values are stored, so a failure is retried
 * on the next Get. CachePromise2 forwards two extra arguments to its loader, but they are not part
 * of the key, so a cached value is returned whatever p0 and p1 are.
 */
using Promises;
using System;
using System.Collections.Generic;

namespace SelleMex.Utils {
public class CachePromise<TKey,TVal> {
	Func<TKey,Promise<TVal>> call;
	Dictionary<TKey,TVal> map;

	public CachePromise(Func<TKey,Promise<TVal>> call) {
		this.call = call;
		this.map = new Dictionary<TKey, TVal>();
	}

	public Promise<TVal> Get(TKey key) {
		var d = new Deferred<TVal>();
		TVal val = default(TVal);
		if (this.map.TryGetValue(key, out val)) {
			d.Resolve(val);
		} else {
			// Nothing marks a load in flight, so concurrent misses for one key each call the
			// loader, and the last Done to run wins.
			call(key)
				.Done((TVal v) => {
					map[key] = v;
					d.Resolve(v);
				})
				.Fail(() => {
					d.Reject();
				});
		}
		return d;
	}

	public void Invalidate(TKey key) {
		if (this.map != null) {
			this.map.Remove(key);
		}
	}

	public void Clear() {
		if (this.map != null) {
			this.map.Clear();
		}
	}
}

public class CachePromise2<TKey, TVal, TParam0, TParam1> {
	Func<TKey, TParam0, TParam1, Promise<TVal>> call;
	Dictionary<TKey, TVal> map;

	public CachePromise2(Func<TKey,TParam0, TParam1, Promise<TVal>> call) {
		this.call = call;
		this.map = new Dictionary<TKey, TVal>();
	}

	public Promise<TVal> Get(TKey key, TParam0 p0, TParam1 p1) {
		var d = new Deferred<TVal>();
		TVal val = default(TVal);
		if (this.map.TryGetValue(key, out val)) {
			d.Resolve(val);
		} else {
			// Same flow as CachePromise.Get, with p0 and p1 passed only on a miss.
			call(key, p0, p1)
				.Done((TVal v) => {
					map[key] = v;
					d.Resolve(v);
				})
				.Fail(() => {
					d.Reject();
				});
		}
		return d;
	}

	public void Invalidate(TKey key) {
		if (this.map != null) {
			this.map.Remove(key);
		}
	}

	public void Clear() {
		if (this.map != null) {
			this.map.Clear();
		}
	}
}
}
