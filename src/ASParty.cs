/*
 * Keeps party membership for character entities in memory. partyIdMembersMap (party to member
 * uids) and entityUidPartyIdMap (uid to party) are updated together by PartyEnter and PartyLeave,
 * and ACCharacter.PartyId mirrors the same assignment. PartyCreate picks a free id, leaves any
 * current party and enters the new one. A party reduced to one member is queued in releaseParties
 * and dissolved on the next ProcessEntities pass. PartyInfo snapshots are cached per id and
 * invalidated on every membership change.
 */
using System;
using Artemis;
using System.Linq;
using Artemis.System;
using SelleMex.Data;
using log4net;
using Artemis.Attributes;
using SelleMex.Game;
using System.Collections.Generic;
using Assets.Code.Common;
using SelleMex.Game.Helpers;
using SelleMex.Utils;


[ArtemisEntitySystem(ExecutionType = Artemis.Manager.ExecutionType.Synchronous, GameLoopType = Artemis.Manager.GameLoopType.Update, Layer = SystemLayer.System)]
public class ASParty : EntityProcessingSystem
{
	private static readonly ILog log = LogManager.GetLogger(typeof(ASParty));
	private const int IntervalInSeconds = 60;
	
	private Profiler profiler = new Profiler(SystemLayer.System, "ASParty", BlackBoard.GetTracking());
	private WorldRuntime world;
	private Balancing balancing;
	private ASGameEvent gameEvent;
	/// <summary>
	/// An entry is removed once its last member leaves, so ContainsKey also answers whether a party
	/// exists.
	/// </summary>
	private Dictionary<int, HashSet<long>> partyIdMembersMap = new Dictionary<int, HashSet<long>>();
	/// <summary>
	/// Cursor for FindFreePartyId. It keeps its position between calls instead of restarting at 1.
	/// </summary>
	private int nextPossiblePartyId = 1;
	/// <summary>
	/// Parties left with one member by PartyLeave. They are dissolved later in ProcessEntities
	/// rather than during the leave.
	/// </summary>
	private HashSet<int> releaseParties = new HashSet<int>();
	/// <summary>
	/// Returned by GetPartyMembers for unknown ids, so every such caller gets this same instance.
	/// </summary>
	private HashSet<long> emptyHashSet = new HashSet<long>();
	/// <summary>
	/// Reverse index that lets OnCharacterLeave find an entity's party without its component.
	/// </summary>
	private Dictionary<long, int> entityUidPartyIdMap = new Dictionary<long, int>();
	/// <summary>
	/// Created in LoadContent, so GetParty and every Invalidate call need LoadContent to have run
	/// first.
	/// </summary>
	private Cache<int, PartyInfo> partyInfoCache;
	
	
	public ASParty ()
		: base(Aspect.One(typeof(ACCharacter)))
	{
	} // ASParty
	
	
	/// <summary>
	/// Probes from the cursor and wraps within 1..10000; for example, from 10000 the next id is 1 +
	/// 10000 % 10000 = 1. A free cursor id is returned without advancing, so repeated calls return
	/// the same id until a party takes it.
	/// </summary>
	private int FindFreePartyId ()
	{
		while (partyIdMembersMap.ContainsKey (nextPossiblePartyId)) {
			nextPossiblePartyId = 1 + (nextPossiblePartyId % 10000);
		} // while
		
		return nextPossiblePartyId;
	} // FindFreePartyId
	
	
	protected override void Begin ()
	{
		profiler.Begin ();
		// Re-read at the start of each pass and kept in fields, where the public party methods use
		// them.
		world = BlackBoard.GetWorld();
		balancing = BlackBoard.GetBalancing ();
		gameEvent = world.EntityWorld.SystemManager.GetSystem<ASGameEvent> ();
	}
	
	
	protected override void End ()
	{
		profiler.End ();
	} // End
	
	
	public override void LoadContent ()
	{
		base.LoadContent ();

		if (log.IsDebugEnabled)
			log.Debug ("PARTY");

		// Loader: builds a PartyInfo from the current member set, with "???" for unresolvable
		// names. Unknown ids yield null.
		partyInfoCache = new Cache<int, PartyInfo> ((partyId) => {
			HashSet<long> members = null;
			if (partyIdMembersMap.TryGetValue (partyId, out members))
			{
				return new PartyInfo() {
					Id = partyId,
					MemberNames = members.Select(it => NameHelper.GetName (world, it, "???")).ToList ()
				};
			}
			
			return null;
		});
	} // LoadContent
	
	
	public override void OnAdded (Entity entity)
	{
		base.OnAdded (entity);
		
		var cha = entity.GetComponent<ACCharacter> ();
		// A newly added character starts outside any party and with no pending invite, whatever
		// the component held before.
		if (cha != null) {
			cha.PartyId = 0;
			cha.InviteToPartyId = 0;
		}
	} // OnAdded
	
	
	public override void OnRemoved (Entity entity)
	{
		base.OnRemoved (entity);
		
		// Removal goes through the normal leave path, so the maps and the remaining members are
		// updated.
		OnCharacterLeave (entity);
	} // OnRemoved
	
	
	private void OnCharacterLeave (Entity entity)
	{
		int partyId = 0;
		if (entityUidPartyIdMap.TryGetValue (entity.UniqueId, out partyId)) {
			PartyLeave (entity.UniqueId, partyId);
		}
	} // OnCharacterLeave
	
	
	public void PartyLeave (long entityUid, int partyId)
	{
		// Zero stands for "none" in both the uid and the party id, so such calls do nothing.
		if (entityUid == 0 || partyId == 0) {
			return;
		}
		
		if (log.IsInfoEnabled)
			log.InfoFormat ("entity {0} leaves party {1}", entityUid, partyId);

		var entity = EntityWorld.EntityManager.GetEntityByUniqueId (entityUid);
		var cha = entity != null ? entity.GetComponent<ACCharacter> () : null; // cha can be null if the character entity gets removed
		
		// notify others
		var partyEvent = gameEvent.AddDeliveredOnlyToPartyId (GameEvent.GameEventType.PARTY_CHAT, partyId);
		partyEvent.Text = "EVENT.PARTY_LEAVE NAME " + NameHelper.GetName (world, entityUid, "???");
		partyEvent.Name = "INGAME_UI.SYSTEM";
		
		// The catch-all keeps a failure to address the leaving uid from stopping the bookkeeping
		// below.
		try {
			var soloEvent = gameEvent.AddDeliveredOnlyToOne (GameEvent.GameEventType.PARTY_CHAT, entityUid);
			soloEvent.Text = "EVENT.PARTY_LEAVE NAME " + NameHelper.GetName (world, entityUid, "???");
			soloEvent.Name = "INGAME_UI.SYSTEM";
		} catch {
		} // try
		
		HashSet<long> members = null;
		if (partyIdMembersMap.TryGetValue (partyId, out members)) {
			// Runs before the removal, so the leaving member is notified along with the others.
			NotifyPartyMembers (partyId);
			if (members != null) {
				members.Remove (entityUid);
				// Example: a party of 2 losing one member drops to 1 and is queued for release. A
				// party of 1 losing its last member drops to 0 and its entry is removed at once.
				if (members.Count == 1) {
					releaseParties.Add (partyId);
				} // if
				if (members.Count == 0) {
					partyIdMembersMap.Remove (partyId);
				} // if
			} // if

			// The component, the reverse map and the cache are only updated when the party id is
			// known in partyIdMembersMap.
			if (cha != null) { // can be null when the char entity gets removed
				cha.PartyId = 0;
			}
			entityUidPartyIdMap.Remove (entityUid);

			partyInfoCache.Invalidate(partyId);
			
			if (entity != null) {
				BodyChangeHelper.Notify(world.EntityWorld, entity);
			}
		} // if
	} // PartyLeave
	
	
	public bool IsPartyExisting (int partyId)
	{
		return partyIdMembersMap.ContainsKey (partyId);
	} // IsPartyExisting
	
	
	/// <summary>
	/// Creates the member set on first use, so an unknown id becomes a new party. It does not
	/// remove the entity from a previous party; PartyCreate leaves first.
	/// </summary>
	public void PartyEnter (Entity entity, ACCharacter cha, int partyId)
	{
		if (entity == null || cha == null) {
			return;
		}
		
		if (log.IsInfoEnabled)
			log.InfoFormat ("entity {0} cha {1} enters party {2}", entity, cha, partyId);

		// notify others
		var partyEvent = gameEvent.AddDeliveredOnlyToPartyId (GameEvent.GameEventType.PARTY_CHAT, partyId);
		partyEvent.Text = "EVENT.PARTY_ENTER NAME " + NameHelper.GetName (world, entity.UniqueId, "???");
		partyEvent.Name = "INGAME_UI.SYSTEM";
		
		HashSet<long> members = null;
		if (!partyIdMembersMap.TryGetValue (partyId, out members)) {
			members = new HashSet<long> ();
			partyIdMembersMap [partyId] = members;			
		} // if
		members.Add (entity.UniqueId);
		
		cha.PartyId = partyId;
		entityUidPartyIdMap [entity.UniqueId] = partyId;
		
		partyInfoCache.Invalidate(partyId);
		
		BodyChangeHelper.Notify(world.EntityWorld, entity);
		
		// Every member, including the one just added, gets a body-change notification.
		NotifyPartyMembers(partyId);
	} // PartyEnter
	
