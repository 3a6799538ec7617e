/*
 * Keeps every entity that has a static or dynamic spatial grid component findable by position. A
 * uniform square grid over the map holds most objects. When the balancing data enables it, objects
 * whose radius exceeds one grid cell go into an R-tree instead, and IsObjectStoredInRtree picks
 * the structure for every add, remove and move. Component added and removed events, radius-change
 * and teleport bus events keep both structures in step. Each update pushes the current position of
 * dynamic objects into the index, and QueryEntities merges hits from both structures.
 */
using System;
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Assets.Code.Common;
using Artemis.System;
using Enyim.Collections;
using log4net;
using SelleMex.Data.Core;
using static SelleMex.Data.GameEvent;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Game.Spatial;
using UnityEngine;
using ArtemisEntity = Artemis.Entity;
using CGE = SelleMex.Data.GameEvent.GameEventType;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, Layer = 2, ExecutionType = ExecutionType.Synchronous)]
public class ASSpatialIndex : EntitySystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof (ASSpatialIndex));

    private Profiler profiler = new Profiler(1, "ASSpatialIndex",
        BlackBoard.GetTracking());

    private SelleMex.Game.Spatial.SpatialIndexGrid index;
    private ASGameEvent gameEvent;
    public FootstepIndex FootstepIndex;

    // [RTree-index] Experimental
    private RTree<ISpatialObject> rtree;
    /// <summary>
    /// Read once in LoadContent; while it is false the rtree field stays null and every path below
    /// skips the R-tree.
    /// </summary>
    private bool useRTree;

    /// <summary>
    /// Copies of the grid geometry, exposed through the read-only properties below; the grid itself
    /// is built from the same values.
    /// </summary>
    private Vec2 indexRoot;
    private Vec2 indexCellSize;
    private Vec2 indexCellCount;

    /// <summary>
    /// Matches entities with at least one of the two grid components; ProcessEntities acts only on
    /// the dynamic one.
    /// </summary>
    public ASSpatialIndex() : base(Aspect
        .One(typeof(ACSpatialGridStatic), typeof(ACSpatialGridDynamic)))
    {
    }

    public SelleMex.Game.Spatial.ISpatialIndex _index => index;

    public delegate void NotifyPositionChangeCallback(PositionHelper.SpatialObject so, Vec2 newPos);

    /// <summary>
    /// Raised by NotifyPositionChange before so.Position is overwritten, so handlers can still read
    /// the old position from the object.
    /// </summary>
    public event NotifyPositionChangeCallback EvNotifyPositionChange;

    public Vec2 IndexRoot => indexRoot;
    public Vec2 IndexCellSize => indexCellSize;
    public Vec2 IndexCellCount => indexCellCount;
    
    public override void LoadContent()
    {
        if (log.IsDebugEnabled)
            log.Debug("ASSpatialIndex");

        var balancing = BlackBoard.GetBalancing();

        useRTree = balancing.RTreeEnabled;
        if (useRTree)
        {
            rtree = new RTree<ISpatialObject>(balancing.RTreeNodeSize);
        }

        var map = BlackBoard.GetMap();
        // Cells are square, and their count is the smallest that covers the longer map side
        // without exceeding the configured size. A longest side of 1000 with a configured size of
        // 30 gives CeilToInt(33.3) = 34 cells of about 29.41 each. The shorter side uses the same
        // count, so on a non-square map part of the grid lies outside it.
        var cellCount = UnityEngine.Mathf.CeilToInt(map.Bounds.Size.Max() / balancing.SpatialGridCellsSize);
        var cellSize = map.Bounds.Size.Max() / cellCount;

        index = new SelleMex.Game.Spatial.SpatialIndexGrid(cellSize, cellCount, map.Bounds.Min);

        // create auxiliary fields for [Performance.DebugRenderIndex]
        indexRoot = map.Bounds.Min;
        indexCellSize = new Vec2(cellSize, cellSize);
        indexCellCount = new Vec2(cellCount, cellCount);

        // Built with the same cell size, count and origin as the spatial grid.
        FootstepIndex = new FootstepIndex(cellSize, cellCount, map.Bounds.Min, balancing.FootstepsLimitPerSqUnit);

        entityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;
        entityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;
        EventBus.AddListener<ArtemisEntity, ACSpatialRadius>(EventBusEvent.NOTIFY_CHANGE_ANY_COMPONENT,
            OnSpatialRadiusChange);

        // Entities that were active before the handlers were attached are indexed by replaying the
        // added-component handler. A missing component arrives as null, fails every type test in
        // the handler and is ignored.
        foreach (var entity in EntityWorld.EntityManager.ActiveEntities)
        {
            if (entity == null)
                continue;
            EntityManager_AddedComponentEvent(entity, entity.GetComponent<ACSpatialGridStatic>());
            EntityManager_AddedComponentEvent(entity, entity.GetComponent<ACSpatialGridDynamic>());
        }

        // OnTeleport uses this system, so the teleport listener is registered only after it has
        // been fetched.
        gameEvent = EntityWorld.SystemManager.GetSystem<ASGameEvent>();

        EventBus.AddListener<ArtemisEntity, Vec2>(EventBusEvent.TELEPORT, OnTeleport);
    }

    /// <summary>
    /// Moves each grid component's object when present; only a static one on an entity with
    /// ACStatic also raises a STATIC_POSITION game event sized to the entity.
    /// </summary>
    private void OnTeleport(ArtemisEntity entity, Vec2 newPos)
    {
        var c1 = entity.GetComponent<ACSpatialGridStatic>();
        if (c1 != null && c1.SpatialObject != null)
        {
            NotifyPositionChange(c1.SpatialObject, newPos);
            if (entity.HasComponent<ACStatic>())
            {
                gameEvent.AddEntityCentered(CGE.STATIC_POSITION, entity).Dimension(entity);
            }
        }

        var c2 = entity.GetComponent<ACSpatialGridDynamic>();
        if (c2 != null && c2.SpatialObject != null)
            NotifyPositionChange(c2.SpatialObject, newPos);
    }

    /**
		 * Rebuilds the entire spatial indexing for every known entity.
		 * Only intended for debugging purposes, as it is very inefficient.
		 */
    public void RebuildIndex()
    {
        if (log.IsInfoEnabled)
            log.InfoFormat("rebuilding spatial index");
        index.Clear();

        // [RTree-index] Experimental
        if (useRTree)
            rtree.Clear();

        // Both structures were just cleared, so the components' old objects are overwritten rather
        // than removed; each component gets its own TryToGetSpatialObject result, which is then
        // indexed.
        foreach (var entity in ActiveEntities)
        {
            var c1 = entity.GetComponent<ACSpatialGridStatic>();
            var c2 = entity.GetComponent<ACSpatialGridDynamic>();

            if (c1 != null)
            {
                var so = PositionHelper.TryToGetSpatialObject(entity);
                if (so != null)
                {
                    c1.SpatialObject = so;
                    AddObjectToIndex(so);
                }
                else
                {
                    log.WarnFormat("rebuild: static grid component without spatial data at entity {0}", entity.Id);
                }
            }

            if (c2 != null)
            {
                var so = PositionHelper.TryToGetSpatialObject(entity);
                if (so != null)
                {
                    c2.SpatialObject = so;
                    AddObjectToIndex(so);
                }
                else
                {
                    log.WarnFormat("rebuild: dynamic grid component without spatial data at entity {0}", entity.Id);
                }
            }
        }
    }

    /// <summary>
    /// Add, remove and move all route through this test, so an object has to be removed with the
    /// same radius it was inserted with. A radius exactly equal to CELL_SIZE stays in the grid.
    /// </summary>
    private bool IsObjectStoredInRtree(ISpatialObject obj)
    {
        return useRTree && obj != null && obj.SpatialRadius() > index.CELL_SIZE;
    }

    private void AddObjectToIndex(ISpatialObject obj)
    {
        if (IsObjectStoredInRtree(obj))
        {
            rtree.Insert(obj, EnvelopeFrom(obj));
            return;
        }

        index.AddObject(obj);
    }

    private void RemoveObjectFromIndex(ISpatialObject obj)
    {
        if (IsObjectStoredInRtree(obj))
        {
            rtree.Remove(obj, EnvelopeFrom(obj));
            return;
        }

        index.RemoveObject(obj);
    }

    private void TryToUpdateSpatialObject(ArtemisEntity entity)
    {
        var c1 = entity.GetComponent<ACSpatialGridStatic>();
        var c2 = entity.GetComponent<ACSpatialGridDynamic>();
        var r = entity.GetComponent<ACSpatialRadius>();

        // First phase: a grid component without a spatial object gets one created and indexed; a
        // component that already holds one is left alone here.
        if (c1 != null && c1.SpatialObject == null)
        {
            var so = PositionHelper.TryToGetSpatialObject(entity);
            if (so != null)
            {
                c1.SpatialObject = so;
                AddObjectToIndex(so);
            }
            else
            {
                log.WarnFormat("static grid component without spatial data at entity {0}", entity.Id);
            }
        }

        if (c2 != null && c2.SpatialObject == null)
        {
            var so = PositionHelper.TryToGetSpatialObject(entity);
            if (so != null)
            {
                c2.SpatialObject = so;
                AddObjectToIndex(so);
            }
            else
            {
                log.WarnFormat("dynamic grid component without spatial data at entity {0}", entity.Id);
            }
        }

        if (r != null) // radius changed so we have to update the index
        {
            c1 = entity.GetComponent<ACSpatialGridStatic>();
            c2 = entity.GetComponent<ACSpatialGridDynamic>();
            
            // When both components hold objects the dynamic one wins because it is checked last.
            // That object is removed and replaced by a freshly built one, which carries the
            // current radius and so may move between grid and R-tree.
            PositionHelper.SpatialObject so = null;
            if (c1 != null && c1.SpatialObject != null)
            {
                so = c1.SpatialObject;
            }

            if (c2 != null && c2.SpatialObject != null)
            {
                so = c2.SpatialObject;
            }

            if (so != null)
            {
                RemoveObjectFromIndex(so);
                so = PositionHelper.TryToGetSpatialObject(entity);
                AddObjectToIndex(so);

                // With both components present the static one gets a second fresh object of its
                // own, removed and re-added separately; with only the static one present it takes
                // the shared new object.
                if (c1 != null && c1.SpatialObject != null)
                {
                    if (c2 != null && c2.SpatialObject != null)
                    {
                        RemoveObjectFromIndex(c1.SpatialObject);
                        c1.SpatialObject = PositionHelper.TryToGetSpatialObject(entity);
                        AddObjectToIndex(c1.SpatialObject);
                    }
                    else
                    {
                        c1.SpatialObject = so;
                    }
                }

                // The dynamic component takes the new object, which ProcessEntities then keeps
                // moving.
                if (c2 != null && c2.SpatialObject != null)
                {
                    c2.SpatialObject = so;
                }
            }
        }
    }

    /// <summary>
    /// Position, physics body and radius components also shape the spatial data, so their arrival
    /// retries object creation and, when a radius component is present, rebuilds the object.
    /// </summary>
    private void EntityManager_AddedComponentEvent(ArtemisEntity entity, Artemis.Interface.IComponent component)
    {
        bool updateSpatialObject =
            component is ACSpatialGridDynamic ||
            component is ACSpatialGridStatic ||
            component is ACSpatialRadius ||
            component is ACPosition ||
            component is ACFarseer;

        if (updateSpatialObject)
        {
            TryToUpdateSpatialObject(entity);
        }
    }

    /// <summary>
    /// Only removing a grid component unindexes anything. Clearing the reference lets a later
    /// re-add build a new object, because TryToUpdateSpatialObject skips components that still hold
    /// one.
    /// </summary>
    private void EntityManager_RemovedComponentEvent(ArtemisEntity entity, Artemis.Interface.IComponent component)
    {
        var c1 = component as ACSpatialGridStatic;
        var c2 = component as ACSpatialGridDynamic;

        if (c1 != null && c1.SpatialObject != null)
        {
            RemoveObjectFromIndex(c1.SpatialObject);
            c1.SpatialObject = null;
        }

        if (c2 != null && c2.SpatialObject != null)
        {
            RemoveObjectFromIndex(c2.SpatialObject);
            c2.SpatialObject = null;
        }
    }


    /// <summary>
    /// Detaches the same four handlers that LoadContent attached.
    /// </summary>
    public override void UnloadContent()
    {
        entityWorld.EntityManager.RemovedComponentEvent -= EntityManager_RemovedComponentEvent;
        entityWorld.EntityManager.AddedComponentEvent -= EntityManager_AddedComponentEvent;
        EventBus.RemoveListener<ArtemisEntity, ACSpatialRadius>(EventBusEvent.NOTIFY_CHANGE_ANY_COMPONENT,
            OnSpatialRadiusChange);
        EventBus.RemoveListener<ArtemisEntity, Vec2>(EventBusEvent.TELEPORT, OnTeleport);
    }

    /// <summary>
    /// Bus handler for changes to ACSpatialRadius; the component argument goes unused because the
    /// rebuild reads the entity directly.
    /// </summary>
    private void OnSpatialRadiusChange(ArtemisEntity e, ACSpatialRadius spa)
    {
        TryToUpdateSpatialObject(e);
    }

    protected override void Begin()
    {
        profiler.Begin(null);
    }

    protected override void End()
    {
        profiler.End();
    }

    public void NotifyPositionChange(PositionHelper.SpatialObject so, Vec2 newPos)
    {
        if (EvNotifyPositionChange != null)
            EvNotifyPositionChange(so, newPos);

        // For R-tree objects the old entry is removed using an envelope from the saved start
        // position, because so.Position has already been overwritten. Grid objects are passed the
        // start position instead, so the grid can locate the old cell.
        var startPos = so.Position;
        so.Position = newPos;
        if (IsObjectStoredInRtree(so))
        {
            rtree.Remove(so, EnvelopeFrom(startPos, so.Radius));
            rtree.Insert(so, EnvelopeFrom(so));
            return;
        }

        index.NotifyObjectMove(so, startPos);
    }

    /// <summary>
    /// Builds an integer square box from the floored position and the radius rounded up. Position
    /// (3.7, -1.2) with radius 2.1 gives x 3, y -2, r 3 and the box (0, -5) to (6, 1).
    /// </summary>
    private Envelope EnvelopeFrom(Vec2 pos, float radius)
    {
        int x = UnityEngine.Mathf.FloorToInt(pos.X);
        int y = UnityEngine.Mathf.FloorToInt(pos.Y);
        int r = UnityEngine.Mathf.CeilToInt(radius);
        return new Envelope(x - r, y - r, x + r, y + r);
    }

    private Envelope EnvelopeFrom(ISpatialObject so)
    {
        return EnvelopeFrom(so.SpatialPosition(), so.SpatialRadius());
    }

    /// <summary>
    /// Runs every update. Footsteps decay by the world's tick count first, then each dynamic object
    /// is moved to the entity's current position even if it has not moved. Static objects move only
    /// through OnTeleport.
    /// </summary>
    protected override void ProcessEntities(IDictionary<int, ArtemisEntity> entities)
    {
        FootstepIndex.Decay(BlackBoard.GetWorld().TicksSinceLastRestart);
        foreach (var entity in ActiveEntities)
        {
            var c2 = entity.GetComponent<ACSpatialGridDynamic>();
            if (c2 != null)
            {
                if (c2.SpatialObject != null)
                {
                    Vec2 pos = PositionHelper.GetPosition(entity);
                    NotifyPositionChange(c2.SpatialObject, pos);
                }
                else
                {
                    log.WarnFormat("no spatial object in dyn index component at entity {0}", entity.Id);
                }
            }
        }
    }

    /// <summary>
    /// Appends to result without clearing it, and the optional predicate filters by entity. Grid
    /// hits are taken as the grid returns them, while R-tree hits come from a coarse box search and
    /// are narrowed further below.
    /// </summary>
    public void QueryEntities(Vec2 pos, float radius,
        UKList<ArtemisEntity> result,
        Predicate<ArtemisEntity> where = null)
    {
        var items = new UKList<ISpatialObject>();
        index.Query(pos, radius, items);
        for (int i = 0; i < items.Count; i++)
        {
            var so = (PositionHelper.SpatialObject) items[i];
            if (where == null || where(so.Entity))
                result.Add(so.Entity);
        }

        if (useRTree)
        {
            // [RTree] custom rtree search
            var indexResultObjects = rtree.Search(EnvelopeFrom(pos, radius));
            foreach (var indexObj in indexResultObjects)
            {
                var so = (PositionHelper.SpatialObject) indexObj.Data;
                Vec2 sop = so.SpatialPosition();
                // Each R-tree candidate passes a cheap single-axis check and then an exact
                // centre-distance test: circles touch when the distance is at most the sum of the
                // radii. Radius 2 at (0,0) against an object of radius 30 at (25,20) gives d = 20,
                // which passes, but the distance of about 32.02 exceeds 32, so it is rejected.
                var d = UnityEngine.Mathf.Min(
                    UnityEngine.Mathf.Abs(sop.X - pos.X),
                    UnityEngine.Mathf.Abs(sop.Y - pos.Y));
                var r = so.SpatialRadius();
                if (
                    d <= r + radius
                    && pos.DistTo(sop) <= r + radius
                )
                {
                    if (where == null || where(so.Entity))
                    {
                        result.Add(so.Entity);
                    }
                }
            }
        }
    }
}
