/*
 * Caches the result of an asynchronous lookup per key and merges concurrent requests for the same
 * key into a single call. An entry counts as fresh while the current TimeUtils.UnixTimestamp minus
 * its stored timestamp is below timeout. Get returns an already resolved deferred for a fresh
 * entry. Otherwise it joins the waiting list of a call already in flight, or starts the call and
 * settles every waiter when it finishes. Clear increments clearCounter so that completions of
 * calls started before it are ignored, and it rejects everyone still waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Promises;
using log4net;

namespace SelleMex.Utils {
	public class CacheTimedPromise<TKey, TVal> {

		private static readonly ILog log = LogManager.GetLogger (typeof(CacheTimedPromise<TKey, TVal>));
		private Func<TKey, Promise<TVal>> call;
		/// <summary>
		/// Value a is the cached result; b is the timestamp when it was stored.
		/// </summary>
		private Dictionary<TKey, UKTuple<TVal,int>> map; 

		private Dictionary<TKey, List<Deferred<TVal>>> waitingPromises;
		private int timeout;
		private int clearCounter;

		public CacheTimedPromise(Func<TKey, Promise<TVal>> call, int timeout){
			this.timeout = timeout;
			this.call = call;
			this.map = new Dictionary<TKey, UKTuple<TVal, int>> ();
			this.waitingPromises = new Dictionary<TKey, List<Deferred<TVal>>> ();
		}

		public void Invalidate(TKey key){
			if (map.ContainsKey (key)) {
				var entry = map [key];
				// A timestamp of 0 makes the entry's age the whole current timestamp, so the next
				// Get treats it as expired and refetches.
				entry.b = 0;
				// The modified entry is written back so the change holds even if UKTuple is a
				// value type.
				map [key] = entry;
			}
		}
		
		public TVal GetLastResolved(TKey key){
			if (map.ContainsKey(key)) {
				var e = map [key];
				// A stale value is still returned at once; the Get only starts a refresh for later
				// readers.
				if (TimeUtils.UnixTimestamp () - e.b >= timeout) {
					Get (key);
				}
				return e.a;
			}
			Get(key);
			// On a miss the caller gets default(TVal) now, and a later call can see the fetched
			// value.
			return default(TVal);
		}

		public void Clear(){
			++clearCounter;
			map.Clear ();
			var promises = waitingPromises.ToList ();
			waitingPromises.Clear ();
			foreach (var pair in promises) {
				if (pair.Value != null) {
					foreach (var deferred in pair.Value) {
						try{
							deferred.Reject ();
						}catch(Exception e){
							if (log.IsErrorEnabled) {
								log.Error ("clear reject failed", e);
							}
						}
					}
				}
			}
		}
			
		public Promise<TVal> Get(TKey key){

			// Captured so the callbacks can tell whether Clear ran while the call was pending.
			var initialClearCounter = clearCounter;

			UKTuple<TVal,int> data;

			if (map.TryGetValue (key, out data)) {
				if (TimeUtils.UnixTimestamp () - data.b < timeout) {
					var deferred = new Deferred<TVal> ();
					deferred.Resolve (data.a);
					return deferred;
				}
			}

			List<Deferred<TVal>> deferreds = null;
			if (waitingPromises.TryGetValue(key, out deferreds)) {
				// A null or empty list falls through, and a new call is started.
				if (deferreds != null && deferreds.Count >= 1) {
					var deferred = new Deferred<TVal> ();
					deferreds.Add (deferred);
					return deferred;
				}
			}

			deferreds = new List<Deferred<TVal>>();
			waitingPromises[key] = deferreds;

			var def = new Deferred<TVal> ();

			deferreds.Add (def);

			call (key).Done (delegate(TVal val) {
				#region done call, a copy of catch

				// After a Clear the result is dropped entirely. This keeps it from resolving
				// waiters of a newer call for the same key.
				if(initialClearCounter == clearCounter){
					map [key] = new UKTuple<TVal, int> (val, TimeUtils.UnixTimestamp ());

					var promises = waitingPromises [key];

					waitingPromises.Remove(key);
					foreach (var deferred in promises) {
						try{
							deferred.Resolve(val);
						}catch(Exception e){
							if (log.IsErrorEnabled) {
								log.Error ("resolve failed", e);
							}
						}
					}
				}
				#endregion
			}).Fail (delegate() {

				#region error copy of done call 
				if(initialClearCounter == clearCounter){
					var promises = waitingPromises [key];

					waitingPromises.Remove(key);
					foreach (var deferred in promises) {
						try{
							deferred.Reject();
						}catch(Exception e){
							if (log.IsErrorEnabled) {
								log.Error ("reject failed", e);
							}
						}
					}
				}
				#endregion
			});

			return def;
		}

	}
}
