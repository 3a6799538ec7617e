/*
 * Drives script components. It runs their spawn, spawn-later, despawn and tick callbacks, passes
 * game events (interaction, item moves, damage, death, getting up) to named script functions, and
 * tracks popups that scripts open. Tick callbacks are scheduled in a priority queue keyed on each
 * script's NextTickTime, and ProcessEntities works through due entries within a per-frame
 * millisecond budget. Each ACScript keeps its own queue node in tmpOnTickPrioQueueNode, and
 * AddToTickerQueue and RemoveFromTickerQueue keep that field and the queue in step. Popups are
 * recorded per script in IdActivePopupMap and also in a global map from popup id to script entity
 * uid.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using log4net;
using Priority_Queue;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Scripting;
using SelleMex.Data.Skill;
using SelleMex.Game;
using SelleMex.Game.Helpers;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
public class ASScripts : EntitySystem
{
	private static readonly ILog log = LogManager.GetLogger(typeof(ASScripts));

	private WorldRuntime world;

	private Balancing balancing;

	private IPriorityQueue<PriorityQueueNode> onTickPrioQueue;

	private Profiler profiler = new Profiler(1, "ASScripts", EntitySystem.BlackBoard.GetTracking());

	private Profiler profilerTickCalls = new Profiler(2, "TickCalls", EntitySystem.BlackBoard.GetTracking());

	/// <summary>
	/// Set in LoadContent so that the first ProcessEntities answers, with option 0, every popup
	/// still open in the loaded state.
	/// </summary>
	private bool cancelAllOpenPopups;

	/// <summary>
	/// Entities whose CallbackSpawnLater runs at the start of the next Begin, outside the
	/// component-added event.
	/// </summary>
	private Queue<Entity> queuedCallbackSpawnLater = new Queue<Entity>();

	private int nextQuickRandom;

	/// <summary>
	/// Table of 128 values from UnityEngine.Random.value, filled in LoadContent and handed out in
	/// turn by Random().
	/// </summary>
	private float[] randoms = new float[128];

	/// <summary>
	/// Returns the next cached value. After index 127 it wraps to 0, so the sequence repeats every
	/// 128 calls.
	/// </summary>
	private float Random()
	{
		float value = randoms[nextQuickRandom];
		nextQuickRandom++;
		if (nextQuickRandom >= randoms.Length)
		{
			nextQuickRandom = 0;
		}
		return value;
	}

	/// <summary>
	/// Popup id to the unique id of the script entity that opened it, so an answer carrying only
	/// the id can find its script.
	/// </summary>
	private Dictionary<string, long> popupIdScriptEntityUidMap = new Dictionary<string, long>();

	public ASScripts()
		: base(Aspect.One(typeof(ACScript)))
	{
	}

	public override void LoadContent()
	{
		if (log.IsDebugEnabled)
		{
			log.Debug("ASScripts");
		}
		for (int i = 0; i < randoms.Length; i++)
		{
			randoms[i] = UnityEngine.Random.value;
		}
		nextQuickRandom = 0;
		world = BlackBoard.GetWorld();
		balancing = BlackBoard.GetBalancing();
		// Queue capacity comes from balancing.ScriptSystemOnTickMaxEntityCount.
		onTickPrioQueue = new HeapPriorityQueue<PriorityQueueNode>(balancing.ScriptSystemOnTickMaxEntityCount);
		base.EntityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;
		base.EntityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;
		// Queues entities that already had a script before the added-component handler was
		// subscribed. After a time warp, the same pass re-reads every NextTickTime.
		ReScheduleEverything();
		EventBus.AddListener(EventBusEvent.TIMEWARP, ReScheduleEverything);
		EventBus.AddListener<Entity, string, float>(EventBusEvent.SCRIPT_EVENT, OnScriptEvent);
		cancelAllOpenPopups = true;
		// Rebuilds the global popup map from each loaded script's IdActivePopupMap, so ids
		// restored with the world can still be answered.
		foreach (Entity entity in world.EntityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACScript))))
		{
			ACScript component = entity.GetComponent<ACScript>();
			if (component.IdActivePopupMap != null)
			{
				foreach (KeyValuePair<string, ScriptPopupAndContext> item in component.IdActivePopupMap)
				{
					popupIdScriptEntityUidMap[item.Key] = entity.UniqueId;
				}
			}
		}
	}

	/// <summary>
	/// "ticker_enabled" removes and then re-adds the node, so it is requeued at the current
	/// NextTickTime without a duplicate. "ticker_disabled" only removes it. Other texts are
	/// ignored, and number is not used.
	/// </summary>
	private void OnScriptEvent(Entity entity, string text, float number)
	{
		if (text == "ticker_enabled")
		{
			ACScript script = entity?.GetComponent<ACScript>();
			if (script == null)
			{
				return;
			}
			RemoveFromTickerQueue(entity, script);
			AddToTickerQueue(entity, script);
		}
		else
		{
			if (!(text == "ticker_disabled"))
			{
				return;
			}
			ACScript script = entity?.GetComponent<ACScript>();
			if (script != null)
			{
				RemoveFromTickerQueue(entity, script);
			}
		}
	}

	protected override void Begin()
	{
		profiler.Begin();
		// Deferred spawn callbacks are skipped if the entity went inactive, lost its script, or no
		// longer names a spawn-later function.
		while (queuedCallbackSpawnLater.Count > 0)
		{
			Entity entity = queuedCallbackSpawnLater.Dequeue();
			if (entity != null && entity.IsActive)
			{
				ACScript component = entity.GetComponent<ACScript>();
				if (component != null && !string.IsNullOrEmpty(component.CallbackSpawnLater))
				{
					world.ScriptSystem.ExecuteScriptFunctionOnEntity(entity, component, component.Context, component.CallbackSpawnLater);
				}
			}
		}
	}

	protected override void End()
	{
		profiler.End();
	}

	private void ReScheduleEverything()
	{
		foreach (Entity entity in entityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACScript))))
		{
			ACScript component = entity.GetComponent<ACScript>();
			// Removing first keeps one node per component. Adding alone would overwrite
			// tmpOnTickPrioQueueNode and leave the old node in the queue with nothing pointing to
			// it.
			RemoveFromTickerQueue(entity, component);
			AddToTickerQueue(entity, component);
		}
	}

	public override void UnloadContent()
	{
		base.EntityWorld.EntityManager.RemovedComponentEvent -= EntityManager_RemovedComponentEvent;
		base.EntityWorld.EntityManager.AddedComponentEvent -= EntityManager_AddedComponentEvent;
		EventBus.RemoveListener<Entity, string, float>(EventBusEvent.SCRIPT_EVENT, OnScriptEvent);
	}

	private void EntityManager_AddedComponentEvent(Entity entity, IComponent component)
	{
		ACScript script = component as ACScript;
		// The context is created before any callback runs, so spawn and later tick calls all share
		// one Context object. Order: spawn runs at once, spawn-later is deferred to Begin, then
		// the ticker is queued.
		if (script != null && script.Context == null)
		{
			script.Context = new Context();
		}
		if (script != null)
		{
			if (!string.IsNullOrEmpty(script.CallbackSpawn))
			{
				world.ScriptSystem.ExecuteScriptFunctionOnEntity(entity, script, script.Context, script.CallbackSpawn);
			}
			if (!string.IsNullOrEmpty(script.CallbackSpawnLater))
			{
				queuedCallbackSpawnLater.Enqueue(entity);
			}
			AddToTickerQueue(entity, script);
		}
	}

	private void AddToTickerQueue(Entity entity, ACScript scr)
	{
		// Only scripts that name a tick callback are queued. A new node is made each time, keyed
		// on NextTickTime, which ProcessEntities compares against world.Clock.Time.
		if (entity != null && scr != null && !string.IsNullOrEmpty(scr.CallbackTick))
		{
			scr.tmpOnTickPrioQueueNode = new ACScript.MyPriorityQueueNode(entity, scr);
			onTickPrioQueue.Enqueue(scr.tmpOnTickPrioQueueNode, scr.NextTickTime);
		}
	}

	private void RemoveFromTickerQueue(Entity entity, ACScript scr)
	{
		// A null node means not queued, so a second call does nothing.
		if (scr != null && scr.tmpOnTickPrioQueueNode != null)
		{
			onTickPrioQueue.Remove(scr.tmpOnTickPrioQueueNode);
			scr.tmpOnTickPrioQueueNode = null;
		}
	}

	private void EntityManager_RemovedComponentEvent(Entity entity, IComponent component)
	{
		ACScript script = component as ACScript;
		// The despawn callback runs while the node is still queued. For components that are not
		// ACScript, script is null and the removal below does nothing.
		if (script != null && !string.IsNullOrEmpty(script.CallbackDespawn))
		{
			world.ScriptSystem.ExecuteScriptFunctionOnEntity(entity, script, script.Context, script.CallbackDespawn);
		}
		RemoveFromTickerQueue(entity, script);
	}

	protected override void ProcessEntities(IDictionary<int, Entity> entities)
	{
		// Runs once after loading.
		if (cancelAllOpenPopups)
		{
			cancelAllOpenPopups = false;
			foreach (KeyValuePair<int, Entity> entity in entities)
			{
				ACScript component = entity.Value.GetComponent<ACScript>();
				if (component != null && component.IdActivePopupMap != null)
				{
					// Keys are copied first because AnswerPopupByScriptEntity removes entries from
					// this map (and may null it) while the loop runs.
					string[] openPopupIds = component.IdActivePopupMap.Keys.ToArray();
					foreach (string popupId in openPopupIds)
					{
						AnswerPopupByScriptEntity(entity.Value, popupId, 0);
					}
				}
			}
		}
		int processedCount = 0;
		Stopwatch stopwatch = new Stopwatch();
		stopwatch.Start();
		long scriptOnTickProcessingTimePerTickInMs = balancing.ScriptOnTickProcessingTimePerTickInMs;
		if (onTickPrioQueue.Count > 0)
		{
			// The loop stops when the queue is empty, the head is not yet due, or the elapsed time
			// reaches the balancing budget. Due entries that are left wait for the next frame. For
			// example, with a 5 ms budget and calls of about 0.1 ms, roughly 50 are handled per
			// frame.
			while (onTickPrioQueue.Count > 0 && onTickPrioQueue.First.Priority <= world.Clock.Time && stopwatch.ElapsedMilliseconds < scriptOnTickProcessingTimePerTickInMs)
			{
				ACScript.MyPriorityQueueNode myPriorityQueueNode = onTickPrioQueue.First as ACScript.MyPriorityQueueNode;
				// The node keeps the uid the entity had when it was queued. A mismatch means the
				// same Entity object now has another identity, and the node is dropped below.
				if (myPriorityQueueNode.EntityUid == myPriorityQueueNode.Entity.UniqueId)
				{
					ProcessScript(myPriorityQueueNode.Entity);
					processedCount++;
					ACScript script = myPriorityQueueNode.Entity.GetComponent<ACScript>();
					if (script != null && !script.IsTickerDisabled && !string.IsNullOrEmpty(script.CallbackTick))
					{
						// Moves the node to the script's current NextTickTime instead of dequeuing
						// and re-enqueuing it.
						onTickPrioQueue.UpdatePriority(myPriorityQueueNode, myPriorityQueueNode.Script.NextTickTime);
						continue;
					}
					// The component may be gone here if the callback removed it.
					if (script == null || script.tmpOnTickPrioQueueNode == null)
					{
						// Contains is checked because the callback may already have removed this
						// node.
						if (onTickPrioQueue.Contains(myPriorityQueueNode))
						{
							onTickPrioQueue.Remove(myPriorityQueueNode);
						}
					}
					else
					{
						// The usual path also clears tmpOnTickPrioQueueNode, so a later enable can
						// requeue the script.
						RemoveFromTickerQueue(myPriorityQueueNode.Entity, script);
					}
					if (log.IsInfoEnabled)
					{
						log.InfoFormat("no active script ticker -> drop from scheduling");
					}
					continue;
				}
				RemoveFromTickerQueue(myPriorityQueueNode.Entity, myPriorityQueueNode.Script);
				if (log.IsWarnEnabled)
				{
					log.WarnFormat("entity uid changed -> drop from scheduling");
				}
			}
		}
		// UnfinishedScriptTickBalance is clamped to [-100, 100]. It rises by 1 for each frame that
		// ends with a due entry still waiting and falls by 1 for each frame that catches up. Three
		// lagging frames and then one clean frame leave it at +2 from where it started.
		if (!(onTickPrioQueue.Count > 0 && onTickPrioQueue.First.Priority <= world.Clock.Time))
		{
			if (world.UnfinishedScriptTickBalance > -100)
			{
				world.UnfinishedScriptTickBalance--;
			}
		}
		else if (world.UnfinishedScriptTickBalance < 100)
		{
			world.UnfinishedScriptTickBalance++;
		}
		stopwatch.Stop();
		if (log.IsDebugEnabled)
		{
			log.DebugFormat("processed {0} ontick calls in {1} ms", processedCount, stopwatch.ElapsedMilliseconds);
		}
		stopwatch.Reset();
	}

	public void ProcessScript(Entity entity)
	{
		ACScript component = entity.GetComponent<ACScript>();
		// A second gate: TimeoutTick must also have passed since LastTickTime, whatever the queue
		// priority says.
		if (component != null && !string.IsNullOrEmpty(component.CallbackTick) && (float)(world.Clock.Time - component.LastTickTime) >= component.TimeoutTick)
		{
			// LastTickTime moves forward by a random jitter, and this happens even when the ticker
			// is disabled. With Time 100, a random value of 0.5 and TimeoutTickRandomAdd 2,
			// LastTickTime is 101, so with TimeoutTick 5 the next call passes no earlier than 106.
			component.LastTickTime = world.Clock.Time + Random() * component.TimeoutTickRandomAdd;
			if (!component.IsTickerDisabled)
			{
				if (log.IsDebugEnabled)
				{
					log.DebugFormat("tick {0} calls {1}", entity, component.CallbackTick);
				}
				profilerTickCalls.Begin(component.CallbackTick);
				world.ScriptSystem.ExecuteScriptFunctionOnEntity(entity, component, component.Context, component.CallbackTick);
				profilerTickCalls.End();
			}
		}
	}

	public InteractionType GetInteraction(Entity entity, ACScript scr, Entity interactor)
	{
		// The script's integer result is cast directly to InteractionType.
		return (InteractionType)world.ScriptSystem.ExecuteScriptFunctionOnEntityWithIntResult(entity, scr, scr.Context, scr.CallbackGetInteraction, interactor);
	}

	public void DoInteraction(Entity scriptEntity, ACScript scr, Entity interactor)
	{
		world.ScriptSystem.ExecuteScriptFunctionOnEntity(scriptEntity, scr, scr.Context, scr.CallbackDoInteraction, interactor);
	}

	public bool CheckCanUseItemCommand(Entity scriptEntity, ACScript scr, Entity interactor, ItemContainer container, Item item, string command, string parameter)
	{
		return world.ScriptSystem.ExecuteScriptFunctionOnEntityWithBoolResult(scriptEntity, scr, scr.Context, scr.CallbackCheckCanUseItemCommand, interactor, container, item, command, parameter);
	}

	public bool CheckMoveItem(Entity scriptEntity, ACScript scr, Entity interactor, Entity fromEntity, ItemContainer fromContainer, Entity toEntity, ItemContainer toContainer, Item item)
	{
		return world.ScriptSystem.ExecuteScriptFunctionOnEntityWithBoolResult(scriptEntity, scr, scr.Context, scr.CallbackCheckMoveItem, interactor, fromEntity, fromContainer, toEntity, toContainer, item);
	}

	public void OnMoveItem(Entity scriptEntity, ACScript scr, Entity fromEntity, ItemContainer fromContainer, Entity toEntity, ItemContainer toContainer, Item srcItem, Item dstItem, Item finalItem, int movedStacks, Entity moverEntity)
	{
		world.ScriptSystem.ExecuteScriptFunctionOnEntity(scriptEntity, scr, scr.Context, scr.CallbackOnMoveItem, fromEntity, fromContainer, toEntity, toContainer, srcItem, dstItem, finalItem, movedStacks, moverEntity);
	}

	public void OnDamage(Entity scriptEntity, ACScript scr, Entity sourceEntity, float dmg, int causingSkillDefinitionId)
	{
		world.ScriptSystem.ExecuteScriptFunctionOnEntity(scriptEntity, scr, scr.Context, scr.CallbackOnDamage, sourceEntity, dmg, causingSkillDefinitionId);
	}

	public void OnDamageWhileSafeContainerIsOpen(Entity scriptEntity, ACScript scr, Entity sourceEntity, float dmg, int causingSkillDefinitionId)
	{
		ACOpenContainerTracker openContainerTracker = scriptEntity?.GetComponent<ACOpenContainerTracker>();
		// Forwards only when the safe container is open, the entity's rank is B or C, and it is
		// not in combat mode. A missing ACCharacter counts as not in combat, and a missing ACRank
		// blocks the call.
		if (openContainerTracker != null && openContainerTracker.IsSafeContainerOpen)
		{
			ACCharacter character = scriptEntity.GetComponent<ACCharacter>();
			bool isInCombat = character?.IsInCombatMode ?? false;
			ACRank rank = scriptEntity.GetComponent<ACRank>();
			if (rank?.Rank == ACRank.RankType.RANK_B || rank?.Rank == ACRank.RankType.RANK_C)
			{
				if (!isInCombat)
				{
					world.ScriptSystem.ExecuteScriptFunctionOnEntity(scriptEntity, scr, scr.Context, scr.CallbackOnDamageWhileSafeContainerIsOpen, sourceEntity, dmg, causingSkillDefinitionId);
				}
			}
		}
	}

	public void OnDead(Entity scriptEntity, ACScript scr, Entity lastHit)
	{
		world.ScriptSystem.ExecuteScriptFunctionOnEntity(scriptEntity, scr, scr.Context, scr.CallbackOnDead, lastHit);
	}

	public void OnGettingUp(Entity scriptEntity, ACScript scr, float durationOfKo)
	{
		world.ScriptSystem.ExecuteScriptFunctionOnEntity(scriptEntity, scr, scr.Context, scr.CallbackOnGettingUp, durationOfKo);
	}

	public void AnswerPopupByScriptEntity(Entity scriptEntity, string popupId, int option)
	{
		if (scriptEntity == null)
		{
			return;
		}
		ACScript component = scriptEntity.GetComponent<ACScript>();
		if (component == null || component.IdActivePopupMap == null)
		{
			return;
		}
		// The global entry is dropped even when the script map turns out not to hold this id.
		if (popupIdScriptEntityUidMap.ContainsKey(popupId))
		{
			popupIdScriptEntityUidMap.Remove(popupId);
		}
		ScriptPopupAndContext popupContext = null;
		if (component.IdActivePopupMap.TryGetValue(popupId, out popupContext))
		{
			// If the answering character no longer exists, the callback gets a null entity and
			// position Vec2.Zero.
			Entity entityByUniqueId = world.EntityWorld.EntityManager.GetEntityByUniqueId(popupContext.CharacterThatAnswersEntityUniqueId);
			Vec2 position = ((entityByUniqueId != null) ? entityByUniqueId.GetPosition() : Vec2.Zero);
			if (log.IsDebugEnabled)
			{
				log.DebugFormat("answer script popup {0} with {1}", scriptEntity, option);
			}
			world.ScriptSystem.TryToExecuteScriptFunctionOnEntity(scriptEntity, popupContext.OnAnswer, position, entityByUniqueId, option);
			component.IdActivePopupMap.Remove(popupId);
			// An empty map is replaced by null, so a null map and an empty map both mean no open
			// popups.
			if (component.IdActivePopupMap.Count == 0)
			{
				component.IdActivePopupMap = null;
			}
		}
		else if (log.IsWarnEnabled)
		{
			log.WarnFormat("answer to invalid popup id {0} on {1}", popupId, scriptEntity);
		}
	}

	public void AnswerPopupByAnsweringEntity(Entity answeringEntity, string popupId, int option)
	{
		if (answeringEntity == null)
		{
			return;
		}
		long scriptEntityUid = 0L;
		if (popupIdScriptEntityUidMap.TryGetValue(popupId, out scriptEntityUid))
		{
			Entity entityByUniqueId = world.EntityWorld.EntityManager.GetEntityByUniqueId(scriptEntityUid);
			ACScript script = entityByUniqueId?.GetComponent<ACScript>();
			if (script != null && entityByUniqueId != null)
			{
				// A null popup map returns here without any log.
				if (script.IdActivePopupMap != null)
				{
					ScriptPopupAndContext popupContext = null;
					if (script.IdActivePopupMap.TryGetValue(popupId, out popupContext))
					{
						// Only the character recorded when the popup was shown may answer it.
						// Otherwise the popup stays open and both maps keep it.
						if (answeringEntity.UniqueId == popupContext.CharacterThatAnswersEntityUniqueId)
						{
							AnswerPopupByScriptEntity(entityByUniqueId, popupId, option);
						}
						else if (log.IsWarnEnabled)
						{
							log.WarnFormat("failed to answer script popup id {0} because answering entity {1} is not the owner of the popup", popupId, answeringEntity);
						}
					}
					else if (log.IsWarnEnabled)
					{
						log.WarnFormat("failed to answer script popup id {0} because script entity {1} does not contain popup id", popupId, scriptEntityUid);
					}
				}
			}
			else if (log.IsWarnEnabled)
			{
				log.WarnFormat("failed to answer script popup id {0} because script entity {1} not found or no ACScript", popupId, scriptEntityUid);
			}
		}
		else if (log.IsWarnEnabled)
		{
			log.WarnFormat("failed to answer script popup, id {0} not found", popupId);
		}
	}

	public Popup ShowPopup(Entity scriptEntity, Entity answeringEntity, string title, string onAnswer, List<string> options)
	{
		ACScript component = scriptEntity.GetComponent<ACScript>();
		// A null answerer is stored as uid 0.
		long answererUid = answeringEntity?.UniqueId ?? 0;
		// Before a new popup opens, any open popup from this script for the same answerer is
		// answered with option 0. Each answerer therefore has at most one open popup per script.
		if (component.IdActivePopupMap != null && component.IdActivePopupMap.Count > 0)
		{
			List<string> popupIdsToClose = new List<string>();
			foreach (KeyValuePair<string, ScriptPopupAndContext> item in component.IdActivePopupMap)
			{
				if (item.Value.CharacterThatAnswersEntityUniqueId == answererUid)
				{
					popupIdsToClose.Add(item.Key);
				}
			}
			foreach (string popupId in popupIdsToClose)
			{
				AnswerPopupByScriptEntity(scriptEntity, popupId, 0);
			}
		}
		Popup popup = new Popup
		{
			Title = title,
			Id = Guid.NewGuid().ToString(),
			Options = options,
			Source = PopupSource.SCRIPT
		};
		if (component.IdActivePopupMap == null)
		{
			component.IdActivePopupMap = new Dictionary<string, ScriptPopupAndContext>();
		}
		component.IdActivePopupMap[popup.Id] = new ScriptPopupAndContext
		{
			CharacterThatAnswersEntityUniqueId = answererUid,
			ScriptEntityUniqueId = scriptEntity.UniqueId,
			OnAnswer = onAnswer,
			Popup = popup
		};
		// Registers the new id globally so AnswerPopupByAnsweringEntity can find this script.
		popupIdScriptEntityUidMap[popup.Id] = scriptEntity.UniqueId;
		return popup;
	}
}
