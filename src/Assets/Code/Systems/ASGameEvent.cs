/*
 * Gathers GameEvent records into the public Events list until a consumer calls
 * MarkEventsProcessed, which empties it. Events come in two ways: broadcasts on the EventBus
 * GAME_EVENT channel, and the Add helpers. The helpers fill in who may receive an event: one
 * entity, a clan, a party, admins only, or the area around a point. Each helper returns the event
 * it queued. The empty aspect means no entities are processed here, so the list only changes
 * through the listener, the helpers and the clearing call.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using SelleMex.Data;
using Assets.Code.Common;
using UnityEngine;
using log4net;
using SelleMex.Game.Helpers;
using SelleMex.Data.Core;
using SelleMex.Game;

namespace Assets.Code.Systems
{
	[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 10)]
	public class ASGameEvent : EntitySystem
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(ASGameEvent));

		private Profiler profiler = new Profiler (1, "ASFarseer", EntitySystem.BlackBoard.GetTracking ());

		public UKList<GameEvent> Events = new UKList<GameEvent>();

		public ASGameEvent() : base(Aspect.Empty()){
			
		}
		
		public override void LoadContent () {
			if (log.IsDebugEnabled) {
				log.Debug("ASGameEvent");
			}
			// Each GAME_EVENT broadcast after loading is put in the same list as events added
			// directly, in the order they arrive.
			EventBus.AddListener<GameEvent>(EventBusEvent.GAME_EVENT, ev => {
				Events.Add (ev);
			});
		}

		public override void UnloadContent() {

		}
		
		protected override void Begin () {
			profiler.Begin ();
		}
		
		protected override void End () {
			profiler.End ();
		}

		/// <summary>
		/// Anything not read from Events before this call is lost.
		/// </summary>
		public void MarkEventsProcessed()
		{
			Events.Clear ();
		}

		/// <summary>
		/// Every helper goes through this method and returns the event passed in. Callers can then
		/// change it further, as the admin and sphere helpers do.
		/// </summary>
		public GameEvent Add(GameEvent ev) {
			Events.Add (ev);
			return ev;
		}

		/// <summary>
		/// Uses the entity's current position for both the local and the world position, and limits
		/// delivery to that entity's id.
		/// </summary>
		public GameEvent AddDeliveredOnlyToOne(GameEvent.GameEventType type, Entity e)
		{
			Vec2 pos = e.GetPosition (); 
			return Add(new GameEvent()
				{
					Type = type,
					EntityId = e.Id, 
					LocalEventPostion = pos,
					Position = pos, 
					OnlyDeliverToEntityId = e.Id,
				});
		}

		public GameEvent AddEntityCentered(GameEvent.GameEventType type, Entity e)
		{
			Vec2 pos = e.GetPosition (); 
			return Add(new GameEvent()
				{
					Type = type,
					EntityId = e.Id, 
					LocalEventPostion = pos,
					Position = pos, 
				});
		}

		/// <summary>
		/// Sets only the type. No position and no delivery limits are set.
		/// </summary>
		public GameEvent AddType(GameEvent.GameEventType type)
		{
			return Add(new GameEvent()
				{
					Type = type,
				});
		}
		public GameEvent AddDeliveredOnlyToClanId(GameEvent.GameEventType type, int clanId)
		{
			return Add(new GameEvent()
				{
					Type = type,
					OnlyDeliverToClanId = clanId,
				});
		}

		/// <summary>
		/// When self is null, the excluded id is 0.
		/// </summary>
		public GameEvent AddDeliveredOnlyToClanIdOthersOnly(GameEvent.GameEventType type, int clanId, Entity self)
		{
			return Add(new GameEvent()
				{
					Type = type,
					OnlyDeliverToClanId = clanId,
					NoDeliveryToEntityIdOfClanOrParty = self == null ? 0 : self.Id,
				});
		}

		public GameEvent AddDeliveredOnlyToPartyId(GameEvent.GameEventType type, int partyId, Entity self = null)
		{
			return Add(new GameEvent()
				{
					Type = type,
					OnlyDeliverToPartyId = partyId,
					NoDeliveryToEntityIdOfClanOrParty = self == null ? 0 : self.Id,
				});
		}

		public GameEvent AddEntityCenteredToClanId(GameEvent.GameEventType type, Entity e, int clanId)
		{
			Vec2 pos = e.GetPosition (); 
			return Add(new GameEvent()
				{
					Type = type,
					EntityId = e.Id, 
					LocalEventPostion = pos,
					Position = pos, 
					OnlyDeliverToClanId = clanId
				});
		}

		/// <summary>
		/// Looks the entity up by unique id. If no entity has that id, it throws instead of queuing
		/// an event with no target.
		/// </summary>
		public GameEvent AddDeliveredOnlyToOne(GameEvent.GameEventType type, long entityUid)
		{
			Entity e = entityWorld.EntityManager.GetEntityByUniqueId (entityUid);
			if (e == null) {
				throw new GameExceptions (string.Format ("cant deliver event {0} to a null entity (uid = {1})", type, entityUid));
			}
			return AddDeliveredOnlyToOne (type, e);
		}

		public GameEvent AddDeliveredOnlyToAdmins (GameEvent.GameEventType gameEventType)
		{
			var ev = AddType(gameEventType);
			ev.OnlyDeliverToAdmins = true;
			return ev;
		}

		/// <summary>
		/// The event carries only a centre point and a radius of interest. EntityId and the world
		/// Position stay unset.
		/// </summary>
		public GameEvent AddDeliveredOnlyToSphere(GameEvent.GameEventType gameEventType, Vec2 position, float radius)
		{
			var ev = AddType(gameEventType);
			ev.LocalEventPostion = position;
			ev.LocalEventInterestRadius = radius;
			return ev;
		}
	}
}
