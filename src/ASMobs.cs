/*
 * Keeps mob camps stocked. For each ACMobSpawn entity, it first forgets spawned mobs whose unique
 * id no longer resolves. It then creates mobs from the camp's template near the camp's position,
 * paced by SpawnTimeout, until MaxEntities is reached. The whole system runs only when more than
 * timeout has passed on the world clock since the previous pass.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex;
using SelleMex.Data;
using SelleMex.Data.Core;
using Assets.Code.Common;
using SelleMex.Game;
using SelleMex.Game.Helpers;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 0)]
public class ASMobs : EntityProcessingSystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASMobs));

    private WorldRuntime world;
    private ASFarseer fs;
    private double lastProcessedTime;
    private double timeout = 1.0;
    private Profiler profiler = new Profiler(1, typeof(ASMobs).Name, EntitySystem.BlackBoard.GetTracking());

    public ASMobs()
        : base(Aspect.All(typeof(ACMobSpawn)))
    {
    }

    protected override void Begin()
    {
        profiler.Begin();
        // Recorded at the start of each pass; CheckProcessing compares the clock against it, so
        // passes are more than 1.0 clock units apart.
        lastProcessedTime = world.Clock.Time;
    }

    protected override void End()
    {
        profiler.End();
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled) log.Debug("ASMobs");
        world = EntitySystem.BlackBoard.GetWorld();
        fs = world.EntityWorld.SystemManager.GetSystem<ASFarseer>();
    }

    protected override bool CheckProcessing()
    {
        return ((world.Clock.Time - lastProcessedTime) > timeout) && IsEnabled;
    }

    public override void Process(Entity entity)
    {
        var spawn = entity.GetComponent<ACMobSpawn>();
        if (spawn != null)
        {
            RemoveDeletedEntities(spawn);
            SpawnNecessaryEntities(spawn, entity.GetDimension());
        }
    }

    void SpawnNecessaryEntities(ACMobSpawn spawn, int dimension)
    {
        if (spawn.SpawnedUniqueIds == null) spawn.SpawnedUniqueIds = new List<long>();

        // A successful spawn resets TimeLastSpawn to now, so with SpawnTimeout above zero the loop
        // adds at most one mob per pass. For example, with MaxEntities 5, 2 alive and SpawnTimeout
        // 10, the camp gains one mob about every 10 units until it holds 5. With SpawnTimeout of
        // zero or less, the camp fills up in a single pass.
        while(spawn.SpawnedUniqueIds.Count < spawn.MaxEntities && (world.Clock.Time - spawn.TimeLastSpawn) >= spawn.SpawnTimeout)
        {
            Vec2 pos;
            if (PositionHelper.TryToGetFreePositionRandom(fs, spawn.Position, spawn.SpawnRadius, 1f, 3, out pos, dimension))
            {
                if(log.IsInfoEnabled) log.InfoFormat("spawn mob for camp {0} at {1}", spawn, pos);

                //spawn new mob
                var ent = world.EntityFactory.CreateFromTemplate(world.EntityWorld, spawn.MobTemplate);
                spawn.SpawnedUniqueIds.Add(ent.UniqueId);

                var ai = ent.GetComponent<ACAiControlled>();
                ai.AreaCenter = spawn.Position;
                ai.AreaRadius = spawn.MoveRadius;

                PositionHelper.TeleportToPosition(ent, pos, world.TicksSinceLastRestart, fs);

                spawn.TimeLastSpawn = world.Clock.Time;
            }
            else
            {
                // The timer is reset even when no free position is found, so the next attempt
                // waits a full SpawnTimeout.
                spawn.TimeLastSpawn = world.Clock.Time;
                break;
            }
        }
    }

    void RemoveDeletedEntities(ACMobSpawn spawn)
    {
        if (spawn.SpawnedUniqueIds == null) spawn.SpawnedUniqueIds = new List<long>();

        for (int i = 0; i < spawn.SpawnedUniqueIds.Count; i++)
        {
            var uid = spawn.SpawnedUniqueIds[i];
            if(world.EntityWorld.EntityManager.GetEntityByUniqueId(uid) == null)
            {
                if (log.IsDebugEnabled) log.DebugFormat("purging dead entitiy with uid {0}", uid);
                spawn.SpawnedUniqueIds.RemoveAt(i);
                // Stepping the index back after RemoveAt re-checks the element that moved into
                // this slot: in [a, b, c] with a gone, b shifts to index 0 and is examined next.
                i--;
            }
        }
    }
}
