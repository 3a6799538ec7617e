/*
 * Moves items between containers for a character over time, one timed step after another.
 * QueueMoveAction either starts an action at once or appends it to the component's queue. Process
 * starts the next queued action when none is active. When ActiveUntil is reached, it moves either
 * the whole remaining stack or a weight-limited part and schedules the next step. Starts and step
 * ends are reported through gameEvent, and UpdateAnimation keeps a full-body animation override
 * set while any action is active or queued.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using Assets.Code.Common;
using SelleMex;
using System.Linq;
using SelleMex.Data.Item;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 10)]
public class ASMoveItemQueue : EntityProcessingSystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASMoveItemQueue));

    private ASItems items;
    private ASGameEvent gameEvent;
    private WorldRuntime world;
    private Balancing balancing;
    private Profiler profiler = new Profiler(1, typeof(ASMoveItemQueue).Name, EntitySystem.BlackBoard.GetTracking());

    public ASMoveItemQueue()
        : base(Aspect.All(typeof(ACCharacter), typeof(ACMoveItemQueue)))
    {
    }

    public override void LoadContent()
    {
        if(log.IsDebugEnabled) log.Debug("ASMoveItemQueue");
        
        items = entityWorld.SystemManager.GetSystem<ASItems>();
        gameEvent = entityWorld.SystemManager.GetSystem<ASGameEvent>();
        balancing = EntitySystem.BlackBoard.GetBalancing();
        EventBus.AddListener<Entity>(EventBusEvent.CANCEL_MOVE_ITEM_ACTIONS, CancelQueueMoveActions);
    }

    public override void UnloadContent()
    {
        EventBus.RemoveListener<Entity>(EventBusEvent.CANCEL_MOVE_ITEM_ACTIONS, CancelQueueMoveActions);
    }

    protected override void Begin()
    {
        profiler.Begin();
        world = EntitySystem.BlackBoard.GetWorld();
    }

    protected override void End()
    {
        profiler.End();
    }

    /// <summary>
    /// The override is set while an action is active or queued and removed otherwise. The animation
    /// comes from MoveItemAnimation, falling back to balancing.AnimationMoveItem only when there is
    /// no component.
    /// </summary>
    void UpdateAnimation(Entity entity, ACMoveItemQueue miq)
    {
        string animation = balancing.AnimationMoveItem;
        bool isMoveActionActive = false;
        if (miq != null)
        {
            animation = miq.MoveItemAnimation;
            if (miq.Actions != null && miq.Actions.Count > 0) isMoveActionActive = true;
            if (miq.ActiveAction.HasValue) isMoveActionActive = true;
        }
        if (isMoveActionActive)
            CharacterAnimationHelper.SetFullBodyAnimationOverrideState(entity, entity.GetComponent<ACCharacter>(), animation, gameEvent);
        else
            CharacterAnimationHelper.UnSetFullBodyAnimationOverrideState(entity, entity.GetComponent<ACCharacter>(), animation, gameEvent);
    }


    /// <summary>
    /// Tells the entity which item is moving and until when; nothing is sent if the item cannot be
    /// found. A stack count of zero or less is reported as 1.
    /// </summary>
    void SendMoveItemOverTimeEvent(Entity entity, ACMoveItemQueue miq, ACMoveItemQueue.MoveAction moveAction, double untilTime)
    {
        var it = items.FindItem(moveAction.ItemId);
        if (it != null)
        {
            var ev = gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.MOVE_ITEM_OVER_TIME, entity);
            ev.ItemContainerIdSrc = moveAction.SrcContainerId;
            ev.ItemContainerIdDst = moveAction.DstContainerId;
            ev.ItemId = moveAction.ItemId;
            ev.UntilTime = untilTime;
            ev.ItemDefinitionId = it.DefinitionId;
            ev.Count = it.Stacks > 0 ? it.Stacks : 1;
        }
    }

    void SendMoveItemFailedEvent(Entity entity, ACMoveItemQueue miq)
    {
        var ev = gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.MOVE_ITEM_OVER_TIME_END, entity);
        ev.Bool = false;
        // Count carries the number of actions still waiting in the queue, not a number of items.
        ev.Count = miq.Actions != null ? miq.Actions.Count : 0;
    }

    void SendMoveItemSuccessEvent(Entity entity, ACMoveItemQueue miq)
    {
        var ev = gameEvent.AddDeliveredOnlyToOne(GameEvent.GameEventType.MOVE_ITEM_OVER_TIME_END, entity);
        ev.Bool = true;
        ev.Count = miq.Actions != null ? miq.Actions.Count : 0;
    }

    /// <summary>
    /// Queued actions are dropped without events; only an action already in progress gets a failed
    /// end event. UpdateAnimation then clears the override, since nothing is active or queued any
    /// more.
    /// </summary>
    public void CancelQueueMoveActions(Entity entity)
    {
        var miq = entity?.GetComponent<ACMoveItemQueue>();
        if (miq != null)
        {
            if (miq.Actions != null && miq.Actions.Count > 0)
            {
                miq.Actions.Clear();
            }

            if (miq.ActiveAction.HasValue)
            {
                if(log.IsInfoEnabled) log.InfoFormat("cancel move command on {0}", entity);
                miq.ActiveAction = null;
                miq.ActiveUntil = 0;
                SendMoveItemFailedEvent(entity, miq);
            }

            UpdateAnimation(entity, miq);
        }
    }

    /// <summary>
    /// Items up to ItemMoveQueueStepWeight take the flat ItemMoveQueueStepTime. Heavier items take
    /// time in proportion to their weight, at StepWeight per StepTime. For example, with StepWeight
    /// 10 and StepTime 2 the rate is 5, so a weight of 25 takes 5. OverrideMoveTimeWeight replaces
    /// the weight only in this heavier case, and an unknown item falls back to the flat time.
    /// </summary>
    double CalculateMoveStepTime(ACMoveItemQueue.MoveAction ma)
    {
        var it = items.FindItem(ma.ItemId);
        var def = it != null ? items.FindItemDefinition(it.DefinitionId) : null;
        if (def != null && def.Weight > balancing.ItemMoveQueueStepWeight)
        {
            var weightPerSecond = balancing.ItemMoveQueueStepWeight / balancing.ItemMoveQueueStepTime;

            var weight = def.Weight;
            if (def.OverrideMoveTimeWeight > 0) weight = def.OverrideMoveTimeWeight;

            return weight / weightPerSecond;
        }
        else
        {
            return balancing.ItemMoveQueueStepTime;
        }
    }

    public override void Process(Entity entity)
    {
        var miq = entity.GetComponent<ACMoveItemQueue>();
        var cha = entity.GetComponent<ACCharacter>();
        if (miq != null && cha != null)
        {
            // TryToStartNextAction dequeues before it checks, so each iteration either starts one
            // action or discards one; the loop ends when an action is active or the queue is
            // empty.
            while (!miq.ActiveAction.HasValue && miq.Actions != null)
            {
                if (miq.Actions.Count > 0)
                {
                    TryToStartNextAction(entity, cha, miq);
                }
                else
                {
                    break;
                }
            }

            // Each step is scheduled from the old deadline rather than from now, so a late update
            // catches up. For example, with ActiveUntil 10, a step time of 2 and the clock at
            // 13.5, steps run for deadlines 10 and 12 in this call, and the next falls due at 14.
            while (miq.ActiveAction.HasValue && miq.ActiveUntil <= world.Clock.Time)
            {
                var ma = miq.ActiveAction.Value;

                var item = items.FindItem(ma.ItemId);
                // The item has vanished since the action started: report a failure and move on to
                // the next queued action.
                if (item == null)
                {
                    miq.ActiveAction = null;
                    miq.ActiveUntil = 0;
                    SendMoveItemFailedEvent(entity, miq);
                    TryToStartNextAction(entity, cha, miq);
                    continue;
                }

                var srcContainer = items.FindItemContainer(ma.SrcContainerId);
                var dstContainer = items.FindItemContainer(ma.DstContainerId);
                var dstItem = items.FindItem(ma.DstItemId);

                var itemDef = items.FindItemDefinition(item.DefinitionId);
                var itemstacks = itemDef.IsStackable ? item.Stacks : 1;
                // Stacks moved per step are floor(StepWeight / weight), at least 1, with a weight
                // of 0 treated as 1. For example, StepWeight 10 with weight 3 gives 3 stacks, and
                // weight 20 gives 1. A non-stackable item counts as a single stack.
                var moveStacks = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.FloorToInt(balancing.ItemMoveQueueStepWeight / (itemDef.Weight > 0 ? itemDef.Weight : 1)));

                if (IsMoveActionValid(entity, cha, ma))
                {
                    var maxStacksAllowed = items.CalculateMaxStacksOfItemThatCouldFitIn(srcContainer, dstContainer, item);
                    if (moveStacks > maxStacksAllowed) moveStacks = maxStacksAllowed;

                    // With no explicit target item, a stackable item is merged into the first item
                    // of the same definition already in the destination, unless that item is the
                    // one being moved. ActiveAction holds a value copy, so the changed action is
                    // written back to keep the target for later steps.
                    if (itemDef.IsStackable && ma.DstItemId == 0)
                    {
                        var sameDefDstItem = items.EnumContainerContent(dstContainer).FirstOrDefault(it => it.a.DefinitionId == itemDef.Id);
                        if (sameDefDstItem.a != null)
                        {
                            if (sameDefDstItem.a.Id != ma.ItemId)
                            {
                                dstItem = sameDefDstItem.a;
                                ma.DstItemId = sameDefDstItem.a.Id;
                                miq.ActiveAction = ma;
                            }
                        }
                    }

                    // When one step can carry the rest of the stack, the item is moved whole and
                    // the action ends. For example, with 7 stacks and 3 per step, and nothing
                    // capping the amount, this happens on the third step after two partial moves
                    // of 3.
                    if (moveStacks >= itemstacks)
                    {
                        //if the whole stack is moved then move it as ussual
                        if (items.MoveItem(entity, item, srcContainer, dstContainer, dstItem, null))
                        {
                            SendMoveItemSuccessEvent(entity, miq);
                        }
                        else
                        {
                            SendMoveItemFailedEvent(entity, miq);
                        }

                        // Whether it succeeded or failed, the action is over; the next queued
                        // action starts right away, with its deadline counted from the current
                        // clock.
                        if (miq.Actions != null && miq.Actions.Count > 0)
                        {
                            miq.ActiveAction = null;
                            TryToStartNextAction(entity, cha, miq);
                        }
                        else
                        {
                            miq.ActiveAction = null;
                            miq.ActiveUntil = 0;
                        }
                    }
                    else
                    {
                        //if only a part of a stack is moved
                        if (!items.MoveItem(entity, item, srcContainer, dstContainer, dstItem, moveStacks))
                        {
                            miq.ActiveAction = null;
                            miq.ActiveUntil = 0;
                            SendMoveItemFailedEvent(entity, miq);
                        }
                        // a script told of the step may have cancelled the queue
                        else if (miq.ActiveAction.HasValue)
                        {
                            miq.ActiveUntil += CalculateMoveStepTime(miq.ActiveAction.Value);
                            SendMoveItemSuccessEvent(entity, miq);

                            miq.MoveItemAnimation = GetAnimation(entity, srcContainer, dstContainer, balancing.AnimationMoveItemIgnoreSelf);

                            SendMoveItemOverTimeEvent(entity, miq, miq.ActiveAction.Value, miq.ActiveUntil);
                        }
                    }
                }
                else
                {
                    // An action that is no longer valid ends with a failed event; queued actions
                    // start on the next update, when the first loop runs again.
                    miq.ActiveAction = null;
                    miq.ActiveUntil = 0;
                    SendMoveItemFailedEvent(entity, miq);
                }
            }

            UpdateAnimation(entity, miq);
        }
    }

    /// <summary>
    /// Starts from the balancing default, and a destination override wins over a source override.
    /// When ignoreActingEntitiesContianer is set, a container owned by the acting entity is not
    /// consulted. So moving from the entity's own inventory into a container that has an override
    /// uses that container's animation.
    /// </summary>
    string GetAnimation(Entity entity, ItemContainer from, ItemContainer to, bool ignoreActingEntitiesContianer)
    {
        string animation = balancing.AnimationMoveItem;
        bool entitiyHasFrom = from.EntityUniqueId == entity.UniqueId;
        bool entitiyHasTo = to.EntityUniqueId == entity.UniqueId;
        bool ignoreFrom = ignoreActingEntitiesContianer && entitiyHasFrom;
        bool ignoreTo = ignoreActingEntitiesContianer && entitiyHasTo;

        if (!ignoreFrom && !string.IsNullOrEmpty(from.AnimationMoveItemOverride))
        {
            animation = from.AnimationMoveItemOverride;
        }
        if (!ignoreTo && !string.IsNullOrEmpty(to.AnimationMoveItemOverride))
        {
            animation = to.AnimationMoveItemOverride;
        }
        return animation;
    }

    /// <summary>
    /// The action is dequeued before any check. If its item or containers are gone, there is no
    /// room in the destination, or IsMoveActionValid rejects it, the action is discarded without a
    /// failed event and miq stays without an active action.
    /// </summary>
    void TryToStartNextAction(Entity entity, ACCharacter cha, ACMoveItemQueue miq)
    {
        if (miq.Actions == null || miq.Actions.Count == 0) return;
        var ma = miq.Actions.Dequeue();
        var item = items.FindItem(ma.ItemId);
        if (item == null) return;

        var srcContainer = items.FindItemContainer(ma.SrcContainerId);
        var dstContainer = items.FindItemContainer(ma.DstContainerId);
        if (srcContainer == null || dstContainer == null) return;

        if (items.CalculateMaxStacksOfItemThatCouldFitIn(srcContainer, dstContainer, item) <= 0) return;

        if (!IsMoveActionValid(entity, cha, ma))
            return;

        miq.ActiveAction = ma;
        miq.ActiveUntil = world.Clock.Time + CalculateMoveStepTime(ma);
        miq.MoveItemAnimation = GetAnimation(entity, srcContainer, dstContainer, balancing.AnimationMoveItemIgnoreSelf);
        
        SendMoveItemOverTimeEvent(entity, miq, miq.ActiveAction.Value, miq.ActiveUntil);
    }

    /// <summary>
    /// An action is valid when the item and both containers exist, the character can open both
    /// containers, and CanEntityMoveItemFromTo accepts the amount one step would carry. That amount
    /// is the weight-based stack count, capped by the item's stacks and by what fits in the
    /// destination. If the cap comes out at zero, the action is invalid before the move check runs.
    /// </summary>
    bool IsMoveActionValid(Entity entity, ACCharacter cha, ACMoveItemQueue.MoveAction ma)
    {
        //check which entity moves and if its still there
        var item = items.FindItem(ma.ItemId);
        if (item == null) return false;

        var srcContainer = items.FindItemContainer(ma.SrcContainerId);
        var dstContainer = items.FindItemContainer(ma.DstContainerId);
        if (entity == null) return false;
        if (srcContainer == null) return false;
        if (dstContainer == null) return false;
        bool srcOpenable = items.CanCharacterOpenContainer(entity, cha, srcContainer);
        bool dstOpenable = items.CanCharacterOpenContainer(entity, cha, dstContainer);

        //check if the items can be moved in the ticks time
        var itemDef = items.FindItemDefinition(item.DefinitionId);
        var itemstacks = itemDef.IsStackable ? item.Stacks : 1;
        var moveStacks = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.FloorToInt(balancing.ItemMoveQueueStepWeight / (itemDef.Weight > 0 ? itemDef.Weight : 1)));

        if (moveStacks > itemstacks) moveStacks = itemstacks;

        var maxStacksAllowed = items.CalculateMaxStacksOfItemThatCouldFitIn(srcContainer, dstContainer, item);
        if (moveStacks > maxStacksAllowed) moveStacks = maxStacksAllowed;
        if (moveStacks <= 0)
        {
            return false;
        }

        string error = null;
        return srcOpenable & dstOpenable && items.CanEntityMoveItemFromTo(world, entity, item, srcContainer, dstContainer, moveStacks, ref error);
    }

    /// <summary>
    /// item, srcContainer and dstContainer must not be null; a null dstItem is stored as target id
    /// 0, meaning no particular target item. An action started here is not validated until its
    /// deadline, when Process checks it.
    /// </summary>
    public void QueueMoveAction(Entity e, ACMoveItemQueue miq, Item item, ItemContainer srcContainer, ItemContainer dstContainer, Item dstItem)
    {
        if (miq != null)
        {
            var ma = new ACMoveItemQueue.MoveAction()
            {
                ItemId = item.Id,
                SrcContainerId = srcContainer.Id,
                DstContainerId = dstContainer.Id,
                DstItemId = dstItem != null ? dstItem.Id : 0
            };

            // While another action runs, the new one waits in the queue, which is created on first
            // use; otherwise it starts at once.
            if (miq.ActiveAction.HasValue)
            {
                if (miq.Actions == null)
                {
                    miq.Actions = new Queue<ACMoveItemQueue.MoveAction>();
                }
                miq.Actions.Enqueue(ma);
            }
            else
            {
                miq.ActiveAction = ma;
                miq.ActiveUntil = world.Clock.Time + CalculateMoveStepTime(ma);
                miq.MoveItemAnimation = GetAnimation(e, srcContainer, dstContainer, balancing.AnimationMoveItemIgnoreSelf);

                SendMoveItemOverTimeEvent(e, miq, miq.ActiveAction.Value, miq.ActiveUntil);
            }

            UpdateAnimation(e, miq);
        }
    }
}
