/*
 * Wraps numeric values kept through IApiClusterSync for one cluster id, and runs every blocking
 * api call on a dedicated background fiber thread. Get, GetWithOffset and GetNumbersDesc return
 * promises that are settled from that thread; a null result and an exception both reject. Set and
 * Inc append an Update to the caller-supplied list and to a locked background queue. The
 * background thread retries each update until the api reports success. Removal from the caller's
 * list is then posted to fiberForeground, which only runs when Process is called, so that list
 * holds every update not yet confirmed.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using PrilaRia.Common.Api;
using log4net;
using ProtoBuf;
using SelleMex.Data;
using Promises;
using SelleMex.Game.Helpers;

namespace SelleMex.Utils {


	public class DistributedNumberStorage : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger (typeof(DistributedNumberStorage));

		/// <summary>
		/// Inc gives each increment a fresh UUID passed to IncDataNumber; Set leaves UUID null.
		/// </summary>
		[ProtoContract]
		public class Update{
			[ProtoMember(1)]
			public int Type;
			[ProtoMember(2)]
			public long Uniq;
			[ProtoMember(3)]
			public float Val;
			[ProtoMember(4)]
			public UpdateType UpdateType;
			[ProtoMember(5)]
			public string UUID;


			public override string ToString ()
			{
				return string.Format("[Update Type={0} Uniq={1} Val={2} UpdateType={3} UUID={4}", Type, Uniq, Val, UpdateType, UUID);
			}
		}

		public enum UpdateType
		{
			SET,
			INC
		}

		private IApiClusterSync api;
		private string clusterId;

		private SimpleFiberThread fiberBackground = new SimpleFiberThread("DistributedNumberStorage");
		private SimpleFiberScoped fiberForeground = new SimpleFiberScoped();

		/// <summary>
		/// Entries are removed only inside Process, through fiberForeground.
		/// </summary>
		private List<Update> queuedUpdates = new List<Update> (); // can get serialized, items removed on foreground thread

		private object syncRoot = new object ();
		private Queue<Update> backgroundQueuedUpdates = new Queue<Update>(); // accesses on background thread as well as foreground.


		public DistributedNumberStorage(IApiClusterSync api, string clusterId, List<Update> queuedUpdatesThatGetSerialized){
			this.clusterId = clusterId;
			this.api = api;
			// background queue is not serialized. queued items there will get to server eventually. for tracking dupes only foreground queue is interesting
			this.queuedUpdates = queuedUpdatesThatGetSerialized;
			this.fiberBackground.Start ();
		}


		public Promise<UKTuple<float,int>> GetWithOffset(int type, long uniq){

			Deferred<UKTuple<float,int>> p = new Deferred<UKTuple<float,int>>();

			fiberBackground.Enqueue (() => {
				try{
					int offset;
					// The tuple pairs the value with the offset the api reports beside it.
					var val = api.GetDataNumberWithOffset(clusterId, type, uniq, out offset);
					if(val != null){
						p.Resolve(new UKTuple<float,int>(val.Value, offset));
					}else{
						p.Reject();
					}
				}catch(Exception){
					p.Reject();
				}
			});

			return p;
		}


		public Promise<float> Get(int type, long uniq){
			
			Deferred<float> p = new Deferred<float>();

			fiberBackground.Enqueue (() => {
				try{
					var val = api.GetDataNumber(clusterId, type, uniq);
					if(val != null){
						p.Resolve(val.Value);
					}else{
						p.Reject();
					}
				}catch(Exception){
					p.Reject();
				}
			});
			
			return p;
		}

		public Promise<List<UKTuple<long,float>>> GetNumbersDesc(int type, int offset, int count){
			Deferred<List<UKTuple<long,float>>> p = new Deferred<List<UKTuple<long,float>>>();
			
			fiberBackground.Enqueue (() => {
				try{
					var list = api.GetDataNumberListDesc(clusterId, type, offset, count);
					if(list != null){
						// Each api entry becomes a pair (Uniq, Number), in the order the api
						// returned them.
						p.Resolve(list.Select(it => new UKTuple<long,float>(it.Uniq, it.Number)).ToList());
					}else{
						p.Reject();
					}
				}catch(Exception){
					p.Reject();
				}
			});
			
			return p;
		}

		public void Inc(int type, long uniq, float val){
			if (log.IsDebugEnabled) {
				log.DebugFormat ("inc type {0} uniq {1} val {2}", type, uniq, val);
			}
			QueueUpdate (type, uniq, val, StringUtil.UUID(), UpdateType.INC);
		}

		public void Set(int type, long uniq, float val){
			if (log.IsDebugEnabled) {
				log.DebugFormat ("set type {0} uniq {1} val {2}", type, uniq, val);
			}
			QueueUpdate (type, uniq, val, null, UpdateType.SET);
		}


		private void QueueUpdate(int type, long uniq, float val, string uuid, UpdateType updateType){
			var up = new Update ();

			up.Type = type;
			up.Uniq = uniq;
			up.UpdateType = updateType;
			up.UUID = uuid;
			up.Val = val;

			queuedUpdates.Add (up);
			lock (syncRoot) {
				backgroundQueuedUpdates.Enqueue (up);
			}

			// One ProcessInBackground task is queued per update, and each task handles at most one
			// update.
			fiberBackground.Enqueue (this.ProcessInBackground);
		}

		private void ProcessInBackground(){

			Update processingUpdate = null;

			lock (syncRoot) {
				if (backgroundQueuedUpdates.Count <= 0) {
					return;
				} 

				processingUpdate = backgroundQueuedUpdates.Dequeue();
				// Rescheduling right after a dequeue keeps draining the queue, one update per
				// task; a task that finds the queue empty just returns.
				fiberBackground.Enqueue (this.ProcessInBackground);
			}

			if (processingUpdate != null) {

				bool success = false;

				try{
				switch (processingUpdate.UpdateType) {
				case UpdateType.SET:
					success = api.SetDataNumber (clusterId, processingUpdate.Type, processingUpdate.Uniq, processingUpdate.Val);
					break;
				case UpdateType.INC:
					success = api.IncDataNumber (clusterId, processingUpdate.Type, processingUpdate.Uniq, processingUpdate.Val, processingUpdate.UUID);
					break;
				}
				}catch(Exception){
					success = false;
				}

				if(success){
					// remove from queued updates
					fiberForeground.Enqueue(delegate() {
						// Removal matches the same Update instance that QueueUpdate added.
						queuedUpdates.Remove(processingUpdate);
					});
				}else{
					lock(syncRoot){
						if(log.IsWarnEnabled){
							log.WarnFormat("failes to store {0}", processingUpdate);
						}
						// A failed update goes back to the tail of the queue. Because the next
						// task was already scheduled, it is retried with no wait between attempts
						// until the api accepts it.
						backgroundQueuedUpdates.Enqueue(processingUpdate);
					}
				}
			}


		}

		public void Process(){
			fiberForeground.Execute ();
		}

		private bool disposed = false;

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );           
		}

		// Protected implementation of Dispose pattern. 
		protected void Dispose( bool disposing )
		{
			// Stopping the background thread leaves unconfirmed updates in the caller's list.
			if( disposed == false){

				// The finalizer path does not stop the thread.
				if( disposing){
					fiberBackground.Stop();
					fiberBackground = null;
				}

				disposed = true;
			}
		}

		~DistributedNumberStorage() {
			Dispose( false );
		}
	}

}
