/*
 * Keeps clan records for an Artemis entity world. Clans are cached in a single ACClanDatabase
 * component and backed by a DistributedStorage of Clan values shared across a server cluster, and
 * cluster messages carry invites and cache warm-up requests. Methods that change a clan queue a
 * storage edit on a background fiber and hand the result back through a foreground queue, which
 * ProcessEntities drains on each update. The db maps, owner components and game events are
 * therefore changed on the thread that runs this system rather than on the background fiber.
 * Returned promises are rewrapped by PromExecuteForeground so that their handlers also run in that
 * drain. LoadContent must run first, since it finds or creates the database, builds the storage
 * and starts the background fiber; UnloadContent reverses those steps.
 */
using System.Linq;
using System.Collections.Generic;
using System;
using Artemis;
using Artemis.System;
using Artemis.Attributes;
using SelleMex.Data;
using PrilaRia.Common.Api;
using Promises;
using Artemis.Manager;
using Artemis.Interface;
using ProtoBuf;

using Assets.Code.Common;
using log4net;
using SelleMex.Services;
using SelleMex.Utils;
using SelleMex.Data.Clan;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using static SelleMex.Data.GameEvent;
using UnityEngine;

/// <summary>
/// The system matches entities holding ACClanDatabase, but ProcessEntities ignores that set and
/// only drains the foreground queue and then the pending deletions.
/// </summary>
[ArtemisEntitySystem(ExecutionType=ExecutionType.Sequential, GameLoopType=GameLoopType.Update, Layer=1)]
public class ASClans : EntitySystem {
	private static readonly log4net.ILog log = LogManager.GetLogger(typeof(ASClans));

	/// <summary>
	/// Type key under which clan records are kept in DistributedStorage.
	/// </summary>
	const string STORAGE_TYPE = "clan";

	/// <summary>
	/// ProtoMember numbers are the serialized field tags, so changing them breaks the exchange with
	/// servers that were built with different tags.
	/// </summary>
	[ProtoContract]
	public class Message
	{
		[ProtoMember(1)]
		public MessageType Type;
		[ProtoMember(2)]
		public long EntityUid;
		[ProtoMember(3)]
		public int ClanId;
		[ProtoMember(4)]
        public string ServerId;
		/// <summary>
		/// SEND_INVITE and REJECT_INVITE use ClanId and EntityUid, CLAN_HELLO uses ClanId, and
		/// REQUEST_CLAN_HELLOS carries only ServerId. Every sender sets ServerId so that receivers
		/// can drop their own messages.
		/// </summary>
		public enum MessageType
		{
			SEND_INVITE,
			REJECT_INVITE,
			CLAN_HELLO,
			REQUEST_CLAN_HELLOS
		}
	};

    /// <summary>
    /// Begun in Begin and ended in End, so it brackets each update of this system.
    /// </summary>
    private Profiler profiler = new Profiler(1, "ASClans", EntitySystem.BlackBoard.GetTracking());

    WorldRuntime world;
    ACClanDatabase db;
	Balancing balancing;

	ASGameEvent gameEvent;
	/// <summary>
	/// api and cluster are set in EnsureDatabase and are used to build the storage and to request
	/// character names.
	/// </summary>
	IApiClusterSync api;
    DistributedStorage<Clan> storage;
    string cluster;

    /// <summary>
    /// Pending invites, keyed by the invited character's uid together with a clan id. Only the
    /// server where the invitee's entity was found holds the entry, so IsInvited answers for this
    /// server only.
    /// </summary>
    LayeredDictionary<long, int> characterUidClanIdInvites = new LayeredDictionary<long, int>();
    /// <summary>
    /// Member lists per clan id, built by ExtendClanInfoWithMemberInfos and dropped by SetClanData,
    /// Storage_Delete and DestroyClan.
    /// </summary>
    TimedObjectCache<int> timedObjectCacheMemberInfo = new TimedObjectCache<int>();

    /// <summary>
    /// The background fiber runs the blocking storage and API calls. The foreground queue runs only
    /// when ProcessEntities calls Execute, so anything queued there runs during this system's
    /// update.
    /// </summary>
    SimpleFiberThread fiberBackground = new SimpleFiberThread("ASClans");
    SimpleFiberScoped fiberForeground = new SimpleFiberScoped();

    /// <summary>
    /// Clan ids already handed to a background delete by ProcessDeletions, so a later update does
    /// not queue the same id again.
    /// </summary>
    HashSet<int> clanIdsQueuedForDeletionInProgress = new HashSet<int>();

    IClusterMessageService clusterMessageService;
    const string clusterPathClan = "clan";
	/// <summary>
	/// Handle returned by SubscribeBuffer; disposing it in UnloadContent stops delivery to
	/// OnClusterMessage.
	/// </summary>
	IDisposable clusterListenerHandle;

	public ASClans()
		: base(Aspect.All(typeof(ACClanDatabase)))
	{
	}
	
	protected override void Begin()
	{
        profiler.Begin();

		// Fetched on each update before processing. Foreground work that was queued by storage
		// events uses it when ProcessEntities drains the queue.
		gameEvent = entityWorld.SystemManager.GetSystem<ASGameEvent>();
	}
	protected override void End()
	{
        profiler.End();
	}

	public override void LoadContent()
	{
		if (log.IsDebugEnabled) log.Debug("ASClans");

		world = EntitySystem.BlackBoard.GetWorld();
		balancing = EntitySystem.BlackBoard.GetBalancing();

		// EnsureDatabase creates the storage, so it must come before the storage event
		// subscriptions below.
		EnsureDatabase();

		// New and updated records both refresh the cache through Storage_Invalidate, while a
		// deletion drops the clan through Storage_Delete.
		storage.EvNew += Storage_Invalidate;
		storage.EvUpdate += Storage_Invalidate;
        storage.EvDelete += Storage_Delete;

        fiberBackground.Start();

		// The removal handler is empty. The added handler fetches the clan for an owner that
		// arrives with an uncached ClanId.
		entityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;
		entityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;

        clusterMessageService = EntitySystem.BlackBoard.GetServerClusterMessageService();
        // The subscription is made before the hello request is sent, so that replies from other
        // servers can reach OnClusterMessage.
        clusterListenerHandle = clusterMessageService.SubscribeBuffer(clusterPathClan, OnClusterMessage);
        // Asks the other servers to announce the clan ids they have cached. Each CLAN_HELLO reply
        // makes this server fetch that clan from storage if it lacks it.
        clusterMessageService.SendBuffer(clusterPathClan,
            SelleMex.Data.Data.Serialize(new Message {
                Type = Message.MessageType.REQUEST_CLAN_HELLOS,
                ServerId = EntitySystem.BlackBoard.GetServerId()
            })
        );
		if (log.IsInfoEnabled) log.InfoFormat("request clan hellos");
    }

