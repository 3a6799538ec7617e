/*
 * Gives scripted map areas enter, stay and leave callbacks. Each entity with both ACArea and
 * ACScript is checked at most once per CheckTimeout. For every map area that matches its name and
 * type filters, it asks the spatial index for nearby entities with the wanted label and keeps only
 * those whose position lies inside the area. It passes each of those to a per-component
 * AreaObserver, then updates the observer. The observer runs the script functions named on the
 * component.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Game.Helpers;
using SelleMex.Utils;

/// <summary>
/// The area system triggers area changes.
/// If an entity with a ASArea component enters an area,
/// script functions are executed.
/// </summary>
[ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous, GameLoopType = GameLoopType.Update, Layer = 1)]
public class ASArea : EntityProcessingSystem
{
    public class AreaObserver : ContentObserver<Artemis.Entity>
    {
        private ACArea are;
        private ACScript scr;
        private Artemis.Entity entity;
        private WorldRuntime world;

        // prevent fast OnStayCallback
        private double lastOnStayCallbackTime;
        /// <summary>
        /// Holds the clock tick of the last stay callback, so a second ContentUpdate in that same
        /// tick also passes the gate.
        /// </summary>
        private long lastOnStayCallbackTick;

        public AreaObserver(WorldRuntime world, Artemis.Entity entity, ACArea are, ACScript scr)
        {
            this.world = world;
            this.entity = entity;
            this.are = are;
            this.scr = scr;
        }

        protected override bool ContentSpawn(Artemis.Entity e)
        {
            // An empty callback name skips the script call. The function runs on the area entity,
            // with the entering entity as its argument.
            if (!String.IsNullOrEmpty(are.CallbackOnEnter))
            {
                world.ScriptSystem.ExecuteScriptFunctionOnEntity(entity, scr, scr.Context, are.CallbackOnEnter, e);
            }

            return true;
        }

        protected override void ContentUpdate(Artemis.Entity e)
        {
            // NOTE: this call is weird - it should be triggered during a Tick, but an Update calls this function too, so the callback comes double in online mode
            if (world.Clock.Time - this.lastOnStayCallbackTime > are.OnStayTimeout || world.Clock.Ticks == this.lastOnStayCallbackTick)
            {
                if (!String.IsNullOrEmpty(are.CallbackOnStay))
                {
                    world.ScriptSystem.ExecuteScriptFunctionOnEntity(entity, scr, scr.Context, are.CallbackOnStay, e);
                }
                // Both stamps are set only when the gate passes. For example, with OnStayTimeout
                // 1.0 and the last callback at time 5.0 in tick 100, a call at time 5.5 still in
                // tick 100 fires again. A call at 5.5 in tick 101 is skipped, and a call at 6.1
                // fires.
                this.lastOnStayCallbackTick = world.Clock.Ticks;
                this.lastOnStayCallbackTime = world.Clock.Time;
            }
        }

        protected override void ContentDespawn(Artemis.Entity e)
        {
            if (!String.IsNullOrEmpty(are.CallbackOnLeave))
            {
                world.ScriptSystem.ExecuteScriptFunctionOnEntity(entity, scr, scr.Context, are.CallbackOnLeave, e);
            }
        }
    }

    // if you need a logger for deep debug
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger( typeof( ASArea ) );
    
    /// <summary>
    /// profiling
    /// </summary>
    private Profiler profiler = new Profiler(1, "ASArea", Artemis.System.EntitySystem.BlackBoard.GetTracking());

    private WorldRuntime world;

    private Map map;

    private ASSpatialIndex spatialIndex;
    
    public ASArea()
        : base(Artemis.Aspect.All(typeof(ACArea)))
    {
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled)
        {
            log.Debug("ASArea");
        }
        world = Artemis.System.EntitySystem.BlackBoard.GetWorld();
        map = Artemis.System.EntitySystem.BlackBoard.GetMap();
        spatialIndex = this.EntityWorld.SystemManager.GetSystem<ASSpatialIndex>();
    }

    protected override void Begin()
    {
        profiler.Begin();
    }

    protected override void End()
    {
        profiler.End();
    }

    public override void Process(Artemis.Entity entity)
    {
        ACArea are = entity.GetComponent<ACArea>();
        ACScript scr = entity.GetComponent<ACScript>();

        // Entities without ACScript are never checked. The time is stamped before the scan. With
        // CheckTimeout 0.5 and a last check at 2.0, the next scan happens only once the time is
        // past 2.5.
        if ( are != null && scr != null && world.Clock.Time - are.tmpLastCheckTime > are.CheckTimeout )
        {
            are.tmpLastCheckTime = world.Clock.Time;

            // initialize
            if (are.tmpObserver == null)
            {
                // Created once and then reused. It keeps the ACArea and ACScript instances seen on
                // the first check.
                are.tmpObserver = new AreaObserver(world, entity, are, scr);
            }

            // find matching entities
            var cachedList = new UKList<Artemis.Entity>();
            foreach(var ma in EnumMatchingAreas(are))
            {
                // The list is reused for each matching area and cleared first, so results from one
                // area never leak into the next.
                cachedList.Clear();
                // The query circle is centred on the area bounds, with the extents' length as its
                // radius. This is only a coarse filter; IsPointInside below decides membership.
                spatialIndex.QueryEntities(ma.Bounds.Center, ma.Bounds.Extents.Magnitude, cachedList, IsMatchingEntity(are));
                foreach(var e in cachedList)
                {
                    Vec2 myPos = PositionHelper.GetPosition(e);
                    if (ma.IsPointInside(myPos))
                    {
                        // An entity inside several matching areas is notified once per area in the
                        // same pass.
                        are.tmpObserver.NotifyContent(e);
                    }
                }
            }
            // Runs after every check, even when no entity was notified.
            are.tmpObserver.Update();
        }
    }

    private System.Predicate<Artemis.Entity> IsMatchingEntity(ACArea are)
    {
        // With no label set, every entity the index returns matches.
        if (String.IsNullOrEmpty(are.MatchingEntityLabel))
        {
            return (Artemis.Entity e) =>
            {
                return true;
            };
        }
        else
        {
            return (Artemis.Entity e) =>
            {
                return e.Labels.Contains(are.MatchingEntityLabel); ;
            };
        }
    }

    private IEnumerable<MapArea> EnumMatchingAreas(ACArea are)
    {
        if (map.Areas != null)
        {
            // An empty name or type filter matches every area, and both filters must pass. A null
            // Areas list yields nothing.
            foreach (var ma in map.Areas.Where(it => String.IsNullOrEmpty(are.MatchingAreaName) || are.MatchingAreaName == it.Name).Where(it => String.IsNullOrEmpty(are.MatchingAreaType) || are.MatchingAreaType == it.Type))
            {
                yield return ma;
            }
        }
    }
}
