/*
 * Turns "opportunity solved" notifications into game events addressed to one entity. The static
 * NotifySolved overloads check their input and broadcast on the event bus. LoadContent subscribes
 * the two private DoSolveOpportunity overloads, which ask the ASGameEvent system for an
 * OPPORTUNITY_SOLVED event and store the opportunity id in its Text. The per-entity loop is
 * switched off, so the system only reacts to bus messages.
 */
using System;
using Artemis;
using System.Linq;
using Artemis.System;
using SelleMex.Data;
using log4net;
using Artemis.Attributes;


[ArtemisEntitySystem(ExecutionType = Artemis.Manager.ExecutionType.Synchronous, GameLoopType = Artemis.Manager.GameLoopType.Update, Layer = SystemLayer.System)]
public class ASOpportunity : EntityProcessingSystem
{
	private static readonly ILog log = LogManager.GetLogger(typeof(ASOpportunity));
	
	ASGameEvent gameEventSystem;
	Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler(SystemLayer.System, "ASOpportunity", BlackBoard.GetTracking());
	
	public ASOpportunity ()
		: base (Aspect.All(typeof(ACCharacter)))
	{
		
	}

	
	protected override void Begin ()
	{
		profiler.Begin ();
	}
	
	
	protected override void End ()
	{
		profiler.End ();
	} // End


	public override void LoadContent ()
	{
		if (log.IsDebugEnabled) log.Debug ("ASOpportunity");

		// Both handlers depend on this reference, and it is only assigned here.
		gameEventSystem = entityWorld.SystemManager.GetSystem<ASGameEvent> ();

		// Both listeners share one event key. The generic arguments select the overload by payload
		// type: an Entity or a unique id, each paired with the opportunity id.
		SelleMex.Game.EventBus.AddListener<long, String> (SelleMex.Game.EventBusEvent.OPPORTUNITY_SOLVED, DoSolveOpportunity);
		SelleMex.Game.EventBus.AddListener<Entity, String> (SelleMex.Game.EventBusEvent.OPPORTUNITY_SOLVED, DoSolveOpportunity);
	}


	public override void UnloadContent ()
	{
		// Uses the same generic arguments as the two registrations in LoadContent, so both
		// listeners are removed.
		SelleMex.Game.EventBus.RemoveListener<long, String> (SelleMex.Game.EventBusEvent.OPPORTUNITY_SOLVED, DoSolveOpportunity);
		SelleMex.Game.EventBus.RemoveListener<Entity, String> (SelleMex.Game.EventBusEvent.OPPORTUNITY_SOLVED, DoSolveOpportunity);
	}


	private void DoSolveOpportunity (Entity entity, String opportunityId)
	{
		try {
			// A GameExceptions thrown while creating the event is logged as a warning and not
			// rethrown out of the handler. The event's Text is then left unset.
			var evt = gameEventSystem.AddDeliveredOnlyToOne (GameEvent.GameEventType.OPPORTUNITY_SOLVED, entity);
			evt.Text = opportunityId;
		} catch (SelleMex.Game.GameExceptions e) {
			if (log.IsWarnEnabled)
				log.WarnFormat ("could not deliver solve of {0}: {1}", opportunityId, e.Message);
		}
	}
	
	
	private void DoSolveOpportunity (long entityUid, String opportunityId)
	{
		try {
			// Same as the Entity overload, but the recipient is addressed by unique id.
			var evt = gameEventSystem.AddDeliveredOnlyToOne (GameEvent.GameEventType.OPPORTUNITY_SOLVED, entityUid);
			evt.Text = opportunityId;
		} catch (SelleMex.Game.GameExceptions e) {
			if (log.IsWarnEnabled)
				log.WarnFormat ("could not deliver solve of {0}: {1}", opportunityId, e.Message);
		}
	}


	protected override bool CheckProcessing ()
	{
		// False tells the framework to skip the per-entity pass, so Process never does work here.
		return false;
	} // CheckProcessing

	
	public override void Process (Entity entity)
	{
	} // Process
	
	
	public static void NotifySolved (long entityUid, String opportunityId)
	{
		// A uid of zero or less, or a null or empty id, is dropped silently and nothing is
		// broadcast.
		if (entityUid > 0 && !String.IsNullOrEmpty (opportunityId)) {
			SelleMex.Game.EventBus.Broadcast<long, String> (SelleMex.Game.EventBusEvent.OPPORTUNITY_SOLVED, entityUid, opportunityId);
		}
	}


	public static void NotifySolved (Entity entity, String opportunityId)
	{
		if (entity != null && !String.IsNullOrEmpty (opportunityId)) {
			SelleMex.Game.EventBus.Broadcast<Entity, String> (SelleMex.Game.EventBusEvent.OPPORTUNITY_SOLVED, entity, opportunityId);
		}
	}
}
