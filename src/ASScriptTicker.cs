/*
 * Runs a named script callback on entities found by label, taking them in turn, for every entity
 * that has an ACScriptTicker component. Once the component's TimeoutBetweenTicks has passed since
 * LastTickTime, ProcessScriptTicker ticks NumberPerTick labelled entities. Each one is the entity
 * after the one whose unique id was stored on the previous call. LoadContent sets the world and
 * balancing, so it must run before any entity is processed.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using Artemis.Utils;
using Assets.Code.Common;
using log4net;
using SelleMex.Data;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
public class ASScriptTicker : EntitySystem
{
	private static readonly ILog log = LogManager.GetLogger(typeof(ASScriptTicker));

	private WorldRuntime world;

	private Balancing balancing;

	private Profiler profiler = new Profiler(1, "ASScriptTicker", EntitySystem.BlackBoard.GetTracking());

	private Profiler profilerTickCalls = new Profiler(2, "TickCalls", EntitySystem.BlackBoard.GetTracking());

	public ASScriptTicker()
		: base(typeof(ACScriptTicker))
	{
	}

	public override void LoadContent()
	{
		if (log.IsDebugEnabled)
		{
			log.Debug("ASScriptTicker");
		}
		world = BlackBoard.GetWorld();
		balancing = BlackBoard.GetBalancing();
	}

	protected override void Begin()
	{
		profiler.Begin();
	}

	protected override void End()
	{
		profiler.End();
	}

	public override void UnloadContent()
	{
	}

	protected override void ProcessEntities(IDictionary<int, Entity> entities)
	{
		foreach (Entity entity in entities.Values)
		{
			ProcessScriptTicker(entity);
		}
	}

	public void ProcessScriptTicker(Entity entity)
	{
		ACScriptTicker component = entity.GetComponent<ACScriptTicker>();
		// A missing component, an empty callback name or an unexpired timeout all skip the entity
		// for this frame.
		if (component == null || string.IsNullOrEmpty(component.CallbackTick) || (float)(world.Clock.Time - component.LastTickTime) < component.TimeoutBetweenTicks)
		{
			return;
		}
		if (log.IsDebugEnabled)
		{
			log.DebugFormat("advanced tick {0} calls {1}", entity, component.CallbackTick);
		}
		// The stamp is taken once, before the batch, so the next timeout counts from the start of
		// this batch and not from each call inside it.
		component.LastTickTime = world.Clock.Time;
		for (int i = 0; i < component.NumberPerTick; i++)
		{
			int nextIndex = 0;
			Bag<Entity> entities = base.EntityWorld.LabelManager.GetEntities(component.Label);
			if (entities.Count > 0)
			{
				// Round-robin step: with labelled entities [A, B, C] and B stored, nextIndex
				// becomes (1+1)%3 = 2, so C is ticked. The next pass stores C and wraps to (2+1)%3
				// = 0, which is A. If the stored id is not in the bag (first call, or that entity
				// left), nextIndex stays 0.
				for (int j = 0; j < entities.Count; j++)
				{
					if (entities[j] != null && entities[j].UniqueId == component.LastTicketEntityUniqueId)
					{
						nextIndex = (j + 1) % entities.Count;
						break;
					}
				}
				Entity tickedEntity = entities[nextIndex];
				// A null slot stores 0 as the remembered id.
				component.LastTicketEntityUniqueId = tickedEntity?.UniqueId ?? 0;
				ACScript script = tickedEntity?.GetComponent<ACScript>();
				if (tickedEntity != null && script != null)
				{
					profilerTickCalls.Begin(component.CallbackTick);
					world.ScriptSystem.ExecuteScriptFunctionOnEntity(tickedEntity, script, script.Context, component.CallbackTick);
					profilerTickCalls.End();
				}
				else if (log.IsWarnEnabled)
				{
					log.WarnFormat("failed to tick {0}, missing script component", tickedEntity);
				}
			}
			else if (log.IsWarnEnabled)
			{
				log.WarnFormat("could not tick by {0}, no entity with label {1}", entity, component.Label);
			}
		}
	}
}
