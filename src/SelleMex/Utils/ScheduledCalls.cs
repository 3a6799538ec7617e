/*
 * Runs actions once after a delay, or repeatedly on an interval, with times measured on a
 * Stopwatch that Start must begin. Update runs due entries; a repeating entry is re-added with its
 * next time counted from when its action finished. Scheduling returns a handle whose Dispose
 * removes the entry by id. nextCallAtMilliseconds caches the earliest due time for HasDueCalls and
 * GetMillisecondsTillNextCall.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SelleMex.Utils
{
	public class ScheduledCalls
	{
		private int nextFreeId = 1;

		struct Entry{
			public int id;
			public Action action;
			public long executeAtMilliseconds;
			public long repeatingMilliseconds;
			public bool IsRepeating{ get{ return repeatingMilliseconds > 0; } }

		}

		// removes the scheduled call as soon as it is disposed
		public class RemoveOnDispose : IDisposable{

			/// <summary>
			/// Internal, so only ScheduledCalls creates handles.
			/// </summary>
			internal RemoveOnDispose(int id, ScheduledCalls scheduledCalls){
				this.id = id;
				this.scheduledCalls = scheduledCalls;
			}

			private bool disposed = false;
			private readonly int id;
			private readonly ScheduledCalls scheduledCalls;
			
			public void Dispose()
			{
				Dispose( true );
				GC.SuppressFinalize( this );
			}
			
			// Protected implementation of Dispose pattern. 
			protected virtual void Dispose( bool disposing )
			{
				if( disposed){
					return;
				}
				
				if( disposing){
					scheduledCalls.RemoveScheduledCall(id);
				}

				disposed = true;
			}

		}
		
		private Stopwatch stopwatch = new Stopwatch();
		private List<Entry> scheduledCalls = new List<Entry>();
		private long nextCallAtMilliseconds = 0;
		private object syncRoot = new object();
		

		public void Start(){
			stopwatch.Start ();
		}

		public bool HasDueCalls {
			get {
				return 0 < scheduledCalls.Count && !(GetMillisecondsTillNextCall() > 0);
			}
		}

		public int GetMillisecondsTillNextCall(){
			// Returns 0 when nothing is scheduled or the next call is overdue. Example: next call
			// at 1500, elapsed 1200, result 300.
			return (int)(nextCallAtMilliseconds == 0 ? 0 : Math.Max(0L, nextCallAtMilliseconds - stopwatch.ElapsedMilliseconds));
		}

		// in app thread..
		public void Update()
		{
			lock (syncRoot) {
				long time = stopwatch.ElapsedMilliseconds;
				for(int i = 0; i < scheduledCalls.Count; ++i)
				{
					var entry = scheduledCalls [i];
					if (entry.executeAtMilliseconds > time) {
						continue;
					}
					// The entry is removed before it runs, and i is stepped back so the element
					// that shifts into slot i is checked next.
					scheduledCalls.RemoveAt (i);
					--i;

					// The action runs under the lock. If it throws, the entry is already removed
					// and a repeating one is not re-added.
					entry.action();

					if (entry.IsRepeating) {
						// Example: interval 1000, action ends at 5030, next run at 6030. That is
						// later than time, so it does not run again in this pass.
						entry.executeAtMilliseconds = stopwatch.ElapsedMilliseconds + entry.repeatingMilliseconds;
						scheduledCalls.Add (entry);
					}
					RecalcNextCallTime();
				}
			}
		}

		// background thread
		public IDisposable Schedule(Action action, long firstInMs)
		{
			lock (syncRoot) {
				return ScheduleOnInterval(action, firstInMs, 0);
			}
		}

		private int AllocateNextId(){
			int id = nextFreeId;
			++nextFreeId;
			return id;
		}

		public IDisposable ScheduleOnInterval(Action action, long firstInMs, long regularInMs){

			lock (syncRoot) {
				int id = AllocateNextId ();
				// A regularInMs of 0 or less makes the entry one-shot.
				scheduledCalls.Add (new Entry { id=id, action=action, repeatingMilliseconds = regularInMs, executeAtMilliseconds = stopwatch.ElapsedMilliseconds + firstInMs });
				RecalcNextCallTime ();
				return new RemoveOnDispose (id, this);
			}
		}

		private void RecalcNextCallTime(){
			nextCallAtMilliseconds = scheduledCalls.Count > 0 ? scheduledCalls.Min (ent => ent.executeAtMilliseconds) : 0;
		}

		/// <summary>
		/// Takes the lock, so disposing a handle from another thread waits while Update runs
		/// instead of changing the list during the loop.
		/// </summary>
		private void RemoveScheduledCall(int id){
			lock (syncRoot) {
				for(int i = 0; i < scheduledCalls.Count; ++i){
					if(scheduledCalls[i].id == id){
						// An id that already ran once, or was already removed, is simply not
						// found.
						scheduledCalls.RemoveAt(i);
						return;
					}
				}
			}
		}
	}
}
