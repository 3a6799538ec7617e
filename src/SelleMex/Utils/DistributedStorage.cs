/*
 * Keeps a local cache of objects of one type string stored through IApiClusterSync, keyed by
 * integer id and versioned. When a message service is given, it broadcasts NEW, UPDATE and DELETE
 * messages on a per-cluster path so other instances can update their caches. Payloads go to and
 * from strings through the caller's encode and decode delegates. Allocate, Delete, Change and
 * Refresh call the api synchronously while holding syncRoot. Incoming messages pass through Set,
 * which only accepts a higher version, and then raise EvNew, EvUpdate or EvDelete.
 */
using System.Collections.Generic;
using System;
using PrilaRia.Common.Api;
using log4net;
using ProtoBuf;
using SelleMex.Data;

namespace SelleMex.Utils {

	// distributed storage with optional messaging to notify changes
	public class DistributedStorage<T> : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger (typeof(DistributedStorage<T>));

		private IApiClusterSync api;
		private string clusterId;
		private string type;
		private Dictionary<int, Data> dataMap;

		public delegate string Encode(T t);
		public delegate T Decode(string data);
		private Encode encode;
		private Decode decode;

		private enum UpdateType{
			NEW,
			UPDATE,
			DELETE
		}

		[ProtoContract]
		private class Update{
			[ProtoMember(1)]
			public int Id;
			[ProtoMember(2)]
			public int Version;
			[ProtoMember (3)]
			public string Type;	
			[ProtoMember (4)]
			public string Payload;
			[ProtoMember(5)]
			public UpdateType UpdateType;
		}

		private class Data{
			public int Id;
			public int Version;
			public T Payload;
		}

		SelleMex.Services.IClusterMessageService messageService;
		private const string MESSAGE_PATH_FORMAT = "distributed_storage/{0}";
		private string messagePath;
		private IDisposable messageListenerHandle;

		private object syncRoot = new object ();

		public delegate void EventChange(int id);

		public event EventChange EvNew;
		public event EventChange EvUpdate;
		public event EventChange EvDelete;

		public DistributedStorage(IApiClusterSync api, string clusterId, string type, Encode encode, Decode decode, SelleMex.Services.IClusterMessageService messageService){
			this.api = api;
			this.clusterId = clusterId;
			this.type = type;

			this.encode = encode;
			this.decode = decode;

			this.messageService = messageService;
			// The path depends only on clusterId and is shared by every type, so the listener
			// filters on up.Type.
			this.messagePath = string.Format(MESSAGE_PATH_FORMAT, clusterId);

			this.dataMap = new Dictionary<int, Data> ();

			if (messageService != null) {
				messageListenerHandle = messageService.SubscribeBuffer (this.messagePath, delegate(byte[] buffer) {
					try{
						var up = SelleMex.Data.Data.Deserialize<Update>(buffer);
						if(up.Type == type){
							switch(up.UpdateType){
							case UpdateType.NEW:
								// The event still fires when Set ignored the message because its
								// version was not newer.
								Set(up.Id, this.decode(up.Payload), up.Version);
								if(EvNew != null){
									EvNew(up.Id);	
								}
								break;
							case UpdateType.UPDATE:
								Set(up.Id, this.decode(up.Payload), up.Version);
								if(EvUpdate != null){
									EvUpdate(up.Id);	
								}
								break;
							case UpdateType.DELETE:
								// A delete removes the entry whatever version it carries.
								lock(syncRoot){
									dataMap.Remove(up.Id);
								}
								if(EvDelete != null){
									EvDelete(up.Id);							
								}
								break;
							}
						}
					}catch(Exception e){
						if(log.IsErrorEnabled){
							log.Error("filed parsing update message", e);
						}
					}
				});
			}
		}

		// allocate an empty data field with unique id
		public int Allocate(T t, string unique = null){

			lock (syncRoot) {
				// t is cached and sent in the NEW message, but it is not passed to CreateData.
				var data = api.CreateData (clusterId, type, unique);
				dataMap [data.Id] = new Data { Id=data.Id, Version=data.Version, Payload=t };

				if (messageService != null) {
					var update = new Update ();
					update.Id = data.Id;
					update.Payload = encode (t);
					update.Type = type;
					update.Version = data.Version;
					update.UpdateType = UpdateType.NEW;
					messageService.SendBuffer (messagePath, SelleMex.Data.Data.Serialize (update));
				}

				return data.Id;
			}
		}
		
