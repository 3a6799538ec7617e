using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace SelleMex.Utils {

	// track which keys are spawned, which removed, and which updated when observed
	// spawn and previously known keys get an update call. (can not call this spawn
	// since this is not an accurate description for this case.)
	public class ContentObserver<T> {
		private static readonly ILog log = LogManager.GetLogger (typeof(ContentObserver<T>));

		private HashSet<T> knownContent = new HashSet<T> ();
		private HashSet<T> freshContent = new HashSet<T> ();
		private HashSet<T> notifiedContent = new HashSet<T> ();
		private Queue<T> manuallyRemovedContent = new Queue<T>();

		protected void ManuallyRemoveContent(T e){
			manuallyRemovedContent.Enqueue (e);
		}

		public void NotifyContent(T e){
			if(knownContent.Contains(e) == false){
				freshContent.Add (e);
			}
			notifiedContent.Add (e);
		}


		/// <summary>
		/// Order per run: spawn fresh keys, then update or despawn known keys, then apply manual
		/// removals. A key not notified since the last run is despawned.
		/// </summary>
		public void Update(){
			PrepareUpdate ();

			HashSet<T> toBeDeleted = null;

			foreach (var e in freshContent) {
				// If ContentSpawn returns false the key stays unknown and counts as fresh again
				// the next time it is notified.
				var consumed = ContentSpawn (e);
				if (log.IsDebugEnabled) {
					log.DebugFormat ("spawn {0}", e);
				}
				if (consumed) {
					knownContent.Add (e);
				}
			}

			// Keys spawned in this same run are in knownContent too, so they also get their first
			// update here.
			foreach (var e in knownContent) {
				if (notifiedContent.Contains (e)) {
					ContentUpdate (e);
				}else{
					// went offline
					ContentDespawn(e);
					if (log.IsDebugEnabled) {
						log.DebugFormat ("despawn {0}", e);
					}

					if (toBeDeleted == null) {
						toBeDeleted = new HashSet<T> ();
					}

					toBeDeleted.Add (e);
				}

			}

			freshContent.Clear ();
			notifiedContent.Clear ();

			if (toBeDeleted != null) {
				// Removal waits until after the loop, because knownContent cannot change while it
				// is being enumerated.
				knownContent.ExceptWith (toBeDeleted);
			}

			while (manuallyRemovedContent.Count > 0) {
				var e = manuallyRemovedContent.Dequeue ();
				if (log.IsDebugEnabled) {
					log.DebugFormat ("manually despawn {0}", e);
				}

				// Despawn runs only for keys still known, so a manual removal of a key already
				// despawned this run does not despawn it twice.
				if (knownContent.Remove (e)) {
					ContentDespawn (e);
				}
			}

		}

		// ---

		// call in start of run
		protected virtual void PrepareUpdate()
		{

		}

		// return true to consume entry,
		protected virtual bool ContentSpawn(T e)
		{
			return false;
		}

		// call every update until removed
		protected virtual void ContentUpdate(T e)
		{

		}

		// entry was closed
		protected virtual void ContentDespawn(T e)
		{
			
		}

		/// <summary>
		/// Only holds keys between NotifyContent and the next Update, which clears the set.
		/// </summary>
		public IEnumerable<T> EnumNotifiedContent()
		{
			foreach (var e in notifiedContent) {
				yield return e;
			}
		}
	}
}