	private void NotifyPartyMembers(int partyId)
	{
		HashSet<long> members = null;
		if (partyIdMembersMap.TryGetValue (partyId, out members)) {
			foreach (var memberId in members) {
				BodyChangeHelper.Notify(world.EntityWorld, memberId);
			}
		}
	}
	
	
	public int PartyCreate(Entity entity, ACCharacter cha)
	{
		if (entity == null || cha == null) {
			return 0;
		}
		// Leaving first keeps the entity in a single member set.
		if (cha.PartyId > 0) {
			PartyLeave (entity.UniqueId, cha.PartyId);
		}
		int partyId = FindFreePartyId ();
		if (log.IsInfoEnabled)
			log.InfoFormat ("entity {0} cha {1} creates party {2}", entity, cha, partyId);
		PartyEnter (entity, cha, partyId);
		partyInfoCache.Invalidate(partyId);
		
		return partyId;
	} // PartyCreate
	
	
	public override void UnloadContent ()
	{
		base.UnloadContent ();
	} // UnloadContent
	
	
	/// <summary>
	/// Returns the live member set rather than a copy, so changing it changes party state.
	/// </summary>
	public HashSet<long> GetPartyMembers (int partyId)
	{
		HashSet<long> members = null;
		if (partyIdMembersMap.TryGetValue (partyId, out members)) {
			return members;
		}
		
		return emptyHashSet;
	} // GetPartyMembers
	
	
	/// <summary>
	/// Replaces the per-entity loop and only dissolves the queued parties.
	/// </summary>
	protected override void ProcessEntities (IDictionary<int, Entity> entities)
	{
		// release parties
		if (releaseParties.Count > 0) {
			// Iterates copies because PartyLeave removes from the member set being walked.
			foreach (var partyId in releaseParties.ToArray()) {
				if (log.IsInfoEnabled)
					log.InfoFormat("release too small party {0}", partyId);
				
				HashSet<long> members = null;
				if (partyIdMembersMap.TryGetValue (partyId, out members)) {
					if (members == null) {
						partyIdMembersMap.Remove (partyId);						
					} else if (members != null && members.Count <= 1) {
						foreach (var entityUid in members.ToArray()) {
							PartyLeave (entityUid, partyId);
						}
					} // if
				} // if
			} // foreach
			
			releaseParties.Clear ();
		} // if
	} // ProcessEntities
	
	
	public override void Process (Entity entity)
	{
	} // Process
	
	
	public PartyInfo GetParty(int partyId)
	{
		// Returns the cached snapshot, rebuilt after invalidation, or null for an unknown id.
		return partyInfoCache.Get(partyId);
	} // GetParty
} // ASParty
