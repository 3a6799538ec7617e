/*
 * Sends character positions to clan mates, party mates and optionally admins, spread over several
 * frames. Once PositionTrackingUpdateTimeout has passed in game time, the queue is refilled with
 * all matching entities in random order. Each pass then dequeues at most
 * PositionTrackingProcessEntitiesPerStep entities and emits POSITION_UPDATE events for the active
 * player characters among them. A round that is not finished before the next refill is discarded.
 */
using System;
using Artemis;
using System.Linq;
using System.Collections.Generic;
using Artemis.System;
using SelleMex.Data;
using log4net;
using Artemis.Attributes;
using SelleMex.Game;
using Assets.Code.Common;
using SelleMex.Game.Helpers;

[ArtemisEntitySystem(ExecutionType = Artemis.Manager.ExecutionType.Synchronous, GameLoopType = Artemis.Manager.GameLoopType.Update, Layer = 10)]
public class ASPositionTracking : EntityProcessingSystem
{
	private static readonly ILog log = LogManager.GetLogger(typeof(ASPositionTracking));
	
	ASGameEvent gameEventSystem;
	Balancing balancing;
	WorldRuntime world;
	Profiler profiler = new Profiler(SystemLayer.System, "ASPositionTracking", BlackBoard.GetTracking());
	Queue<Entity> entityTodos = new Queue<Entity>();
	
	double lastUpdateGameTime;
	Random rnd = new Random();
	
	public ASPositionTracking ()
		: base (Aspect.All(typeof(ACCharacter)))
	{
		
	}

	
	public override void LoadContent ()
	{
		if (log.IsDebugEnabled)
			log.Debug ("ASPositionTracking");

		gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent> ();
		balancing = BlackBoard.GetBalancing ();
		world = BlackBoard.GetWorld ();
	}
	
	
	protected override void Begin ()
	{
		profiler.Begin ();
	}
	
	
	protected override void End ()
	{
		profiler.End ();
	} // End


	protected override void ProcessEntities (IDictionary<int, Entity> entities)
	{
		base.ProcessEntities (entities);
		
		// lastUpdateGameTime starts at 0. For example, with a timeout of 5 the first refill
		// happens once the clock passes 5, and the next once it passes the new mark plus 5.
		if (world.Clock.Time - lastUpdateGameTime > balancing.PositionTrackingUpdateTimeout) {
			lastUpdateGameTime = world.Clock.Time;
			// Drops entities that the previous round had not reached.
			entityTodos.Clear ();
			
			// The shuffle means that the characters left out when a round is cut short differ from
			// round to round.
			foreach (var entity in entities.Values.OrderBy (x => rnd.Next())) {
				entityTodos.Enqueue (entity);
			} // OrderBy
		} // if
		
		{
			// Example: with 120 queued and 50 per step, the passes handle 50, 50, then 20.
			int calcLimit = Math.Min (entityTodos.Count, balancing.PositionTrackingProcessEntitiesPerStep);
			
			for (int i = 0; i < calcLimit && entityTodos.Count > 0; i++) {
				var entity = entityTodos.Dequeue ();
				// Entities were queued earlier and may have been deactivated or marked for
				// deletion since, so they are checked again here.
				if (entity.IsActive && !entity.DeletingState) {
					var cha = entity.GetComponent<ACCharacter> ();
					if (cha != null) {
						TrackCharacter (entity, cha);
					} // if
				} // if
			} // for
		}
	} // ProcessEntities
	
	
	public override void Process (Entity entity)
	{
	} // Process
	
	
	private void TrackCharacter (Entity entity, ACCharacter cha)
	{
		// Only player characters are reported.
		if (cha == null || !cha.IsPlayerCharacter) {
			return;
		}
		
		var pos = PositionHelper.GetPosition (entity);
		var own = entity.GetComponent<ACOwner> ();
		
		if (own != null && own.ClanId > 0) {
			var setPosEvent = gameEventSystem.AddDeliveredOnlyToClanIdOthersOnly(GameEvent.GameEventType.POSITION_UPDATE, own.ClanId, entity)
				.Dimension (entity);
			setPosEvent.EntityId = entity.Id;
			setPosEvent.Position = pos;
			setPosEvent.ClanId = own.ClanId;
		}

		// A character in both a clan and a party produces two events; only the party one is marked
		// IsInParty.
		if (cha.PartyId > 0) {
			var setPosEvent = gameEventSystem.AddDeliveredOnlyToPartyId(GameEvent.GameEventType.POSITION_UPDATE, cha.PartyId, entity)
				.Dimension (entity);
			setPosEvent.EntityId = entity.Id;
			setPosEvent.Position = pos;
			setPosEvent.ClanId = own != null ? own.ClanId : 0;
			setPosEvent.IsInParty = true;
		} // if 

		// admin
		if (balancing.PositionTrackingSendToAdmins) {
			// Unlike the clan and party events, the admin event gets no Dimension filter.
			var setPosEvent = gameEventSystem.AddDeliveredOnlyToAdmins (GameEvent.GameEventType.POSITION_UPDATE);
			setPosEvent.EntityId = entity.Id;
			setPosEvent.Position = pos;
			setPosEvent.ClanId = own != null ? own.ClanId : 0;
		} // if
	} // TrackCharacter
} // ASPositionTracking