		public bool Delete(int id){
			lock (syncRoot) {
				try {
					Data data = null;
					// Only cached ids can be deleted; an uncached id, a refused delete or an
					// exception all return false.
					if (dataMap.TryGetValue (id, out data)) {
						if (api.DeleteData (clusterId, type, id, new ApiClusterSync.Data { Id = data.Id, Type = type, Version = data.Version })) {

							// notify all other parties
							if (messageService != null) {
								var update = new Update ();
								update.Id = id;
								update.Type = type;
								update.Version = data.Version;
								update.UpdateType = UpdateType.DELETE;
								messageService.SendBuffer (messagePath, SelleMex.Data.Data.Serialize (update));
							}

							dataMap.Remove (id);
							return true;
						}
					}
				} catch (Exception) {
				}
			}
			return false;
		}
		
		// http call
		public void Change(int id, Action<T> change, Action<T> success, Action<T> failed)
		{
			lock (syncRoot) {
				try {

					// fetch current value if not available
					if (dataMap.ContainsKey (id) == false) {
						// If the remote payload is null or empty, the cache stays empty and failed
						// receives default(T).
						Refresh (id); // http
					}

					Data data = null;					
					if (dataMap.TryGetValue (id, out data)) {

						// make copy
						T t = decode (encode (data.Payload));

						// modify copy
						if (change != null) {
							// change edits a round-tripped copy, so the cached payload stays
							// untouched if the write is refused or throws.
							change (t);
						}

						var doc = encode (t);

						if (api.SetData (clusterId, type, id, new ApiClusterSync.Data { Id = id, Type = type, Version = data.Version, Payload = doc })) {
						
							data.Payload = t;
							// The cached version advances by one after a successful write, and the
							// new value goes out in UPDATE. For example, write with version 3,
							// cache 4, message 4, so receivers holding 3 accept it.
							++data.Version;

							if (messageService != null) {
								var update = new Update ();
								update.Id = id;
								update.Payload = doc;
								update.Type = type;
								update.Version = data.Version;
								update.UpdateType = UpdateType.UPDATE;
								messageService.SendBuffer (messagePath, SelleMex.Data.Data.Serialize (update));
							}

							if (success != null) {
								success (t);
							}

						} else {

							// fetch cathe and invoke failed call if anything was found
							try {
								var remote = api.GetData (clusterId, type, id);
								// On a refused write the remote version and payload overwrite the
								// cache directly, without Set's version check.
								data.Version = remote.Version;
								data.Payload = decode (remote.Payload);
							} catch (Exception) {
								// api should return empty data, but if it doesnt return null data.
								data.Version = 1;
								data.Payload = default(T);
							}

							if (failed != null) {
								failed (data.Payload);
							}

						}
					} else {
						if (failed != null) {
							failed (default(T));
						}
					}
				} catch (Exception e) {
					if (log.IsErrorEnabled) {
						log.Error (e.Message, e);
					}
					// This also runs when change or success throws, so failed can follow success.
					if (failed != null) {
						failed (default(T));
					}
				}
			}
		}

		// returns data in cathe or null if it isn't cached
		public T Get(int id){
			lock (syncRoot) {
				Data data = null;
				if (dataMap.TryGetValue (id, out data)) {
					// For reference types the caller gets the cached object itself, and mutating
					// it changes the cache without a version change.
					return data.Payload;
				}
				return default(T);
			}
		}

		// forces update to cathe from server
		public void Refresh(int id){
			// synchronous call
			lock (syncRoot) {
				var remote = api.GetData (clusterId, type, id);
				if (remote != null && !string.IsNullOrEmpty (remote.Payload)) {
					this.Set (id, decode (remote.Payload), remote.Version);
				}
			}
		}

		public void Set(int id, T t, int version){
			lock (syncRoot) {
				Data data = null;
				if (dataMap.TryGetValue (id, out data) == false) {
					data = new Data { Id = id, Version = version, Payload = t };
					dataMap [id] = data;
				} else {
					// Equal or older versions are ignored: with cached 4, a message with 4 is
					// skipped and one with 5 is taken.
					if (version > data.Version) {
						data.Payload = t;
						data.Version = version;
					} 
				}
			}
		}

		#region IDisposable implementation
		private bool disposed = false;

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );           
		}
		
		// Protected implementation of Dispose pattern. 
		protected void Dispose( bool disposing )
		{
			// Only the message subscription is released; the cache stays as it was.
			if( disposed == false){

				if( disposing){
					if(messageListenerHandle != null){
						messageListenerHandle.Dispose();
					}
					messageListenerHandle = null;
				}

				disposed = true;
			}
		}
		
		~DistributedStorage() {
			Dispose( false );
		}
		#endregion
		
	}

}
