/*
 * Stale-while-refresh cache with Unix-second timestamps. Get returns the stored value, and when
 * the entry is absent or older than timeout it invokes call with the key and this cache, so call
 * can write results back through Set or Patch. All map access holds syncRoot, a re-entrant
 * monitor, so call may Set from inside Get.
 */
using System;
using System.Collections.Generic;

namespace SelleMex.Utils {
public class CacheTimedAsync<TKey,TVal> {
	Action<TKey,CacheTimedAsync<TKey,TVal>> call;
	Dictionary<TKey,UKTuple<TVal,int>> map;
	int timeout;
	object syncRoot = new object();

	public CacheTimedAsync(Action<TKey,CacheTimedAsync<TKey,TVal>> call, int timeout) {
		this.timeout = timeout;
		this.call = call;
		this.map = new Dictionary<TKey, UKTuple<TVal,int>>();
	}

	public void Set(TKey key, TVal val) {
		lock (this.syncRoot) {
			this.map[key] = new UKTuple<TVal, int>(val, TimeUtils.UnixTimestamp());
		}
	}

	/// <summary>
	/// Keeps the existing timestamp so changing the value does not postpone the next refresh; a new
	/// key is stamped now.
	/// </summary>
	public void Patch(TKey key, TVal val) {
		lock (this.syncRoot) {
			UKTuple<TVal,int> entry = default(UKTuple<TVal,int>);
			int t = TimeUtils.UnixTimestamp();
			if (this.map.TryGetValue(key, out entry))
				t = entry.b;
			this.map[key] = new UKTuple<TVal,int>(val, t);
		}
	}

	public TVal GetCachedOrDefault(TKey key) {
		lock (this.syncRoot) {
			UKTuple<TVal,int> entry = default(UKTuple<TVal,int>);
			if (this.map.TryGetValue(key, out entry)) {
				return entry.a;	
			} else {
				return default(TVal);
			}
		}
	}

	public TVal Get(TKey key) {
		lock (this.syncRoot) {
			if (this.map.ContainsKey(key)) {
				var entry = this.map[key];
				// With timeout 60 and an entry stamped 1000, at 1061 the check 61 > 60 triggers
				// call, yet this Get still returns the old value. Unless call stores a fresh
				// stamp, every later Get calls again.
				if (TimeUtils.UnixTimestamp() - entry.b > this.timeout) {
					this.call(key, this);
				}
				return entry.a;
			} else {
				// Seeding a default stamped now makes the key present and fresh, so later Gets
				// within timeout do not start another load.
				this.Set(key, default(TVal));
				this.call(key, this);
				// Returns whatever call stored synchronously, otherwise the seeded default.
				return this.GetCachedOrDefault(key);
			}
		}
	}

	/// <summary>
	/// Zeroing the stamp makes the entry look stale to later Gets until call stores a new one; call
	/// runs whether or not the key exists.
	/// </summary>
	public void Renew(TKey key) {
		lock (this.syncRoot) {
			if (this.map.ContainsKey(key)) {
				var entry = this.map[key];
				entry.b = 0;
				this.map[key] = entry;
			}
			this.call(key, this);
		}
	}

	/// <summary>
	/// Copies entries under the lock and yields after releasing it, so callers may iterate while
	/// other threads change the map.
	/// </summary>
	public IEnumerable<UKTuple<TKey,TVal>> Enum() {
		if (this.map != null) {
			List<UKTuple<TKey,TVal>> items;
			lock (this.syncRoot) {
				items = new List<UKTuple<TKey,TVal>>(this.map.Count);
				foreach (KeyValuePair<TKey,UKTuple<TVal,int>> kvp in this.map) {
					items.Add(new UKTuple<TKey, TVal>(kvp.Key, kvp.Value.a));
				}
			}
			foreach (UKTuple<TKey,TVal> item in items) {
				yield return item;
			}
		}
	}

	public void Clear() {
		lock (this.syncRoot) {
			this.map.Clear();
		}
	}
}
}
