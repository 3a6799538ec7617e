/*
 * An entity system, run synchronously on every update, that drives the timed and cleanup work for
 * the world's skill instances. Other code schedules skill function calls with InvokeLater into a
 * priority queue ordered by due time, while EFFECTS_REMOVE events are only buffered. Process first
 * handles the buffered effect removals, then runs each queued call that is due, and on some ticks
 * removes stale skill instances. An open skill popup is stored as the instance's
 * ActivePopupContext; showing a new popup, loading, or cleanup closes an open one by running its
 * OnAnswer with option 0. LoadContent must run before Process, because it creates the queues and
 * fetches the world.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.System;
using Assets.Code.Common;
using SelleMex.Data;
using SelleMex.Game.Skills;
using Artemis.Attributes;
using Artemis.Manager;
using Priority_Queue;
using System;
using SelleMex.Game;
using SelleMex.Data.Skill;
using log4net;
using SelleMex.Game.Helpers;
using SelleMex.Data.Core;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
public class ASSkillSystem : EntitySystem
{
    /// <summary>
    /// One deferred skill function call. Time is the absolute world-clock time at which it becomes
    /// due, and it is also its priority in the queue.
    /// </summary>
    public class TimedSkriptCall : PriorityQueueNode
    {
        public double Time;
        public string Callback;
        public SkillInstance SkillInstance;
        public Vec2 TargetPosition;
        public Entity TargetEntity;
    }

    private static readonly ILog log = LogManager.GetLogger(typeof(ASSkillSystem));

    Profiler profiler = new Profiler(1, "ASSkillSystem", BlackBoard.GetTracking());

    WorldRuntime world;
    Balancing balancing;
    IPriorityQueue<TimedSkriptCall> queuedCalls;
    Queue<UKTuple<Entity, Effect>> queuedRemoveEffects;
    SkillDefinitions skillDefs;
    /// <summary>
    /// Set in LoadContent so that the first Process after loading answers every popup still open in
    /// the world's skill instances with option 0.
    /// </summary>
    bool cancelAllOpenSkillPopups = false;
    /// <summary>
    /// A reused buffer: ids are collected while the instance map is enumerated and removed
    /// afterwards, so the map is not changed during its own enumeration.
    /// </summary>
    List<int> skillInstanceCleanupList = new List<int>();

    /// <summary>
    /// Matches entities that have ACCharacter, but the overridden Process below does not iterate
    /// the matched entities.
    /// </summary>
    public ASSkillSystem()
        : base(Aspect.All(typeof(ACCharacter)))
    {
    }

    /// <summary>
    /// Process calls Begin itself, so balancing and skill definitions are fetched again from the
    /// BlackBoard on every run.
    /// </summary>
    protected override void Begin()
    {
        profiler.Begin();

        balancing = BlackBoard.GetBalancing();
        skillDefs = BlackBoard.GetSkillDefinitions();
    }

    protected override void End()
    {
        profiler.End();
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled)
            log.Debug("ASSkillSystem");
        // The queue's capacity is set once, at load, from MaxQueuedCalls.
        queuedCalls = new HeapPriorityQueue<TimedSkriptCall>(BlackBoard.GetBalancing().MaxQueuedCalls);
        world = BlackBoard.GetWorld();
        queuedRemoveEffects = new Queue<UKTuple<Entity, Effect>>();
        EventBus.AddListener<Entity, Effect>(EventBusEvent.EFFECTS_REMOVE, OnEffectRemove);
        cancelAllOpenSkillPopups = true;
    }

    public override void UnloadContent()
    {
        EventBus.RemoveListener<Entity, Effect>(EventBusEvent.EFFECTS_REMOVE, OnEffectRemove);
    }

    /// <summary>
    /// Only buffers the event; the skill's OnRemoveEffect function runs later in Process, outside
    /// the event dispatch.
    /// </summary>
    private void OnEffectRemove(Entity entity, Effect effect)
    {
        queuedRemoveEffects.Enqueue(new UKTuple<Entity, Effect>(entity, effect));
    }

    /// <summary>
    /// time is an absolute clock time, not a delay. For example, at clock 10.0 a time of 12.5 logs
    /// a delay of 2.5, and the call runs on the first Process where Clock.Time is at least 12.5.
    /// </summary>
    public void InvokeLater(SkillInstance skillInstance, double time, string callback, Vec2 targetPosition, Entity targetEntity)
    {
        if (log.IsInfoEnabled)
            log.InfoFormat("delay call to {0} by {1}", callback, time - world.Clock.Time);
        queuedCalls.Enqueue(
            new TimedSkriptCall()
            {
                SkillInstance = skillInstance,
                Callback = callback,
                Time = time,
                TargetPosition = targetPosition,
                TargetEntity = targetEntity
            },
            time
        );
    }

    public override void Process()
    {
        Begin();

        // first run cleaups
        if (cancelAllOpenSkillPopups)
        {
            cancelAllOpenSkillPopups = false;
            if (world.SkillInstances != null && world.SkillInstances.SkillInstanceMap != null)
            {
                foreach (var si in world.SkillInstances.SkillInstanceMap)
                {
                    if (si.Value.ActivePopupContext != null)
                        AnswerSkillPopupByInstance(si.Value, 0);
                }
            }
        }
        while (queuedRemoveEffects.Count > 0)
        {
            var queued = queuedRemoveEffects.Dequeue();
            Entity entity = queued.a;
            Effect effect = queued.b;
            // Removals are dropped without effect when SkillInstanceId is not positive, the
            // instance or definition is not found, or the definition has no OnRemoveEffect.
            if (effect.SkillInstanceId > 0 && world != null && world.SkillInstances != null && world.SkillInstances.SkillInstanceMap != null)
            {
                SkillInstance skillInstance = world.SkillInstances.FindById(effect.SkillInstanceId);
                if (skillInstance != null)
                {
                    SkillDefinition skill = skillDefs.FindById(skillInstance.SkillDefinitionId);
                    if (skill != null && !string.IsNullOrEmpty(skill.OnRemoveEffect))
                    {
                        world.SkillSystem.TryToExecuteSkillFunction(skillInstance, skill.OnRemoveEffect, PositionHelper.GetPosition(entity), entity, null);
                    }
                }
            }
        }
        // The queue yields the earliest time first, so the loop stops at the first call that is
        // not yet due. A call that a callback enqueues with a time already reached runs in this
        // same loop.
        while (queuedCalls.Count > 0)
        {
            if (queuedCalls.First.Time > world.Clock.Time)
                break;
            TimedSkriptCall call = queuedCalls.Dequeue();
            if (log.IsInfoEnabled)
                log.InfoFormat("execute delayed call {0}", call.Callback);
            world.SkillSystem.ExecuteSkillFunction(call.SkillInstance, call.Callback, call.TargetPosition, call.TargetEntity, null);
        }

        // check for skillinstance cleanup
        if (world != null && world.Clock != null && balancing != null && world.SkillInstances != null && world.SkillInstances.SkillInstanceMap != null && world.Clock.Ticks % balancing.SkillInstanceCleanupEachNthTick == 0)
        {
            if (log.IsDebugEnabled)
                log.Debug("cleanup skill instances");
            foreach (var pair in world.SkillInstances.SkillInstanceMap)
            {
                // An instance is checked only when more than the timeout has passed since the
                // later of its creation and its last check. With a timeout of 60 and creation at
                // 100, a check happens at time 170, and if the instance is kept alive the next
                // check comes after 230.
                if ((world.Clock.Time - Math.Max(pair.Value.TimeCreated, pair.Value.TmpLastCleanupCheck)) <= balancing.SkillInstanceCleanupTimeout)
                    continue;
                pair.Value.TmpLastCleanupCheck = world.Clock.Time;
                // HINT even if the skill instance is kept alife by EntityUidsPreventingCleanup it is tested regulary if the key can be deleted
                if (!IsCleanupPossible(pair.Value))
                    continue;
                if (log.IsDebugEnabled)
                    log.DebugFormat("skillinstance {0} with definition {1} cleaned up", pair.Value, pair.Value.SkillDefinitionId);
                skillInstanceCleanupList.Add(pair.Key);
            }

            // now close and remove all skillinstances marked by cleanup
            if (skillInstanceCleanupList.Count > 0)
            {
                // Each marked instance first has its open popup answered with option 0, so its
                // OnAnswer still runs, and is then removed.
                foreach (int siId in skillInstanceCleanupList)
                {
                    SkillInstance skillInstance = world.SkillInstances.FindById(siId);
                    if (skillInstance != null)
                        AnswerSkillPopupByInstance(skillInstance, 0);
                    world.SkillInstances.RemoveById(siId);
                }

                if (log.IsInfoEnabled)
                    log.InfoFormat("cleaned {0} skill instances", skillInstanceCleanupList.Count);
                skillInstanceCleanupList.Clear();
            }
        }
        End();
    }

    /// <summary>
    /// Cleanup is blocked only while at least one listed entity still exists in the entity world; a
    /// null or empty list allows it.
    /// </summary>
    private bool IsCleanupPossible(SkillInstance value)
    {
        if (value != null && value.EntityUidsPreventingCleanup != null && value.EntityUidsPreventingCleanup.Count > 0)
            foreach (long entityUniqueId in value.EntityUidsPreventingCleanup)
                if (world.EntityWorld.EntityManager.GetEntityByUniqueId(entityUniqueId) != null)
                    return false;
        return true;
    }

    #region showSkillPopupHelper
    /// <summary>
    /// The popup Id is the instance id as a string, and AnswerSkillPopupByEntityAndPopupId parses
    /// it to route the answer back. Only the given answeringEntity may answer it later.
    /// </summary>
    public Popup ShowSkillPopup(SkillInstance skillInstance, Entity answeringEntity, string title, string onAnswer, List<string> options)
    {
        // first close all previous
        AnswerSkillPopupByInstance(skillInstance, 0);

        // then display the popup
        Popup result = new Popup()
        {
            Title = title,
            Id = skillInstance.Id.ToString(),
            Options = options,
            Source = PopupSource.SKILL
        };

        skillInstance.ActivePopupContext = new SkillPopupAndContext()
        {
            CharacterThatAnswersEntityUniqueId = answeringEntity.UniqueId,
            OnAnswer = onAnswer,
            Popup = result
        };

        return result;
    }

    private void AnswerSkillPopupByInstance(SkillInstance skillInstance, int option)
    {
        if (skillInstance == null || skillInstance.ActivePopupContext == null)
            return;
        // If the answering entity no longer exists, the callback gets Vec2.Zero and a null entity.
        Entity e = world.EntityWorld.EntityManager.GetEntityByUniqueId(skillInstance.ActivePopupContext.CharacterThatAnswersEntityUniqueId);
        Vec2 position = (e != null) ? PositionHelper.GetPosition(e) : Vec2.Zero;
        if (log.IsDebugEnabled)
            log.DebugFormat("answer skill popup {0} with {1}", skillInstance, option);
        SkillPopupAndContext answeredContext = skillInstance.ActivePopupContext;
        // The context is cleared before the callback, so each popup is answered only once through
        // this method.
        skillInstance.ActivePopupContext = null;
        world.SkillSystem.TryToExecuteSkillFunction(skillInstance, answeredContext.OnAnswer, position, e, option);
    }

    /// <summary>
    /// An answer is accepted only when the id parses, the instance exists, its popup Id matches the
    /// string exactly, and the entity is the one recorded; otherwise a warning is logged. For
    /// example, "07" parses to 7 but does not equal the popup Id "7", so it is rejected.
    /// </summary>
    public void AnswerSkillPopupByEntityAndPopupId(Entity answeringEntity, string id, int option)
    {
        int skillInstanceId = 0;
        if (int.TryParse(id, out skillInstanceId))
        {
            SkillInstance skillInstance = world.SkillInstances.FindById(skillInstanceId);
            if (skillInstance != null && skillInstance.ActivePopupContext != null && skillInstance.ActivePopupContext.Popup.Id == id && answeringEntity != null && answeringEntity.UniqueId == skillInstance.ActivePopupContext.CharacterThatAnswersEntityUniqueId)
            {
                AnswerSkillPopupByInstance(skillInstance, option);
            }
            else
            {
                if (log.IsWarnEnabled)
                    log.WarnFormat("no active skill popup to answer id {0} by {1} {2}", id, answeringEntity, skillInstance);
            }
        }
        else if (log.IsWarnEnabled)
            log.WarnFormat("invalid skill answer id {0} by {1}", id, answeringEntity);
    }
    #endregion
}
