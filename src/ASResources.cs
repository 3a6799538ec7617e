/*
 * Periodically adds resource items to the item container of each entity that has both resource
 * settings and a container. Process runs one main spawn from the component's single fields and one
 * more per key of the readable id map. For each call, ProcessSpawn checks whether the timeout has
 * passed, works out how many stacks fit under the cap, and either creates a new stack or grows an
 * existing one. Each spawn keeps its own last spawn time, which is stored back into the component.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Item;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 10)]
public class ASResources : EntityProcessingSystem {
    private static readonly ILog log = LogManager.GetLogger(typeof(ASResources));

    private ASItems items;
    private SelleMex.Data.WorldRuntime world;

    private Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler(1, "ASResources", BlackBoardExtension.GetTracking(EntitySystem.BlackBoard));

    public ASResources() : base(Aspect.All(typeof(ACResources), typeof(ACItemContainer))) {
    }

    public override void LoadContent() {
        if (log.IsDebugEnabled) log.Debug("ASResources");
        items = entityWorld.SystemManager.GetSystem<ASItems>();
    }

    protected override void Begin() {
        profiler.Begin();
        world = BlackBoard.GetWorld();
    }

    protected override void End() {
        profiler.End();
    }

    /// <summary>
    /// lastSpawnTime is passed by ref, so the caller's stored time is advanced here.
    /// </summary>
    private void ProcessSpawn(Entity entity, string itemDefinitionReadableId, int stacksPerTimeout, float timeout, int maxStacks, ref double lastSpawnTime) {
        var itemDef = items.FindItemDefinitionByReadableId(itemDefinitionReadableId);
        // An unknown readable id returns before the time is touched, so this warning repeats on
        // every update.
        if (itemDef == null) {
            if (log.IsWarnEnabled) log.WarnFormat("invalid item readable item def id {0}", itemDefinitionReadableId);
            return;
        }

        if (lastSpawnTime + timeout <= world.Clock.Time) {
            // The time is reset whenever the timeout has passed, even if the container turns out
            // to be full or missing, so the next try waits a full timeout.
            lastSpawnTime = world.Clock.Time;
            var con = entity.GetComponent<ACItemContainer>();
            var container = items.GetContainer(con);
            if (container != null) {
                var containerStackCount = items.CountStacks(container, itemDef);
                // A maxStacks of 0 or less means no cap. With a cap of 5, 3 stacks present and 4
                // per timeout, 2 slots are free, so 2 are spawned.
                var containerStackMax = maxStacks <= 0 ? int.MaxValue : maxStacks;
                var containerStackFree = containerStackMax - containerStackCount;

                if (containerStackFree > 0) {
                    var toSpawnStackCount = Math.Min(stacksPerTimeout, containerStackFree);
                    if (log.IsDebugEnabled) log.DebugFormat("spawn {0} x {1} into {2}", toSpawnStackCount, itemDef, entity);

                    // If the item is not stackable, or none of this definition is present yet, a
                    // new item carrying the count is created. Otherwise the first matching entry
                    // in the container grows by the count.
                    if (!itemDef.IsStackable || containerStackCount == 0) {
                        // spawn max x stacks into container
                        var newStack = items.CreateItem(itemDef, toSpawnStackCount);
                        items.MergeItemIntoContainer(container, newStack);
                    }
                    else {
                        // increment existing stack by x
                        var firstStack = items.EnumContainerContent(container).First(it => it.a.DefinitionId == itemDef.Id).a;
                        items.SetItemStacksInContainer(firstStack, firstStack.Stacks + toSpawnStackCount, container);
                    }
                }
                else {
                    if (log.IsDebugEnabled) log.DebugFormat("container already full -> no resource spawns");
                }
            }
            else {
                if (log.IsWarnEnabled) log.WarnFormat("resource without item container");
            }
        }
    }

    public override void Process(Entity entity) {
        var res = entity.GetComponent<ACResources>();
        if (res != null) {

            // process main resource spawn
            ProcessSpawn(entity, res.ItemDefinitionReadableId, res.StacksPerTimeout, res.Timeout, res.MaxStacks, ref res.LastSpawnTime);

            // process item definition map resource spawns
            if (res.ItemDefinitionReadableIdMap != null) {
                foreach (var it in res.ItemDefinitionReadableIdMap) {
                    var itmMapDefIdKey = it.Key;

                    // The map is created lazily on first use.
                    if (res.LastSpawnTimeMap == null) {
                        res.LastSpawnTimeMap = new Dictionary<string, double>();
                    }

                    try {
                        // A key with no stored time starts at 0, so its first spawn happens as
                        // soon as the clock reaches its timeout.
                        double lastSpawnTime = 0D;
                        res.LastSpawnTimeMap.TryGetValue(itmMapDefIdKey, out lastSpawnTime);

                        // A key missing from any of the other maps throws, and the catch logs it.
                        // That key is skipped and its time is not stored, while the remaining keys
                        // still run.
                        ProcessSpawn(entity, res.ItemDefinitionReadableIdMap[itmMapDefIdKey], 
                            res.StacksPerTimeoutMap[itmMapDefIdKey], res.TimeoutMap[itmMapDefIdKey], res.MaxStacksMap[itmMapDefIdKey],
                            ref lastSpawnTime);
                        
                        // Dictionary values can't be passed by ref, so the local copy is written
                        // back after the call.
                        res.LastSpawnTimeMap[itmMapDefIdKey] = lastSpawnTime;
                        
                    }
                    catch (Exception exc) {
                        if (log.IsErrorEnabled) log.ErrorFormat("failed to spawn resources in enity {0}: {1}", entity, exc.Message);
                    }
                }
            }
        }
    }
}
