/*
 * Deletes any entity whose ACLifelink holds a unique id that no longer resolves to an entity.
 * ProcessEntities does not visit every entity on each update. It moves a rotating index through
 * the matching entities and checks EntitiesPerTick of them, currently one, per pass, which spreads
 * the lookups over several updates. The per-entity Process hook is left empty.
 */
using System.Collections.Generic;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data.Map;
using SelleMex.Game;
using Assets.Code.Common;
using SelleMex;
using SelleMex.Data;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
public class ASLifelink : EntityProcessingSystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASLifelink));

    private WorldRuntime world;
    private Profiler profiler = new Profiler(1, typeof(ASLifelink).Name, EntitySystem.BlackBoard.GetTracking());
    /// <summary>
    /// Rotating cursor into the entity set, kept between passes so that successive updates check
    /// successive entities.
    /// </summary>
    private int idx = 0;
    private int EntitiesPerTick = 1;

    public ASLifelink()
        : base(Aspect.All(typeof(ACLifelink)))
    {
    }

    protected override void Begin()
    {
        profiler.Begin();
    }

    protected override void End()
    {
        profiler.End();
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled) log.Debug("ASLifelink");
        world = EntitySystem.BlackBoard.GetWorld();
    }

    public override void UnloadContent()
    {
        base.UnloadContent();
    }

    public override void Process(Entity entity) { }

    protected override void ProcessEntities(IDictionary<int, Entity> entities)
    {
        if (entities.Count == 0) return;
        // The cursor advances before use and wraps on the current count, so it stays in range
        // after entities are removed: with three entities it visits positions 1, 2, 0, 1 and so
        // on.
        idx = (idx + EntitiesPerTick) % entities.Count;
        
        if (entities.Count > 0)
        {
            var allEntities = entities.Skip(idx).Take(EntitiesPerTick);
            foreach (var entProc in allEntities)
            {
                if (entProc.Value != null)
                {
                    var entity = entProc.Value;
                    var lifelink = entity?.GetComponent<ACLifelink>();
                    if (lifelink != null)
                    {
                        // An EntityUid of zero or less means no link, and such an entity is never
                        // deleted here.
                        if (lifelink.EntityUid > 0)
                        {
                            if (EntityWorld.EntityManager.GetEntityByUniqueId(lifelink.EntityUid) == null)
                            {
                                if (log.IsInfoEnabled)
                                {
                                    log.InfoFormat("delete entity {0} because {1} is not existing anymore", entity, lifelink.EntityUid);
                                }
                                entity.Delete();
                            }
                        }
                    }
                }
            }
        }
    }
}
