/*
 * Maps each key to a HashSet of values. The set is created on the first Set, and a key is dropped
 * once its last value is removed. Contains(key) is therefore true only while the key holds a
 * value.
 */
using System.Collections.Generic;

namespace SelleMex.Utils {

	// maps a key to a set of values.
	public class LayeredDictionary<T0, T1> {
	
		private Dictionary<T0, HashSet<T1>> map = new Dictionary<T0, HashSet<T1>> ();

		public void Remove(T0 t0){

			if (map.ContainsKey (t0)) {
				map.Remove (t0);
			}
		}

		public void Remove(T0 t0, T1 t1){
			if (map.ContainsKey (t0)) {
				var values = map [t0];
				if (values != null) {
					values.Remove (t1);
				}
				if (values.Count == 0) {
					map.Remove (t0);
				}
			}
		}

		public void Set(T0 t0, T1 t1) {
			if (map.ContainsKey (t0)) {
				var values = (map [t0]);
				if (values != null) {
					// Adding a value that is already present changes nothing.
					values.Add (t1);
					return;
				}
			} 
				
			var newValues = new HashSet<T1>();
			map [t0] = newValues;
			newValues.Add (t1);
		}

		public bool Contains(T0 t0){
			return map.ContainsKey (t0);
		}
		
		public bool Contains(T0 t0, T1 t1){

			HashSet<T1> values = null;

			if (map.TryGetValue (t0, out values)) {
				if (values == null) {
					return false;
				}

				return values.Contains (t1);
			}

			return false;
		}

		public void Clear(){
			map.Clear ();
		}
	}
}