    /// <summary>
    /// Only decodes the message and queues work; the work in each case runs later from the
    /// foreground queue. The catch covers only decoding and queuing, so errors inside queued
    /// actions surface when the foreground queue runs.
    /// </summary>
    void OnClusterMessage(byte[] buffer)
	{
		try
		{
    		var msg = SelleMex.Data.Data.Deserialize<Message>(buffer);
			// ignore my messages
			if (msg.ServerId != EntitySystem.BlackBoard.GetServerId())
				switch (msg.Type)
				{
				    case Message.MessageType.SEND_INVITE:
						fiberForeground.Enqueue(() => { // do invite on foreground
							// The invitee must be online on this server. Servers without the
							// entity log and skip, so across the cluster only the server holding
							// the entity records the invite.
							var clan = FindClan(msg.ClanId);
							var e = entityWorld.EntityManager.GetEntityByUniqueId(msg.EntityUid);
							if (clan != null && e != null)
								SendAndAddInviteLocally(e, clan);
							else 
		                		if (log.IsInfoEnabled) log.InfoFormat("skipping invite message because the entity is not online here");
						});
					break;

                	case Message.MessageType.REJECT_INVITE:
						fiberForeground.Enqueue(() => { // do remote invite on foreground
		                	// Every other server runs this removal, but only the server that
		                	// recorded the invite holds an entry for it.
		                	RemoveInviteLocally(msg.ClanId, msg.EntityUid);
						});
					break;

                    case Message.MessageType.REQUEST_CLAN_HELLOS:
                        fiberForeground.Enqueue(() => { // do hello on foreground
                            if (db != null)
                            {
                                if (log.IsInfoEnabled) log.InfoFormat("send clan hellos");
                                // send db.ClanId->Name map
                                foreach(var e in db.ClanMap)
                                    clusterMessageService.SendBuffer(clusterPathClan,
                                        SelleMex.Data.Data.Serialize(new Message {
                                            Type = Message.MessageType.CLAN_HELLO,
                                            ServerId = EntitySystem.BlackBoard.GetServerId(),
                                            ClanId = e.Key
                                        })
                                    );
                            }
                        });
                    break;

                   case Message.MessageType.CLAN_HELLO:
                        // EnsureLocalClanData ignores ids that are already cached and ids of zero
                        // or below.
                        fiberForeground.Enqueue(() => { EnsureLocalClanData(msg.ClanId); }); 
                    break;
				}
		}
        catch (Exception ex)
        {
            if (log.IsErrorEnabled) log.Error("error deserializing cluster message", ex);
        }
    }

    public override void UnloadContent()
	{
		// The listener is disposed first so that no new messages queue work. The background fiber
		// is stopped before the storage it uses is disposed.
		base.UnloadContent();

		clusterListenerHandle.Dispose();
		clusterListenerHandle = null;

		fiberBackground.Stop();

		storage.EvNew -= Storage_Invalidate;
		storage.EvUpdate -= Storage_Invalidate;
		storage.EvDelete -= Storage_Delete;
		storage.Dispose();
		storage = null;

		entityWorld.EntityManager.RemovedComponentEvent -= EntityManager_RemovedComponentEvent;
		entityWorld.EntityManager.AddedComponentEvent -= EntityManager_AddedComponentEvent;
    }

	/// <summary>
	/// Handles both created and changed records. The record is read from storage when the
	/// foreground queue runs and is cached under the event's id.
	/// </summary>
	void Storage_Invalidate(int id)
	{
		fiberForeground.Enqueue(() => {
            if (log.IsDebugEnabled) log.DebugFormat("invalidate clan {0} cache", id);
            var clan = storage.Get(id);
            if (clan != null) { // clan exists and changed
                // Id is taken from the event key, so SetClanData files the clan under that key in
                // both maps.
                clan.Id = id;
                SetClanData(clan);
            }
            // The invalidate event goes to the clan's members even when storage returned no
            // record.
            gameEvent.AddDeliveredOnlyToClanId(GameEventType.CLAN_INVALIDATE, id).ClanId = id;
		});
	}

  	void Storage_Delete(int id)
	{
		fiberForeground.Enqueue(() => { // queue back to sequential thread
            if (log.IsDebugEnabled) log.DebugFormat("delete clan {0} from data", id);
            // Only ClanMap and the member cache are cleared. ClanIdNameMap keeps the name, so
            // GetClanName still returns it.
            db.ClanMap.Remove(id);
            timedObjectCacheMemberInfo.Invalidate(id);
            gameEvent.AddDeliveredOnlyToClanId(GameEventType.CLAN_INVALIDATE, id).ClanId = id;
        });
	}

    /// <summary>
    /// Fetches an uncached clan on demand: it refreshes and reads the record on the background
    /// fiber, then caches it on the foreground. Ids of zero or below mean no clan and are skipped.
    /// Nothing is returned, so callers such as FindClan see the clan only on a later call.
    /// </summary>
    public void EnsureLocalClanData(int clanId)
    {
        if (clanId > 0 && !db.ClanMap.ContainsKey(clanId))
            fiberBackground.Enqueue(() => {
                storage.Refresh(clanId);
                var clan = storage.Get(clanId);
                if (clan != null)
                    fiberForeground.Enqueue(() => {
                        // A copy cached while the fetch was running, for example by
                        // Storage_Invalidate, is kept. The name map is overwritten either way.
                        if (!db.ClanMap.ContainsKey(clanId)) // did not come in already?
                            db.ClanMap[clanId] = clan;
                        db.ClanIdNameMap[clanId] = clan.Name;
                    });
            });
    }

    /// <summary>
    /// Renames the clan in storage and caches the result, and rejects at once for a null clan. No
    /// name validation or uniqueness check is made here, unlike in PromCreateAndJoinClan.
    /// </summary>
    public Promise PromRenameClan(Clan clan, string name)
    {
		var d = new Deferred();
        if (clan == null)
        {
            if (log.IsWarnEnabled) log.WarnFormat("cant rename {0} from null clan", clan);
            d.Reject();
            return PromExecuteForeground(d);
        }

		fiberBackground.Enqueue(() => {
            // Change receives three callbacks: the edit, a success step that caches the edited
            // clan and resolves, and a failure step that rejects.
            storage.Change(clan.Id,
                (c) => { c.Name = name; },
                (c) => {
                    fiberForeground.Enqueue(() => { // back to foreground
                        SetClanData(c);
                        d.Resolve();
                    });
                },
                (c) => { d.Reject(); });
		});
		return PromExecuteForeground(d);
	}

    /// <summary>
    /// Performs the same fetch as EnsureLocalClanData, but the fetched clan replaces any cached
    /// copy without rechecking the cache.
    /// </summary>
    void EntityManager_AddedComponentEvent(Entity entity, IComponent component)
    {
    	if (component is ACOwner) {
			var own = entity.GetComponent<ACOwner>();
			if (own.ClanId > 0 && !db.ClanMap.ContainsKey(own.ClanId))
			{
                int clanId = own.ClanId;
				fiberBackground.Enqueue(() => {
					storage.Refresh(clanId);
					var clan = storage.Get(clanId);
					if (clan != null)
						fiberForeground.Enqueue(() => {
							db.ClanMap[clanId] = clan;
							db.ClanIdNameMap[clanId] = clan.Name;
						});
				});
			}
		}
    }

    void EntityManager_RemovedComponentEvent(Entity entity, IComponent component)
    {
    }

	/// <summary>
	/// Uses the first entity that holds an ACClanDatabase. If there is none, it creates one with
	/// empty maps and seeds special clans from balancing, so special clans are added only when a
	/// new database is made and never to a loaded one.
	/// </summary>
	void EnsureDatabase()
	{
		var entityDB = entityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACClanDatabase))).FirstOrDefault();
		if (entityDB != null) {
			db = entityDB.GetComponent<ACClanDatabase>();
        }

		if (db == null || entityDB == null) {
 			if (log.IsInfoEnabled) log.Info("no clan database found -> create one");
			var e = world.EntityWorld.CreateEntity();
	       	db = new ACClanDatabase() {
        		ClanMap = new Dictionary<int, Clan>(),
				ClanIdNameMap = new Dictionary<int, string>()
	    	};
			e.AddComponent(db);

			var bal = EntitySystem.BlackBoard.GetBalancing();
			if (bal.SpecialClanIds != null)
			{
				// SpecialClanNames is read with the same index as SpecialClanIds, so it must be at
				// least as long. For example, ids [1, 2] with names [a, b] give clans 1→a and 2→b,
				// each with an empty member list and IsSpecialNonPlayerClan set.
				for(var i = 0; i < bal.SpecialClanIds.Count; i++) {
					int id = bal.SpecialClanIds[i];
					string name = bal.SpecialClanNames[i];
					var clan = new Clan {
						Id = id,
						Name = name,
						MemberUniqueIds = new List<long>(),
						IsSpecialNonPlayerClan = true
					};
					db.ClanMap[id] = clan;
					db.ClanIdNameMap[id] = name;
					if (log.IsInfoEnabled) log.InfoFormat("create special clan {0} / {1}", id, name);
				}
			}
		}

        // A loaded database may carry a null ClanMap or ClanIdNameMap (an empty map is saved as
        // nothing), and every other method dereferences them without checking.
        if (db.ClanMap == null)
            db.ClanMap = new Dictionary<int, Clan>();
        if (db.ClanIdNameMap == null)
            db.ClanIdNameMap = new Dictionary<int, string>();

        api = EntitySystem.BlackBoard.GetServerClusterApi();
        cluster = EntitySystem.BlackBoard.GetServerCluster();

        var bridge = EntitySystem.BlackBoard.GetServerClusterMessageService();

        // Clans are stored as Base64 text of the serialized Clan. A null text decodes to a null
        // clan, which callers treat as missing.
        storage = new DistributedStorage<Clan>(api, cluster, STORAGE_TYPE,
                data => Base64.Encode(SelleMex.Data.Data.Serialize<Clan>(data)), // encode
                text => (text != null) ? SelleMex.Data.Data.Deserialize<Clan>(Base64.Decode(text)) : null, // decode
                bridge // can be null
		);
        if (log.IsInfoEnabled) log.InfoFormat("{0} clans", db.ClanMap.Count);
	}

    protected override void ProcessEntities(IDictionary<int, Entity> entities)
    {
		// All foreground work queued since the last update runs first, so completions, cache
		// updates and re-added deletion ids land before the deletion list is scanned.
		fiberForeground.Execute();

        ProcessDeletions();
	}

	/// <summary>
	/// Hands each queued id to the background fiber once. A successful Delete removes the id from
	/// the queue in a later foreground step, and a failed one appends the id to the queue again.
	/// </summary>
	void ProcessDeletions()
	{
        if (db.ClanIdsQueuedForDeletion != null && db.ClanIdsQueuedForDeletion.Count > 0)
        {
            // Additions and removals that the background queues for this list run in Execute,
            // before this loop, so the list is not changed while it is being enumerated.
            foreach (var id in db.ClanIdsQueuedForDeletion)
            {
				if (!clanIdsQueuedForDeletionInProgress.Contains(id))
				{
					// directly remove from background thread
					clanIdsQueuedForDeletionInProgress.Add(id);
                	// The foreach variable is scoped to each iteration in current C#, so each
                	// queued lambda deletes its own id.
                	fiberBackground.Enqueue(() => {
						if (log.IsInfoEnabled) log.InfoFormat("deleting clan {0}", id);
						if (storage.Delete(id)) {
						    if (log.IsInfoEnabled) log.InfoFormat("deleting clan {0} finished", id);
		                    fiberForeground.Enqueue(() => { // successfull -> remove in sequential
								if (db.ClanIdsQueuedForDeletion != null)
									db.ClanIdsQueuedForDeletion.Remove(id);
							});
						} else {
						    if (log.IsWarnEnabled) log.WarnFormat("deleting clan {0} failed -> requeing", id);
		                    fiberForeground.Enqueue(() => { // has failed so requeue in sequential
								if (db.ClanIdsQueuedForDeletion == null)
									db.ClanIdsQueuedForDeletion = new List<int>();
							  	db.ClanIdsQueuedForDeletion.Add(id);
							});
						}
					});
				}
            }
        }
	}

    /// <summary>
    /// Resolves from the cache when possible and otherwise reads storage on the background fiber
    /// without a Refresh. On a miss FindClan has already queued EnsureLocalClanData, so the clan
    /// also enters the cache later.
    /// </summary>
    public Promise<Clan> PromFindClan(int id)
    {
		var d = new Deferred<Clan>();
		var clan = FindClan(id);
		if (clan != null) {
			d.Resolve(clan);
		} else {
			fiberBackground.Enqueue(() => {
	            clan = storage.Get(id);
				if (clan != null) {
					d.Resolve(clan);
				} else {
					d.Reject();
				}
	        });
		}
		return PromExecuteForeground(d);
    }

	/// <summary>
	/// Re-issues a promise's outcome through the foreground queue, so handlers attached to the
	/// returned promise run in ProcessEntities rather than on the background fiber. Some early
	/// rejects in the methods below return the raw deferred instead.
	/// </summary>
	Promise<T> PromExecuteForeground<T>(Promise<T> p)
	{
		var d = new Deferred<T>();
		p.Done(t => {
			fiberForeground.Enqueue(() => {
				d.Resolve(t);
			});
		}).Done(() => {
			fiberForeground.Enqueue(() => {
				d.Resolve();
			});
        }).Fail(() => {
			fiberForeground.Enqueue(() => {
				d.Reject();
			});
        });
		return d;
	}

    /// <summary>
    /// Looks in the cache only. A miss returns null and starts a background fetch, so the same id
    /// may resolve on a later call.
    /// </summary>
    public Clan FindClan(int id)
    {
		if (db.ClanMap.ContainsKey(id))
			return db.ClanMap[id];
        // get data on demand
        EnsureLocalClanData(id);
		return null;
    }

    /// <summary>
    /// Answers from the name map, which also keeps names of clans dropped from ClanMap. Unknown ids
    /// give "???".
    /// </summary>
    public string GetClanName(int id)
    {
        string name = null;
        if (db.ClanIdNameMap != null && db.ClanIdNameMap.TryGetValue(id, out name))
            return name;
        return "???";
    }

    /// <summary>
    /// Replaces the cached clan and its name, and drops the name-to-uid cache entries for the
    /// previous and the new name and the member-info cache for the id.
    /// </summary>
    void SetClanData(Clan c)
	{
        // The previous name must be read before the map is overwritten below; otherwise the old
        // name's entry would stay in CacheClanNameToUniqueId. For example, renaming clan 7 from
        // "A" to "B" invalidates both "A" and "B".
        if (world.CacheClanNameToUniqueId != null)
        {
            string previousName;
            if (db.ClanIdNameMap.TryGetValue(c.Id, out previousName))
                world.CacheClanNameToUniqueId.Invalidate(previousName);
            world.CacheClanNameToUniqueId.Invalidate(c.Name);
        }
        timedObjectCacheMemberInfo.Invalidate(c.Id);
        db.ClanMap[c.Id] = c;
        db.ClanIdNameMap[c.Id] = c.Name;
    }

    /// <summary>
    /// Allocates a new id in storage for the name and rejects, after deleting the allocation, if
    /// that id equals a special clan id. It then writes the name and id into the record and caches
    /// it. Exceptions on the background fiber are logged and lead to a reject.
    /// </summary>
    public Promise<Clan> PromCreateClan(string name)
	{
		var d = new Deferred<Clan>();
        if (log.IsInfoEnabled) log.InfoFormat("create clan with name {0}", name);
		
		fiberBackground.Enqueue(() => { // switch to background thread where blocking calls can be made
			try {
				int key = storage.Allocate(new Clan { Name = name }, name); // request new unique id from cluster

				if (balancing.SpecialClanIds != null && balancing.SpecialClanIds.Contains(key))
				{
					storage.Delete(key);
					throw new Exception(string.Format("clan id {0} overlapped with special clan id", key));
				}

				storage.Change(key,
					(it) => { it.Name = name; it.Id = key; },
					(it) => {
						fiberForeground.Enqueue(() => { // back to foreground
							SetClanData(it);
							d.Resolve(it);
						});
					},
					(it) => { 
						fiberForeground.Enqueue(() => { 
							SetClanData(it);
							d.Reject();
						});
					}
				);

			} catch (Exception ex) {
				if (log.IsErrorEnabled) log.Error("error creating clan", ex);
				d.Reject();
			}
		});

		return PromExecuteForeground(d);
	}

	/// <summary>
	/// Removes the clan from the local cache at once; ProcessDeletions deletes the storage record
	/// later. ClanIdNameMap keeps the name.
	/// </summary>
	public void DestroyClan(Clan it)
	{
		if (log.IsInfoEnabled) log.InfoFormat("destroy clan {0}", it);

		db.ClanMap.Remove(it.Id);
		timedObjectCacheMemberInfo.Invalidate(it.Id);

		// queue in database -> remove from distributed storage later into background
        if (db.ClanIdsQueuedForDeletion == null)
            db.ClanIdsQueuedForDeletion = new List<int>();
        db.ClanIdsQueuedForDeletion.Add(it.Id);
	}

    /// <summary>
    /// Scans the cached clans linearly with exact, case-sensitive string equality, so a name held
    /// by a clan missing from ClanMap is not found.
    /// </summary>
    public Clan FindClanByName(string name)
    {
        if (db == null || db.ClanMap == null)
            return null;
        return db.ClanMap.Values.FirstOrDefault(it => it.Name == name);
    }

    /// <summary>
    /// Checks in order that the owner is present, is not already in a clan, gives a valid name and
    /// picks a name unused among cached clans. These rejects return directly rather than through
    /// the foreground queue. It then creates the clan, joins the entity and broadcasts the
    /// body-change notices.
    /// </summary>
    public Promise<Clan> PromCreateAndJoinClan(Entity e, string clanName)
	{
		var d = new Deferred<Clan>();

        var own = e.GetComponent<ACOwner>();
        if (own == null) {
            if (log.IsWarnEnabled) log.WarnFormat("entity {0} needs a ACOwner to create a clan", own);
			return d.Reject(null);
		}
		if (own.ClanId > 0) {
 			if (log.IsWarnEnabled) log.WarnFormat("entity {0} already has a clan", own);
			return d.Reject(null);
		}

		if (!PrilaRia.Common.Validators.DefaultValidators.IsValid(clanName, PrilaRia.Common.Validators.DefaultValidators.ClanName))
		{
 			if (log.IsWarnEnabled) log.WarnFormat("clan name {0} is not valid", clanName);
			return d.Reject(null);
		}

		if (FindClanByName(clanName) != null)
		{
 			if (log.IsWarnEnabled) log.WarnFormat("clan name {0} already taken", clanName);
			return d.Reject(null);
		}

		PromCreateClan(clanName).Done(clan => {
            PromJoinClan(e, own, clan).Done(clan2 => {
                EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
                EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, e);
				d.Resolve(clan);
			}).Fail(() => { d.Reject(); });
        }).Fail(() => { d.Reject(); });

		return PromExecuteForeground(d);
	}

    /// <summary>
    /// Wipes all leader votes, records one vote from e for leaderUid and recomputes the leader. No
    /// permission is checked here. If the current leader is a member and leaderUid is not, that
    /// single vote is redirected to the current leader and nothing changes.
    /// </summary>
    public Promise _PromForceClanLeader(Entity e, Clan clan, long leaderUid)
    {
		var d = new Deferred();
        if (clan == null)
        {
			d.Reject();
			return d;
        }

		fiberBackground.Enqueue(() => {
			long? newLeaderUid = null;
            storage.Change(clan.Id,
                (c) => {
					c.MemberUniqueIdLeaderVoteMap.Clear(); // completly clear the map
					c.SetLeaderVote(e.UniqueId, leaderUid);
					CalculatePossibleNewLeader(c, out newLeaderUid);
				},
                (c) => {
                    fiberForeground.Enqueue(() => { // back to foreground
                        SetClanData(c);
						NotifyNewLeaderToAllIfNecessary(c, newLeaderUid);
						d.Resolve();
                    });
                },
                (c) => { d.Reject(); });
		});

		return PromExecuteForeground(d);
    }

    /// <summary>
    /// Records e's vote and recomputes the leader. The leader changes only when the new counts meet
    /// the rules in CalculatePossibleNewLeader.
    /// </summary>
    public Promise PromSetLeaderVote(Entity e, Clan clan, long leaderUid)
    {
		var d = new Deferred();
        if (clan == null)
        {
			d.Reject();
			return d;
        }

		fiberBackground.Enqueue(() => {
			long? newLeaderUid = null;
            storage.Change(clan.Id,
                (c) => {
					c.SetLeaderVote(e.UniqueId, leaderUid);
					CalculatePossibleNewLeader(c, out newLeaderUid);
				},
                (c) => {
                    fiberForeground.Enqueue(() => { // back to foreground
                        SetClanData(c);
						NotifyNewLeaderToAllIfNecessary(c, newLeaderUid);
						d.Resolve();
                    });
                },
                (c) => { d.Reject(); });
		});

		return PromExecuteForeground(d);
    }

	/// <summary>
	/// Sends a message only when CalculatePossibleNewLeader picked a leader. It names
	/// c.LeaderUniqueId, which that call has already set.
	/// </summary>
	void NotifyNewLeaderToAllIfNecessary(Clan c, long? newLeaderUid)
	{
		if (newLeaderUid != null)
		{
			var leaderName = NameHelper.GetName(world, c.LeaderUniqueId, "???");
			if (log.IsInfoEnabled) log.InfoFormat("clan {0} got a new leader {1}", c, leaderName);
			if (gameEvent != null)
				gameEvent.AddDeliveredOnlyToClanId(GameEventType.SYSMSG_TO_ENTITY, c.Id).Text = string.Format(balancing.Text_NewClanLeader, leaderName);
		} 
	}

    /// <summary>
    /// Rejects for a null clan or owner, or when the owner already has any ClanId. The member is
    /// added once and votes for the current leader, or for itself when the clan has none, and then
    /// the leader is recomputed. For example, the first member 5 of a clan with leader 0 votes for
    /// 5; uid 5 then has one vote against zero for uid 0, so 5 becomes leader.
    /// </summary>
    public Promise<Clan> PromJoinClan(Entity e, ACOwner own, Clan c)
	{
		var d = new Deferred<Clan>();
        if (c == null || own == null || own.ClanId == c.Id || own.ClanId != 0)
        {
			d.Reject();
        } else {

			if (log.IsInfoEnabled) log.InfoFormat("entity {0} joins clan {1}", e, c);

			fiberBackground.Enqueue(() => {
				long? newLeaderUid = null;
				storage.Change(c.Id,
					(clan) => {
						if (clan.MemberUniqueIds == null)
							clan.MemberUniqueIds = new List<long>();
						if (!clan.MemberUniqueIds.Contains(e.UniqueId))
							clan.MemberUniqueIds.Add(e.UniqueId);
						// vote for leader
						clan.SetLeaderVote(e.UniqueId, (clan.LeaderUniqueId > 0) ? clan.LeaderUniqueId : e.UniqueId);
						CalculatePossibleNewLeader(clan, out newLeaderUid);
					},
					(clan) => {
						fiberForeground.Enqueue(() => { // back to foreground

							SetClanData(clan);
    
				            // own.ClanId is set only after storage has confirmed the join, here on
				            // the foreground.
				            own.ClanId = clan.Id;

							EventBusId.Broadcast(EventBusIdEvent.CLAN_JOIN, clan.Id, clan, e);
							EventBus.Broadcast(EventBusEvent.NOTIFY_CLAN_JOIN, clan.Id, e);

							EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, e);
                			EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, e);

							ASOpportunity.NotifySolved(e, balancing.OpportunityTriggerJoinClan);

							// The leader and every recruiter each get one "clan_someone_joins"
							// increment, and a recruiter who is also the leader is counted once.
							ChallengeCounterHelper.Inc(clan.LeaderUniqueId, "clan_someone_joins", 1);
							if (clan.RecruiterUids != null)
		                        clan.RecruiterUids.ForEach(uid => { 
								if (clan.LeaderUniqueId != uid)
                                    ChallengeCounterHelper.Inc(uid, "clan_someone_joins", 1);
							});
			                NotifyNewLeaderToAllIfNecessary(clan, newLeaderUid);

							d.Resolve(clan);
						});
					},
					(clan) => { d.Reject(); });
			});
		}
		return PromExecuteForeground(d);
	}

    public Clan GetClanFromEntity(Entity e)
    {
        // Returns null for entities without ACOwner. For an uncached clan id, FindClan returns
        // null and starts a fetch.
        var own = e.GetComponent<ACOwner>();
        if (own == null)
            return null;
        return FindClan(own.ClanId);
    }

	public void Invite(Entity invitingEntity, int clanId, long characterEntityUid)
    {
		// Needs PERMIT_INVITE. If the invitee is online here, the invite is recorded and sent at
		// once; otherwise a SEND_INVITE is broadcast and the server holding the entity records it.
		// Failures are only logged, and nothing is returned.
		var c = FindClan(clanId);
        if (c != null)
        {
            // you need the ownership to issue the invite
			if (invitingEntity != null && c.HasPermission(invitingEntity.UniqueId, Clan.ClanRight.PERMIT_INVITE))
			{
                ASOpportunity.NotifySolved(invitingEntity, balancing.OpportunityTriggerInviteToClan);
                // can you see this entity on this cluster? -> best option

                var e = entityWorld.EntityManager.GetEntityByUniqueId(characterEntityUid);
                if (e != null) {
                    SendAndAddInviteLocally(e, c);
                } else {
                    // cluster it
                    clusterMessageService.SendBuffer(clusterPathClan,
                        SelleMex.Data.Data.Serialize(new Message {
                            ClanId = c.Id,
                            EntityUid = characterEntityUid,
                            Type = Message.MessageType.SEND_INVITE,
                            ServerId = EntitySystem.BlackBoard.GetServerId()
                        })
                    );
                }
                return;
			} else {
				if (log.IsWarnEnabled) log.WarnFormat("failed to invite uid {0} into clan id {1}, no invite right", characterEntityUid, clanId);
            }
		} else {
			if (log.IsWarnEnabled) log.WarnFormat("failed to invite uid {0} into clan id {1}", characterEntityUid, clanId);
		}
    }

    void SendAndAddInviteLocally(Entity invitedEntity, Clan c)
    {
        // remote send and add via blackboard event

        var ge = gameEvent.AddDeliveredOnlyToOne(GameEventType.CLAN_INVITE, invitedEntity);
        ge.ClanId = c.Id;
        ge.EntityId = invitedEntity.Id;
        ge.Name = c.Name; // usefull info for query language
		characterUidClanIdInvites.Set(invitedEntity.UniqueId, c.Id);
		if (log.IsInfoEnabled) log.InfoFormat("invited {0} into clan id {1}", invitedEntity, c.Id);
    }

    public bool IsInvited(int clanId, long characterEntityUid)
    {
        return characterUidClanIdInvites.Contains(characterEntityUid, clanId);
    }

    // the character rejected the invite
    public void RemoveInvite(int clanId, long characterEntityUid)
   	{
        // Follows the same local-or-broadcast split as Invite, because the invite lives on the
        // invitee's server.
        var e = entityWorld.EntityManager.GetEntityByUniqueId(characterEntityUid);
        if (e != null)
        {
            RemoveInviteLocally(clanId, characterEntityUid);
        } else {
            clusterMessageService.SendBuffer(clusterPathClan,
                SelleMex.Data.Data.Serialize(new Message {
                    ClanId = clanId,
                    EntityUid = characterEntityUid,
                    Type = Message.MessageType.REJECT_INVITE,
                    ServerId = EntitySystem.BlackBoard.GetServerId()
                })
            );
        }
    }

    void RemoveInviteLocally(int clanId, long characterEntityUid)
    {
        characterUidClanIdInvites.Remove(characterEntityUid, clanId);
    }

    /// <summary>
    /// Removes the uid from members, votes, recruiters and managers in storage, with no permission
    /// check here. An emptied clan gets a deleted suffix, skips leader recalculation and is
    /// destroyed in the foreground step. A null member list leaves the record unchanged.
    /// </summary>
    public Promise _PromRemoveFromClan(Clan clan, long memberUniqueId, bool updateLeaderIfNecessary)
	{
		var d = new Deferred();
        if (clan == null)
        {
            if (log.IsWarnEnabled) log.WarnFormat("cant remove {0} from null clan", memberUniqueId);
            d.Reject();
            return PromExecuteForeground(d);
        }

		fiberBackground.Enqueue(() => {
			long? newLeaderUid = null;
			storage.Change(clan.Id,
			    (c) => { 
					if (c.MemberUniqueIds != null) 
					{
						c.MemberUniqueIds.Remove(memberUniqueId);
				        if (c.MemberUniqueIdLeaderVoteMap != null)
				            c.MemberUniqueIdLeaderVoteMap.Remove(memberUniqueId);
				        if (c.RecruiterUids != null)
				            c.RecruiterUids.Remove(memberUniqueId);
				        if (c.ManagerUids != null)
				            c.ManagerUids.Remove(memberUniqueId);
						if (c.MemberUniqueIds == null || c.MemberUniqueIds.Count == 0)
						{
							// mark as deleted
							c.Name += Tr._(" (deleted)");
							return;
						}
						if (updateLeaderIfNecessary)
							CalculatePossibleNewLeader(c, out newLeaderUid);
					}
				},
				(c) => {
					fiberForeground.Enqueue(() => {
						if (c.MemberUniqueIds == null || c.MemberUniqueIds.Count == 0)
						{
							if (log.IsInfoEnabled) log.InfoFormat("clan {0} is empty -> delete", c);
							DestroyClan(c);
						}
		                try {
		                    // Clears the removed member's ClanId only if the entity can be found and
		                    // belongs to this clan. A member who cannot be found is logged and skipped.
		                    var owner = world.FindEntityComponent<ACOwner>(true, true, memberUniqueId);
		                    if (owner.ClanId == c.Id) owner.ClanId = 0;
		                    BodyChangeHelper.Notify(world.EntityWorld, memberUniqueId);
		                } catch {
		                   	if (log.IsWarnEnabled) log.WarnFormat("could not find entity while kicking player from clan -> ignoring");
		                }
						// Caches the clan passed to the success step, whether or not the clan was
						// emptied above.
						SetClanData(c);
						NotifyNewLeaderToAllIfNecessary(c, newLeaderUid);
						d.Resolve();
					});
				},
			    (c) => { d.Reject(); }
			);
		});
		
		return PromExecuteForeground(d);
	}

    /// <summary>
    /// A clan that is not cached (FindClan returns null on a plain cache miss, for example after a
    /// restart) is left in storage all the same. If it can no longer be found there either, the
    /// owner's ClanId is reset and the leave succeeds anyway.
    /// </summary>
    public Promise PromLeaveClan(Entity e, ACOwner own)
	{
		var d = new Deferred();
        if (own == null || own.ClanId == 0) {
			d.Reject();
        } else {
			if (log.IsInfoEnabled) log.InfoFormat("entity {0} leaves clan {1}", e, own.ClanId);
            var clan = FindClan(own.ClanId);
            if (clan != null)
            {
				// Leader recalculation is enabled, so a leaving leader is replaced as
				// CalculatePossibleNewLeader decides.
				_PromRemoveFromClan(clan, e.UniqueId, true).Done(() => { d.Resolve(); }).Fail(() => { d.Reject(); });
			} else {
 				if (log.IsWarnEnabled) log.WarnFormat("entity {0} leaves uncached clan {1}", e, own.ClanId);
				// The removal runs against a stub clan that holds only the id. Always resolves the
				// leave whether or not storage accepted the edit.
				_PromRemoveFromClan(new Clan { Id = own.ClanId }, e.UniqueId, true).Always(() => {
					// self repair
					own.ClanId = 0;
					BodyChangeHelper.Notify(world.EntityWorld, e.UniqueId);
	                d.Resolve();
				});
            }
        }
		return PromExecuteForeground(d);
	}

	/// <summary>
	/// Works on the clan copy inside a storage edit. Three rules decide newLeaderUid in turn, and
	/// null means the leader is kept. For example, with members [10, 20, 30], leader 10 and votes
	/// 10→10, 20→30, 30→30, the counts are 10:1 and 30:2 with top candidate 30; since 2 &gt; 1, uid
	/// 30 becomes leader.
	/// </summary>
	void CalculatePossibleNewLeader(Clan clan, out long? newLeaderUid)
	{
		if (log.IsInfoEnabled) log.InfoFormat("calculate new leader for clan {0}", clan);

		// when old leader has left the clan, nobody votes for him anymore -> he loses its votes
        // fix votes of leaving members persist on disk when leader has left
		if (clan.LeaderUniqueId > 0 && clan.MemberUniqueIds.Contains(clan.LeaderUniqueId))
		{
			if (clan.MemberUniqueIdLeaderVoteMap == null)
                clan.MemberUniqueIdLeaderVoteMap = new Dictionary<long, long>();
			foreach(var kv in clan.MemberUniqueIdLeaderVoteMap.ToArray())
			{
                if (!clan.MemberUniqueIds.Contains(kv.Value))
                    clan.MemberUniqueIdLeaderVoteMap[kv.Key] = clan.LeaderUniqueId;
			}
		}

        // votes.a maps a candidate uid to its vote count, and votes.b is the top candidate. A votes.b of 0 or
        // below is treated as no votes.
        var votes = clan.CountLeaderVotesAndLeaderUid();
		newLeaderUid = null;
        // no votes at all and members there -> select first
        if (votes.b <= 0L && clan.MemberUniqueIds != null && clan.MemberUniqueIds.Count > 0) // nobody voted, but members -> select one
            newLeaderUid = clan.MemberUniqueIds[0];

        // A top candidate other than the leader wins only with strictly more votes, so a tie keeps
        // the leader.
        if (newLeaderUid == null)
		if (votes.b != clan.LeaderUniqueId) {
            // someone has more votes than the actual leader
            // if the actual leader is removed from the clan it will get no votes and so the leader has to change
			var votesForCurrentLeader = votes.a.Get(clan.LeaderUniqueId, 0);
			var votesForNewCandidate = votes.a.Get(votes.b, 0);
			if (votesForNewCandidate > votesForCurrentLeader)
				newLeaderUid = votes.b;
		}

        // if old leader is not in the clan anymore, select a new one by other metrics
		if (newLeaderUid == null)
		if (clan.MemberUniqueIds != null && !clan.MemberUniqueIds.Contains(clan.LeaderUniqueId))
		{
            // select the first member
            if (clan.MemberUniqueIds.Count > 0) {
   				newLeaderUid = clan.MemberUniqueIds[0];
            } else {
    			newLeaderUid = 0; // no one there
            }
        }

        // Applies the choice and points votes for non-members at the new leader, so stale votes do
        // not stay on a departed uid.
        if (newLeaderUid != null)
        {
            clan.LeaderUniqueId = newLeaderUid.Value;
            // completely rebuild map
            if (clan.MemberUniqueIdLeaderVoteMap == null)
                clan.MemberUniqueIdLeaderVoteMap = new Dictionary<long, long>();

            if (clan.MemberUniqueIds != null)
                foreach(var kv in clan.MemberUniqueIdLeaderVoteMap.ToArray())
                    if (!clan.MemberUniqueIds.Contains(kv.Value)) // kv.Value is not a member uid anymore
                        clan.MemberUniqueIdLeaderVoteMap[kv.Key] = clan.LeaderUniqueId; // point to actual leader
        }
	}

	/// <summary>
	/// Lists each ClanRight value that HasPermission grants to memberUid, in the order
	/// Enum.GetValues returns them, which is sorted by value.
	/// </summary>
	public List<Clan.ClanRight> GetRights(Clan clan, long memberUid)
	{
        var res = new List<Clan.ClanRight>();
		foreach(Clan.ClanRight right in Enum.GetValues(typeof(Clan.ClanRight)))
        {
            if (clan.HasPermission(memberUid, right))
                res.Add(right);
        }
        return res;
    }

    /// <summary>
    /// Needs a cached clan with a member list, and PERMIT_DISBAND for e. The storage edit empties
    /// members, leader, votes and roles and appends a deleted suffix. The success step destroys the
    /// clan and clears ClanId for former members whose entities this server holds.
    /// </summary>
    public Promise PromDisbandClan(Entity e, ACOwner own)
	{
		var d = new Deferred();
        if (own == null || own.ClanId == 0) {
			d.Reject();
			return PromExecuteForeground(d);
        } 
		if (log.IsInfoEnabled) log.InfoFormat("entity {0} disbands clan {1}", e, own.ClanId);
        var clan = FindClan(own.ClanId);
        if (clan != null && clan.MemberUniqueIds != null)
		{
            if (clan.HasPermission(e.UniqueId, Clan.ClanRight.PERMIT_DISBAND))
            {
    			// Filled inside the storage edit and read by the foreground step that is queued
    			// after it.
    			var formerMembersUids = new List<long>();
				fiberBackground.Enqueue(() => {
					storage.Change(clan.Id,
						(c) => { 
							if (c.MemberUniqueIds != null)
							{
								formerMembersUids.AddRange(c.MemberUniqueIds);
								c.MemberUniqueIds.Clear();
							}
							c.LeaderUniqueId = 0;
							if (c.MemberUniqueIdLeaderVoteMap != null)
			                    c.MemberUniqueIdLeaderVoteMap.Clear();
					        if (c.ManagerUids != null)
					            c.ManagerUids.Clear();
					        if (c.RecruiterUids != null)
					            c.RecruiterUids.Clear();
					        // Unlike in _PromRemoveFromClan, this suffix is not passed through
					        // Tr._.
					        c.Name += " (deleted)";
						},
						(c) => {
							fiberForeground.Enqueue(() => {
								DestroyClan(c);
								// Members not found on this server keep their ClanId and get no
								// message. Only GameExceptions are caught for each member.
								foreach(var uid in formerMembersUids)
								{
									try
									{
										var em = world.EntityWorld.EntityManager.GetEntityByUniqueId(uid);
										var acOwn = (em != null) ? em.GetComponent<ACOwner>() : null;
										if (acOwn != null)
										{
											acOwn.ClanId = 0;
											BodyChangeHelper.Notify(world.EntityWorld, uid);
											// send sysmsg to all members
											gameEvent.AddDeliveredOnlyToOne(GameEventType.SYSMSG_TO_ENTITY, uid).Text = Tr._("clan_disband_sysmsg");
										}
									} catch (GameExceptions ex) {
										if (log.IsWarnEnabled) log.WarnFormat("could not deliver disband popup: {0}", ex.Message);
									}
							    }
								d.Resolve();
							});
						},
			    		(c) => { d.Reject(); }
					);
				});
			} else {
				if (log.IsWarnEnabled) log.WarnFormat("entity {0} cant disband, right missing in clan {1}", e, own.ClanId);
				d.Reject();
            }
        } else {
			if (log.IsErrorEnabled) log.ErrorFormat("entity {0} disband nonexisting clan {1}", e, own.ClanId);
			d.Reject();
		}
		return PromExecuteForeground(d);
	}

    /// <summary>
    /// Needs PERMIT_KICK, and the current leader can never be kicked.
    /// </summary>
    public Promise PromKick(Entity e, ACOwner own, long memberUniqueId)
	{
		var d = new Deferred();
        if (own == null || own.ClanId == 0) {
			d.Reject();
			return PromExecuteForeground(d);
        } 
		if (log.IsInfoEnabled) log.InfoFormat("entity {0} kicks {1} from clan {2}", e, memberUniqueId, own.ClanId);
        var clan = FindClan(own.ClanId);
        if (clan != null) {
            if (clan.HasPermission(e.UniqueId, Clan.ClanRight.PERMIT_KICK))
            {
				if (clan.LeaderUniqueId != memberUniqueId) {
					// Removes the member with leader recalculation enabled. The message to the
					// kicked uid is sent only after the removal succeeds, and a failure to deliver
					// it is logged while the kick still resolves.
					_PromRemoveFromClan(clan, memberUniqueId, true).Done(() => {
						fiberForeground.Enqueue(() => {
							// let populate in play window that he has been removed
							try {
								gameEvent.AddDeliveredOnlyToOne(GameEventType.SYSMSG_TO_ENTITY, memberUniqueId).Text = Tr._("clan_kick_sysmsg");
                            } catch (GameExceptions ex) {
								if (log.IsWarnEnabled) log.WarnFormat("could not deliver kick popup: {0}", ex.Message);
                            }
							d.Resolve();
                        });
					}).Fail(() => { d.Reject(); });
				} else {
					if (log.IsWarnEnabled) log.WarnFormat("entity {0} cant kick, nobody can kick the leader in clan {1}", e, own.ClanId);
                    d.Reject();
                }
           } else {
				if (log.IsWarnEnabled) log.WarnFormat("entity {0} cant kick, right missing in clan {1}", e, own.ClanId);
				d.Reject();
            }
        } else {
			if (log.IsErrorEnabled) log.ErrorFormat("entity {0} kicks in nonexisting clan {1}", e, own.ClanId);
			d.Reject();
		}
		return PromExecuteForeground(d);
	}

    public void ExtendClanInfoWithMemberInfos(ClanInfo info, Clan clan, long requestingMemberUid, Func<Entity, bool> callIsOnline)
	{
		// Rights and the requester's vote are computed fresh on each call. The member list comes
		// from a per-clan cache that lasts ClanMembersCacheTimeout of world clock time and is
		// rebuilt by the lambda below.
		info.Rights = GetRights(clan, requestingMemberUid);
	    // GetValueOrDefault gives 0 when the requester has not voted.
	    info.VotedForMemberUniqueId = clan.MemberUniqueIdLeaderVoteMap != null ? clan.MemberUniqueIdLeaderVoteMap.GetValueOrDefault(requestingMemberUid) : 0;
		info.Members = timedObjectCacheMemberInfo.Get(clan.Id, world.Clock.Time, 
                 balancing.ClanMembersCacheTimeout, () => {
            if (log.IsInfoEnabled) log.InfoFormat("recalculating member info for clan {0}", clan);
            var res = new List<ClanInfo.MemberInfo>();
            var votes = clan.CountLeaderVotesAndLeaderUid();
            if (clan.MemberUniqueIds != null)
                foreach(long uid in clan.MemberUniqueIds) {
                    var memberEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(uid);
					string name = "???"; string serverId = BlackBoard.GetServerId();
					bool isOnline = false;
					// For a member online here, the name comes from ACName, the online state from
					// callIsOnline and the server id from this server, and the name is remembered
					// for later lookups.
					if (memberEntity != null) {
						var acName = memberEntity.GetComponent<ACName>();
                        if (acName != null)
                            name = acName.Name;
						if (callIsOnline != null)
	                    	isOnline = callIsOnline(memberEntity);
						externalCharacterNameMap[uid] = name;
					} else {
                        // For a member not on this server, the name comes from NameHelper and then
                        // from the name map. If both fail, the member shows "???" until a
                        // background request fills the map and the cached list is rebuilt.
                        // ServerId is null whenever NameHelper has no name.
                        name = NameHelper.GetName(world, uid, null);
                        if (name == null) {
                            serverId = null;
                            if (!externalCharacterNameMap.TryGetValue(uid, out name)) {
                                name = "???";
                                RequestExternalNameFor(uid);
                            }
                        }
                    }

                    res.Add(new ClanInfo.MemberInfo {
                        Id = uid,
                        Name = name,
                        IsOnline = isOnline,
                        Votes = Mathf.FloorToInt(votes.a.Get(uid, 0)),
                        EntityId = (memberEntity != null) ? memberEntity.Id : 0,
                        ServerId = serverId
                    });
                }
            return res;
        });
    }

    /// <summary>
    /// Character names learned locally or from the cluster API. Entries are only added or replaced.
    /// </summary>
    Dictionary<long, string> externalCharacterNameMap = new Dictionary<long, string>();
    void RequestExternalNameFor(long entityUid)
    {
        // The API call blocks, so it runs on the background fiber, and the map is written on the
        // foreground.
        fiberBackground.Enqueue(() => {
            if (log.IsInfoEnabled) log.InfoFormat("request character name for {0}", entityUid);
            string name = api.GetCharacterName(cluster, entityUid);
            fiberForeground.Enqueue(() => { // in foreground
                externalCharacterNameMap[entityUid] = name;
            });
        });
    }

    /// <summary>
    /// Only PERMIT_INVITE (recruiter role) and PERMIT_MANAGE_ACCESS (manager role) are toggled; any
    /// other right leaves the record unchanged but still resolves. Membership and the appoint
    /// permission are checked against the stored copy inside the edit.
    /// </summary>
    public Promise PromToggleRight(Entity e, Clan clan, long memberUniqueId, Clan.ClanRight right)
	{
		var d = new Deferred();
        if (clan == null) {
			d.Reject();
			return d;
		}
		if (log.IsInfoEnabled) log.InfoFormat("entity {0} toggle can invite {1} from clan {2}", e, memberUniqueId, clan.Id);
        if (clan != null)
		{
		    fiberBackground.Enqueue(() => {
		        storage.Change(clan.Id,
                    (c) => {
                        if (c.IsMemberOfClan(memberUniqueId))
                        switch(right)
                        {
                            case Clan.ClanRight.PERMIT_INVITE:
						        // only managers can do this (here clan is the original clan object which needs to be updated!)
						        if (c.HasPermission(e.UniqueId, Clan.ClanRight.PERMIT_APPOINT_RECRUITER))
						        {
						            // Flips the current role: a recruiter loses it and a
						            // non-recruiter gains it.
						            bool newValue = !c.IsRecruiter(memberUniqueId);
                                    // toggle right
						            c.SetIsRecruiter(memberUniqueId, newValue);
                                }
                            break;

                            case Clan.ClanRight.PERMIT_MANAGE_ACCESS:
						        // only managers can do this (here clan is the original clan object which needs to be updated!)
						        if (c.HasPermission(e.UniqueId, Clan.ClanRight.PERMIT_APPOINT_MANAGER))
						        {
						            bool newValue = !c.IsManager(memberUniqueId);
                                    // toggle right
						            c.SetIsManager(memberUniqueId, newValue);
						        }
                            break;
                        }
                    },
                    (c) => {
                        fiberForeground.Enqueue(() => { // back to foreground
							SetClanData(c);
                            switch(right)
                            {
                                case Clan.ClanRight.PERMIT_INVITE:
                                    // A message goes to the clan only when the member holds the
                                    // role after the edit, not when the role was removed.
                                    if (c.IsRecruiter(memberUniqueId))
							            gameEvent.AddDeliveredOnlyToClanId(GameEventType.SYSMSG_TO_ENTITY, c.Id)
								            .Text = Tr._("clan_new_recruite_sysmsg", NameHelper.GetName(world, memberUniqueId, "???"));
                                break;

                                case Clan.ClanRight.PERMIT_MANAGE_ACCESS:
                                    if (c.IsManager(memberUniqueId))
							            gameEvent.AddDeliveredOnlyToClanId(GameEventType.SYSMSG_TO_ENTITY, c.Id)
								            .Text = Tr._("clan_new_manager_sysmsg", NameHelper.GetName(world, memberUniqueId, "???"));
                                break;
                            }
                            d.Resolve();
                        });
                    },
                    (c) => { d.Reject(); });
			});
		} else {
            if (log.IsErrorEnabled) log.ErrorFormat("entity {0} toggle right in nonexisting clan {1}", e, clan.Id);
            d.Reject();
        }
		return PromExecuteForeground(d);
	}

	public Promise PromTransferLeadership(Entity e, Clan clan, long memberUniqueId)
	{
		var d = new Deferred();
        if (clan == null)
        {
			d.Reject();
			return d;
        }
		if (log.IsInfoEnabled) log.InfoFormat("entity {0} transfer leadership to {1} from clan {2}", e, memberUniqueId, clan.Id);
        if (clan != null) {
            // Needs PERMIT_TRANSFER_LEADERSHIP for e and a target that is a member. Votes cast for
            // e move to the target and the leader is recomputed. For example, with members 10
            // (leader), 20 and 30 and votes 10→10, 20→10, 30→30, a transfer from 10 to 30 gives 30
            // three votes against zero for 10, so 30 leads.
            if (clan.HasPermission(e.UniqueId, Clan.ClanRight.PERMIT_TRANSFER_LEADERSHIP) && clan.IsMemberOfClan(memberUniqueId)) {
				long oldLeader = e.UniqueId;
				long newLeader = memberUniqueId;
				fiberBackground.Enqueue(() => {
					long? newLeaderUid = null;
                    storage.Change(clan.Id,
                        (c) => { 
							if (c.MemberUniqueIdLeaderVoteMap != null)
                                foreach(var kv in c.MemberUniqueIdLeaderVoteMap.ToArray())
                                    if (kv.Value == oldLeader)
                                        c.MemberUniqueIdLeaderVoteMap[kv.Key] = newLeader;
							CalculatePossibleNewLeader(c, out newLeaderUid);
						},
                        (c) => {
                            fiberForeground.Enqueue(() => {
                                SetClanData(c);
								NotifyNewLeaderToAllIfNecessary(c, newLeaderUid);
                                d.Resolve();
                            });
                        },
                        (c) => { d.Reject(); }
                    );
                });
            } else {
				if (log.IsWarnEnabled) log.WarnFormat("entity {0} cant transfer leadership, right missing in clan {1}", e, clan.Id);
                d.Reject();
            }
        } else {
		    if (log.IsErrorEnabled) log.ErrorFormat("entity {0} toggle can invite in nonexisting clan {1}", e, clan.Id);
		    d.Reject();
        }
		return PromExecuteForeground(d);
	}

    public Promise PromSetAlliances(Entity e, ACOwner own, ClanAlliance alliances)
    {
        var d = new Deferred();
        if (own == null || own.ClanId == 0)
        {
			d.Reject();
			return PromExecuteForeground(d);
        } 
        if (log.IsInfoEnabled) log.InfoFormat("entity {0} set alliances clan {1}", e, own.ClanId);
        var clan = FindClan(own.ClanId);
        // Needs a cached clan with a member list, and PERMIT_MANAGE_ALLIANCE for e.
        if (clan != null && clan.MemberUniqueIds != null)
        {
            if (clan.HasPermission(e.UniqueId, Clan.ClanRight.PERMIT_MANAGE_ALLIANCE))
            {
                fiberBackground.Enqueue(() => {
                    storage.Change(clan.Id,
                        (c) => {
                            // Both lists are replaced by those in alliances, not merged.
                            c.AllianceEnemyClanIds = alliances.AllianceEnemyClanIds;
                            c.AllianceFriendClanIds = alliances.AllianceFriendClanIds;
                        },
                        (c) => {
                            // The success step only resolves and does not call SetClanData itself.
                            fiberForeground.Enqueue(() => {
                                d.Resolve();
                            });
                        },
                        (c) => { d.Reject(); }
                    );
                });
            } else {
				if (log.IsWarnEnabled) log.WarnFormat("entity {0} cant set alliances, right missing in clan {1}", e, own.ClanId);
				d.Reject();
            }
        } else {
            if (log.IsErrorEnabled) log.ErrorFormat("entity {0} set alliances nonexisting clan {1}", e, own.ClanId);
            d.Reject();
        }
        return PromExecuteForeground(d);
    }

    public Promise PromSetMotd(Entity e, ACOwner own, string motd)
    {
        var d = new Deferred();
        if (own == null || own.ClanId == 0)
        {
			d.Reject();
			return PromExecuteForeground(d);
        } 
        if (log.IsInfoEnabled) log.InfoFormat("entity {0} set motd clan {1}", e, own.ClanId);
        var clan = FindClan(own.ClanId);
        // Uses the same checks as PromSetAlliances, but with PERMIT_MOTD; the new message replaces
        // the old one.
        if (clan != null && clan.MemberUniqueIds != null)
        {
            if (clan.HasPermission(e.UniqueId, Clan.ClanRight.PERMIT_MOTD))
            {
                fiberBackground.Enqueue(() => {
                    storage.Change(clan.Id,
                        (c) => {
                            c.MessageOfTheDay = motd;
                        },
                        (c) => {
                            fiberForeground.Enqueue(() => {
                                d.Resolve();
                            });
                        },
                        (c) => { d.Reject(); }
                    );
                });
            } else {
				if (log.IsWarnEnabled) log.WarnFormat("entity {0} cant set motd, right missing in clan {1}", e, own.ClanId);
				d.Reject();
            }
        } else {
            if (log.IsErrorEnabled) log.ErrorFormat("entity {0} set motd nonexisting clan {1}", e, own.ClanId);
            d.Reject();
        }
        return PromExecuteForeground(d);
    }
}
