/*
 * Runs a zero-gravity Farseer physics world alongside two grids built from the map: a static
 * collision grid and a pathfinding grid. LoadContent fills them from each zone's triggers, asset
 * instances, collision informations and roads, then creates bodies for entities that already carry
 * ACFarseer. Component add/remove, spatial position change and death/resurrection events keep
 * bodies, sensors and the pathfinding patch layer in step afterwards. Each frame the Farseer world
 * is stepped first, then character movement is corrected against the collision grid in sub-steps.
 * Queries, sphere and ray casts, empty-position tests and A* searches combine the physics world
 * and the grids for other systems.
 */
using System.Collections.Generic;
using Artemis;
using Artemis.Attributes;
using System.Linq;
using Artemis.Manager;
using Assets.Code.Common;
using FarseerPhysics.Collision;
using FarseerPhysics.Common;
using FarseerPhysics.Common.Decomposition;
using FarseerPhysics.Controllers;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Factories;
using log4net;
using Microsoft.Xna.Framework;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Data.Physics;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Game.Spatial;
using SelleMex.Utils;
using Profiler = Assets.Code.Common.Profiler;
using Vec2 = SelleMex.Data.Core.Vec2;
using Mathf = UnityEngine.Mathf;


[ArtemisEntitySystem(Layer = 1)]
public class ASFarseer : Artemis.System.EntitySystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASFarseer));

    /// <summary>
    /// Fetched from BlackBoard in Begin every frame. The trigger handlers and the per-body
    /// collision lambda read it, so they see the world current for that frame.
    /// </summary>
    private WorldRuntime world;
    private Balancing balancing;
    /// <summary>
    /// Created in LoadContent with zero gravity. It holds the static map bodies, the trigger
    /// sensors and every entity body.
    /// </summary>
    private World farseerWorld;
    /// <summary>
    /// Only built when FarseerStaticCollisionAsGrid is set and null otherwise.
    /// IsSphereFreeInStaticGrid and IsPositionInsideGrid treat a null grid as free space and inside
    /// bounds.
    /// </summary>
    private GridCollision gridCollision;
    /// <summary>
    /// Always built in LoadContent. It holds static map obstacles and road lines, plus a patch
    /// layer that static entity bodies are added to and taken out of as they appear, move and
    /// vanish.
    /// </summary>
    private GridPathfinding gridPathfinding;

    /// <summary>
    /// Wraps a whole frame from Begin to End. The other three profilers time the physics step, the
    /// grid correction and the patch-layer rebuild on their own.
    /// </summary>
    private Profiler profiler = new Profiler(1, "ASFarseer", BlackBoard.GetTracking());
    private Profiler profilerSimulation = new Profiler(2, "ASFarseer_Simulation", BlackBoard.GetTracking());
    private Profiler profilerGrid = new Profiler(2, "ASFarseer_Grid", BlackBoard.GetTracking());
    private Profiler profilerPathfinding = new Profiler(2, "ASFarseer_Pathfinding", BlackBoard.GetTracking());

    /// <summary>
    /// The aspect limits the entities handed to ProcessEntities to those carrying ACFarseer.
    /// </summary>
    public ASFarseer()
        : base(Aspect.One(typeof(ACFarseer)))
    {
    }

    public GridCollision _GridCollision { get { return gridCollision; } }
    public GridPathfinding _GridPathfinding { get { return gridPathfinding; } }

    /// <summary>
    /// Any value failing IsSane is logged as an error and replaced by 0. This keeps a broken
    /// initial position or velocity out of the body.
    /// </summary>
    private float SanitizeFloat(float f)
    {
        if (!f.IsSane())
        {
            if (log.IsErrorEnabled) log.ErrorFormat("broken float {0}", f);
            return 0;
        }

        return f;
    }

    /// <summary>
    /// Each component is checked on its own. If only X fails, the result is (0, Y).
    /// </summary>
    private Vec2 SanitizeFloat(Vec2 v)
    {
        return new Vec2(SanitizeFloat(v.X), SanitizeFloat(v.Y));
    }

    /// <summary>
    /// The order matters. Both grids must exist before the zone loop, because
    /// ProcessCollisionInformation writes pathfinding obstacles. Static bodies must exist before
    /// the entity loop, because SetupEntityBody tests new dynamics for overlap against them. The
    /// patch layer is rebuilt last, once entity bodies and positions exist.
    /// </summary>
    public override void LoadContent()
    {
        if (log.IsDebugEnabled) log.Debug("ASFarseer");

	    balancing = BlackBoard.GetBalancing();

        farseerWorld = new World(new Vector2(0, 0));

        // Settings is a static Farseer class, so this flag applies to every Farseer world in the
        // process, not only this one.
        FarseerPhysics.Settings.ContinuousPhysics = balancing.UseContinuousPhysics;

	    // These three subscriptions are removed again in UnloadContent.
	    entityWorld.EntityManager.RemovedComponentEvent += EntityManager_RemovedComponentEvent;
	    entityWorld.EntityManager.AddedComponentEvent += EntityManager_AddedComponentEvent;
        entityWorld.SystemManager.GetSystem<ASSpatialIndex>().EvNotifyPositionChange += ASFarseer_EvNotifyPositionChange;

		Map map = BlackBoard.GetMap();
        if (balancing.FarseerStaticCollisionAsGrid)
        {
            // Cell counts are truncated to whole cells. For example, a bounds width of 200 at 0.5
            // cells per world unit gives 100 columns, and 0.9 cells left over would be dropped.
            int gridX = (int)(map.Bounds.Width * balancing.FarseerStaticCollisionCellsPerWorldUnit);
            int gridY = (int)(map.Bounds.Height * balancing.FarseerStaticCollisionCellsPerWorldUnit);

            if (log.IsInfoEnabled) log.InfoFormat("static collision grid cells {0} x {1} for area {2}", gridX, gridY, map.Bounds);

            gridCollision = new GridCollision(map.Bounds, gridX, gridY);
        }

        // create pathing grid regardless of collision setting
        {
            int gridX = (int)(map.Bounds.Width * balancing.FarseerStaticPathfindingCellsPerWorldUnit);
            int gridY = (int)(map.Bounds.Height * balancing.FarseerStaticPathfindingCellsPerWorldUnit);

            if (log.IsInfoEnabled) log.InfoFormat("static pathfinding grid cells {0} x {1} for area {2}", gridX, gridY, map.Bounds);

            gridPathfinding = new GridPathfinding(map.Bounds, gridX, gridY, 10);
        }

        // These counters only feed the info log lines after loading.
        int staticCountSphere = 0;
        int staticCountConvexHull = 0;
        int countTriggers = 0;
        foreach (Zone zone in map.Zones)
        {
            // The zone's top-left corner is only used in the debug line below. Trigger and
            // collider positions come from zone.GetPositionFromRelative instead.
            Vector2 offset = new Vector2();
            offset.X = zone.AABB.Left;
            offset.Y = zone.AABB.Top;

            if (log.IsDebugEnabled) log.DebugFormat("process zone {0}", offset);

			// create trigger bodies as pretty phantom bodies
            if (zone.Triggers != null)
                foreach (Trigger tri in zone.Triggers)
                {
                    //we've created triggers specified by ConvexHulls not anymore --> convert and use as vertics
                    Vertices convexv = ConvexHullToVertices(tri.ConvexHull.ToArray());
                    // Density is 1. The body is then made static with fixed rotation and given the
                    // trigger categories, so it only meets bodies whose categories match
                    // TriggerCollidesWith.
                    FarseerPhysics.Dynamics.Body body = BodyFactory.CreatePolygon(farseerWorld, convexv, 1f);

                    body.BodyType = BodyType.Static;
                    body.FixedRotation = true;
                    body.Mass = 1;
                    body.CollisionCategories = CollisionCategories.TriggerCategory;
                    body.CollidesWith = CollisionCategories.TriggerCollidesWith;

                    // tri.RelativePosition is locally if the maps are not relativ this is wrong.
                    // WARNING: this should never happen again. Triggers are handled ALWAYS relativ
                    Vec2 posTrigger = zone.GetPositionFromRelative(new Vec2(tri.RelativePosition.X, tri.RelativePosition.Y));
                    // The trigger's relative position is turned into world space by the zone
                    // before being set on the body.
                    body.Position = new Vector2(posTrigger.X, posTrigger.Y); 

                    // Each map trigger raises both the convex hull counter and the trigger
                    // counter, so the logged hull count includes triggers.
                    staticCountConvexHull++;

                    // Storing the Trigger, not an entity, is how Trigger_OnCollision and
                    // Trigger_OnSeparation tell map triggers apart from ACTrigger sensors, whose
                    // UserData is the entity.
                    body.UserData = tri;

                    if (log.IsDebugEnabled) log.DebugFormat("trigger param {0}", tri.Parameter);

                    // as this is a sensor fixture we would expect that trigger are only informed when they are something interessting in there r8 it is a non persistent information
                    body.IsSensor = true;
                    // The same two handlers are used by the sensors made in SetupTrigger.
                    body.OnCollision += Trigger_OnCollision;
                    body.OnSeparation += Trigger_OnSeparation;

                    countTriggers++;
                }

            // One asset instance can carry many transformations. Each one with HasCollision places
            // its own copy of the shared CollisionInformation.
            if (zone.AssetInstances != null)
                foreach (StaticAssetInstances sai in zone.AssetInstances)
                {
                    if (sai.CollisionInformation != null)
                    {
                        CollisionInformation collInfo = sai.CollisionInformation;

                        ProcessCollisionInformation(zone, collInfo, sai.Transformations, ref staticCountSphere,
                            ref staticCountConvexHull);
                    }
                }

            // "new style" hitboxes - only convex and radius, no polygons use rotation from transform and accept full transform
            if (zone.CollisionInformations != null)
            {
                foreach (CollisionInformation collInfo in zone.CollisionInformations)
                {
                    AssetTransformation at = collInfo.Transformation;
                    // use a default transformation for collisions without one
                    if (at == null)
                    {
                        // Identity transform at the zone origin. HasCollision is true so the loops
                        // in the process methods do not skip it.
                        at = new AssetTransformation();
                        at.Rotation = Vec3.Zero;
                        at.Scale = Vec3.One;
                        at.RelativePositionWithHeight = Vec3.Zero;
                        at.HasCollision = true;
                    }
                    ProcessCollisionInformation(zone, collInfo, new[] { at }, ref staticCountSphere, ref staticCountConvexHull);
                }
            }
        }

        // gridPathfinding is always set by this point. Only the presence of roads is really being
        // checked.
        if (gridPathfinding != null && map.Roads != null)
        {
            foreach (MapRoads roads in map.Roads)
            {
                // Road lists without nodes are skipped, so a null or empty Nodes never reaches the
                // index loop.
                if (roads.Nodes == null || roads.Nodes.Count <= 0)
                    continue;

                // markiere Pfadweg als unmodifizierbar begehbar (wird später von Objekten überschrieben)
                for (int i = 0;i< roads.Nodes.Count-1;i++)
                {
                    // Each node's connections are drawn as straight grid lines with value 1. The
                    // loop stops before the last node, so that node is only ever reached as the
                    // target of another node's connection.
                    MapRoads.Node node = roads.Nodes[i];

                    if (node.ConnectedViaIndex == null)
                        continue;

                    for (int idx = 0; idx < node.ConnectedViaIndex.Count; idx++)
                    {
                        // ConnectedViaIndex holds indices into this same Nodes list, so every
                        // index must be in range.
                        MapRoads.Node tNode = roads.Nodes[node.ConnectedViaIndex[idx]];

                        gridPathfinding.SetGridLine(node.Position, tNode.Position, 1, false);
                    }
                }
            }
        }

        if (balancing.FarseerStaticCollisionAsGrid)
        {
            // Static shapes go into the collision grid in a second pass over the map, apart from
            // the bodies and pathfinding obstacles written in the zone loop above.
            LoadStaticMapIntoGrid(gridCollision, map, ref staticCountSphere, ref staticCountConvexHull);
        }

        if (balancing.FarseerStaticCollisionAsGrid && balancing.FarseerStaticCollisionGridSmooth)
        {
            // Smoothing runs only after every static shape has been written into the grid.
            gridCollision.Smooth();
        }

        if (gridCollision != null)
            log.InfoFormat("static grid: {0}", gridCollision.StatisticsString());

        log.InfoFormat("static collider sphere: {0}", staticCountSphere);
        log.InfoFormat("static collider convex hull: {0}", staticCountConvexHull);
        log.InfoFormat("triggers: {0}", countTriggers);

        // Entities that exist at load time get their bodies here. Components added later go
        // through EntityManager_AddedComponentEvent.
        foreach (Artemis.Entity e in base.EntityWorld.EntityManager.ActiveEntities)
        {
            if (e == null)
                continue;

            // spawn farseer objects with farseer component
            ACFarseer far = e.GetComponent<ACFarseer>();
            if (far != null)
            {
                if (log.IsDebugEnabled)
                    log.DebugFormat("add initial component {0} from {1}", far, e);

                SetupEntityBody(e, far);
                // the baseline for grid resolution, as for a body added later
                far.PositionAfterLastResolveStatic = far.Position;
            }
        }

        // Death disables the entity's body and resurrection enables it again, so dead characters
        // drop out of the simulation without losing their body.
        EventBus.AddListener<Artemis.Entity>(EventBusEvent.CHARACTER_DIES, OnCharacterDies);
        EventBus.AddListener<Artemis.Entity>(EventBusEvent.CHARACTER_RESURRECTS, OnCharacterResurrects);

        // Clears the patch layer and blocks it again for every ACFarseer entity now that all
        // bodies and positions exist.
        RebuildPathfindingPatchGrid();
    }

    /// <summary>
    /// Raised by ASSpatialIndex when a spatial object moves. so.Position still holds the old
    /// position and newPos the new one. The blocker is removed at the old place and added at the
    /// new one, so no cells stay blocked behind a moved static body. Entities that are not static
    /// hard colliders pass through PatchPathfindingPatchGridForEntity unchanged.
    /// </summary>
    private void ASFarseer_EvNotifyPositionChange(PositionHelper.SpatialObject so, Vec2 newPos)
    {
        // Resolves the cached entity reference through its unique id. The result is null if the
        // entity is gone, and then nothing is patched.
        Artemis.Entity e = EntityRefHelper.Resolve(so.UniqueEntityId, ref so.Entity, entityWorld);
        if (e != null)
        {
            ACFarseer far = e.GetComponent<ACFarseer>();
            if (far != null)
            {
                PatchPathfindingPatchGridForEntity(e, far, false, so.Position);
                PatchPathfindingPatchGridForEntity(e, far, true, newPos);
            }
        }
    }

    /// <summary>
    /// Static and fed an explicit grid, so it needs no system instance. It writes old-style asset
    /// hitboxes and new-style collision informations of every zone into the grid, using the same
    /// default transformation rule as LoadContent.
    /// </summary>
    public static void LoadStaticMapIntoGrid(GridCollision gridCollision, Map map, ref int staticCountSphere, ref int staticCountConvexHull)
    {
        foreach (Zone zone in map.Zones)
        {
            // "old style" hitboxes used for collisions - radius, convex and polygon, use special transforms
            if (zone.AssetInstances != null)
            {
                foreach (StaticAssetInstances sai in zone.AssetInstances)
                {
                    if (sai.CollisionInformation != null)
                    {
                        CollisionInformation collInfo = sai.CollisionInformation;
                        ProcessCollisionInformationAsGrid(gridCollision, zone, collInfo, sai.Transformations, ref staticCountSphere,
                            ref staticCountConvexHull);
                    }
                }
            }

            // "new style" hitboxes - only convex and radius, no polygons use rotation from transform and accept full transform
            if (zone.CollisionInformations != null)
            {
                foreach (CollisionInformation collInfo in zone.CollisionInformations)
                {
                    AssetTransformation at = collInfo.Transformation;
                    // use a default transformation for collisions without one
                    if (at == null)
                    {
                        at = new AssetTransformation();
                        at.Rotation = Vec3.Zero;
                        at.Scale = Vec3.One;
                        at.RelativePositionWithHeight = Vec3.Zero;
                        at.HasCollision = true;
                    }
                    ProcessCollisionInformationAsGrid(gridCollision, zone, collInfo, new[] { at }, ref staticCountSphere, ref staticCountConvexHull);
                }
            }

            // mark outside of all zones as collision
            if (gridCollision != null)
            {
                gridCollision.SetBorder(100);
            }
        }
    }

    /// <summary>
    /// Radius wins over hull. Any CollisionRadius above 0 makes a circle and ignores the hull. Only
    /// the transformation's position is used here; scale and rotation are not applied to bodies,
    /// unlike in the grid path. Every transformation with HasCollision gets its own static body.
    /// </summary>
    private void ProcessCollisionInformationAsBody(Zone zone, CollisionInformation collInfo, IEnumerable<AssetTransformation> transformations, 
        ref int staticCountSphere, ref int staticCountConvexHull)
    {
        if (collInfo.CollisionRadius > 0)
        {
            foreach (AssetTransformation at in transformations)
            {
                if (at.HasCollision == false)
                    continue;

                FarseerPhysics.Dynamics.Body body = BodyFactory.CreateCircle(farseerWorld, collInfo.CollisionRadius, 1);
                body.BodyType = BodyType.Static;
                body.FixedRotation = true;

                body.Mass = 1;

                // IsLow selects the low or high statics category. Characters and casts can
                // therefore filter low and high obstacles apart by category.
                body.CollisionCategories = collInfo.IsLow
                    ? CollisionCategories.StaticsLow
                    : CollisionCategories.StaticsHigh;

                Vec2 pos = zone.GetPositionFromRelative(new Vec2(at.RelativePositionWithHeight.X, at.RelativePositionWithHeight.Y));

                body.Position = new Vector2(pos.X, pos.Y);

                staticCountSphere++;
            }
        }
        else
        {
            // A hull shape with no vertices places nothing, and the method returns before touching
            // any transformation.
            if (collInfo.CollisionHull == null || collInfo.CollisionHull.Length <= 0)
                return;

            foreach (AssetTransformation at in transformations)
            {
                if (at.HasCollision == false)
                    continue;

                Vec2 pos = zone.GetPositionFromRelative(new Vec2(at.RelativePositionWithHeight.X, at.RelativePositionWithHeight.Y));
                Vector2 pos2 = new Vector2(pos.X, pos.Y);

                // The body is created at the world position, then fixtures are attached, then it
                // is made static. The position is assigned once more after that.
                FarseerPhysics.Dynamics.Body staticBody = BodyFactory.CreateBody(farseerWorld, pos2);

                // The count goes up per fixture, not per body. A concave hull split into 3 convex
                // pieces adds 3.
                staticCountConvexHull += CreateAndAttachPolygonFixturesToBody(staticBody,
                    collInfo.CollisionHull, collInfo.IsHullConvex);

                staticBody.BodyType = BodyType.Static;
                staticBody.FixedRotation = true;

                staticBody.Mass = 1;

                staticBody.CollisionCategories = collInfo.IsLow
                    ? CollisionCategories.StaticsLow
                    : CollisionCategories.StaticsHigh;

                staticBody.Position = pos2;
            }
        }
    }

    /// <summary>
    /// Grid version of the static collider rules. Unlike the body path, it applies the
    /// transformation's X/Z scale and, for hulls, its Y rotation. It writes 1 into the cells for
    /// low colliders and 2 for high ones.
    /// </summary>
    public static void ProcessCollisionInformationAsGrid(GridCollision gridCollision, Zone zone, CollisionInformation collInfo, IEnumerable<AssetTransformation> transformations,
        ref int staticCountSphere, ref int staticCountConvexHull)
    {
        if (collInfo.CollisionRadius > 0)
        {
            foreach (AssetTransformation at in transformations)
            {
                if (at.HasCollision == false)
                    continue;

                Vec2 pos = zone.GetPositionFromRelative(new Vec2(at.RelativePositionWithHeight.X, at.RelativePositionWithHeight.Y));
                // The scale takes the X and Z components of the 3D scale. For spheres their
                // Average scales the radius.
                Vec2 obbscale = new Vec2(at.Scale.X, at.Scale.Z);
                float radius = collInfo.CollisionRadius;

                gridCollision.AddGridSphere(pos, obbscale.Average, radius, collInfo.IsLow ? (byte)1 : (byte)2);
            }
        }
        else
        {
            if (collInfo.CollisionHull == null || collInfo.CollisionHull.Length <= 0)
                return;

            foreach (AssetTransformation at in transformations)
            {
                if (at.HasCollision == false)
                    continue;

                Vec2 pos = zone.GetPositionFromRelative(new Vec2(at.RelativePositionWithHeight.X, at.RelativePositionWithHeight.Y));
                // Only the rotation about Y is used, turning the hull in the map plane.
                float rotation = at.Rotation.Y;

                Vec2 obbscale = new Vec2(at.Scale.X, at.Scale.Z);

                gridCollision.AddGridPolygon(pos, rotation, obbscale, collInfo.CollisionHull, collInfo.IsHullConvex, collInfo.IsLow ? (byte)1 : (byte)2);
            }
        }
    }

    /// <summary>
    /// Step 1 builds Farseer bodies unless FarseerIgnoreStaticCollision is set. Step 2 writes the
    /// same collider into the pathfinding grid, using scale and rotation like the collision grid
    /// does.
    /// </summary>
    private void ProcessCollisionInformation(Zone zone, CollisionInformation collInfo,
        IEnumerable<AssetTransformation> transformations, ref int staticCountSphere,
        ref int staticCountConvexHull)
    {
        // step 1 farseer only collisions
        if (balancing.FarseerIgnoreStaticCollision == false)
            ProcessCollisionInformationAsBody(zone, collInfo, transformations,  ref staticCountSphere,
                ref staticCountConvexHull);

        // step 2 pathfinding
        if (gridPathfinding != null)
        {
            if (collInfo.CollisionRadius > 0)
            {
                foreach (AssetTransformation at in transformations)
                {
                    if (at.HasCollision == false)
                        continue;

                    Vec2 pos = zone.GetPositionFromRelative(
                        new Vec2(at.RelativePositionWithHeight.X, at.RelativePositionWithHeight.Y));
                    Vec2 obbscale = new Vec2(at.Scale.X, at.Scale.Z);

                    // The radius is widened by PathfindingGridSphereRadiusAdd before blocking. A
                    // collider radius of 1.5 with an add of 0.5 blocks a circle of radius 2.0,
                    // keeping paths clear of the body's edge.
                    gridPathfinding.SetGridSphere(pos, obbscale.Average, collInfo.CollisionRadius + balancing.PathfindingGridSphereRadiusAdd);
                }
            }
            else
            {
                // This return ends the whole method. It is only reached after step 1 has run, so
                // bodies are unaffected.
                if (collInfo.CollisionHull == null || collInfo.CollisionHull.Length <= 0)
                    return;

                foreach (AssetTransformation at in transformations)
                {
                    if (at.HasCollision == false)
                        continue;

                    Vec2 pos = zone.GetPositionFromRelative(
                        new Vec2(at.RelativePositionWithHeight.X, at.RelativePositionWithHeight.Y));
                    float rotation = at.Rotation.Y;
                    Vec2 obbscale = new Vec2(at.Scale.X, at.Scale.Z);

                    gridPathfinding.SetGridPolygon(pos, rotation, obbscale, collInfo.CollisionHull, collInfo.IsHullConvex);
                }
            }
        }
    }

    /// <summary>
    /// A convex hull becomes one polygon fixture. A concave one is decomposed and gets one fixture
    /// per convex piece. All fixtures have density 1 and share the given userData. The return value
    /// is the number of fixtures attached.
    /// </summary>
    private int CreateAndAttachPolygonFixturesToBody(FarseerPhysics.Dynamics.Body body, Vec2[] hull, bool isConvex, object userData = null)
    {
        int createdPolygons = 0;
        if (isConvex)
        {
            Vertices verts = ConvexHullToVertices(hull);
            FixtureFactory.AttachPolygon(verts, 1f, body, userData: userData);

            createdPolygons++;
        }
        else
        {
            // Throws if both triangulation algorithms fail. The exception reaches LoadContent or
            // SetupEntityBody unhandled.
            List<Vertices> dividedPolys = ConcaveHullToDecomposedVertices(hull);
            foreach (Vertices v in dividedPolys)
            {
                FixtureFactory.AttachPolygon(v, 1f, body, userData: userData);
                createdPolygons++;
            }
        }

        return createdPolygons;
    }

    /// <summary>
    /// Re-enables the body disabled in OnCharacterDies, so the character collides and simulates
    /// again.
    /// </summary>
    private void OnCharacterResurrects(Artemis.Entity entity)
    {
        ACFarseer far = entity.GetComponent<ACFarseer>();
        if (far != null)
        {
            if (log.IsInfoEnabled) log.InfoFormat("enable body of {0}", entity);
            far.Body.Enabled = true;
        }
    }

    /// <summary>
    /// A disabled Farseer body takes no part in the step or in contacts until re-enabled. Entities
    /// without ACFarseer are ignored.
    /// </summary>
    private void OnCharacterDies(Artemis.Entity entity)
    {
        ACFarseer far = entity.GetComponent<ACFarseer>();
        if (far != null)
        {
            if (log.IsInfoEnabled) log.InfoFormat("disable body of {0}", entity);
            far.Body.Enabled = false;
        }
    }

    /// <summary>
    /// self is always the sensor fixture. Map triggers carry a Trigger in their body's UserData,
    /// and ACTrigger sensors carry their entity. Both calls need the other body to hold an entity,
    /// so static map bodies, whose UserData is never set here, never fire leave events.
    /// </summary>
    private void Trigger_OnSeparation(Fixture self, Fixture other)
    {
        Trigger tri = self.Body.UserData as Trigger;
        Artemis.Entity ea = other.Body.UserData as Artemis.Entity;
        Artemis.Entity eb = self.Body.UserData as Artemis.Entity; // used for complex triggers, will be null for simple ones

        if (log.IsDebugEnabled) log.DebugFormat("Trigger_OnSeparation {0} {1} -> {2}", self, other, tri);

        if (tri != null && ea != null)
            TriggerHelper.OnLeave(tri, self, ea);

        if (eb != null && ea != null)
            TriggerHelper.OnLeave(world, eb, self, ea);
    }

    /// <summary>
    /// Same dispatch as Trigger_OnSeparation but for entering. Returning true keeps the contact; in
    /// Farseer, returning false from OnCollision would cancel it.
    /// </summary>
    private bool Trigger_OnCollision(Fixture self, Fixture other, Contact contact)
    {
        Trigger tri = self.Body.UserData as Trigger;
        Artemis.Entity ea = other.Body.UserData as Artemis.Entity;
        Artemis.Entity eb = self.Body.UserData as Artemis.Entity; // used for complex triggers, will be null for simple ones

        if (log.IsDebugEnabled) log.DebugFormat("Trigger_OnCollision {0} {1} {2} -> {3}", self, other, contact, tri);

		if (tri != null && ea != null)
    	    TriggerHelper.OnEnter(tri, self, ea);

        if (eb != null && ea != null)
            TriggerHelper.OnEnter(world, eb, self, ea);

		return true;
    }

    /// <summary>
    /// Copies the points in order with no convexity check. ConcaveHullToDecomposedVertices relies
    /// on this to turn a concave hull into its input polygon.
    /// </summary>
    public static Vertices ConvexHullToVertices(Vec2[] convexHull)
    {
        Vertices vertices = new Vertices();

        foreach (Vec2 v in convexHull)
        {
            vertices.Add(new Vector2(v.X, v.Y));
        }

        return vertices;
    }

    /// <summary>
    /// Tries Delaunay first and falls back to ear clipping. Exceptions from the first try are
    /// swallowed, and only a failure of both is reported by the exception at the end.
    /// </summary>
    public static List<Vertices> ConcaveHullToDecomposedVertices(Vec2[] hull)
    {
        Vertices vertices = ConvexHullToVertices(hull);

        try
        {
            return Triangulate.ConvexPartition(vertices, FarseerPhysics.Common.Decomposition.TriangulationAlgorithm.Delauny);
        }
        catch
        { }

        try
        {
            // try another
            return Triangulate.ConvexPartition(vertices, FarseerPhysics.Common.Decomposition.TriangulationAlgorithm.Earclip);
        }
        catch
        { }

        throw new System.Exception("ASFarseer: all triangulation algorithms failed");
    }

    /// <summary>
    /// Removes exactly the three handlers added in LoadContent. The EventBus listeners are not
    /// touched here.
    /// </summary>
    public override void UnloadContent()
    {
        entityWorld.EntityManager.RemovedComponentEvent -= EntityManager_RemovedComponentEvent;
		entityWorld.EntityManager.AddedComponentEvent -= EntityManager_AddedComponentEvent;
        entityWorld.SystemManager.GetSystem<ASSpatialIndex>().EvNotifyPositionChange -= ASFarseer_EvNotifyPositionChange;
    }

	/// <summary>
	/// Spectators move straight to the target. All others sweep a sphere of their radius from the
	/// current position to the target and stop at the hit position. Their own body is excluded from
	/// the cast.
	/// </summary>
	public void MoveSphereBodyWithCollision(Artemis.Entity e, ACFarseer far, Vec2 move, Category collisionCategory)
	{
		if (e == null || far == null)
        	return;

		// The start comes from PositionHelper, not far.Position, and the result is written to
		// far.Position.
		Vec2 posStart = PositionHelper.GetPosition(e);
		Vec2 posEnd = posStart + move;

		// spectator das alles gehört und disabled ist
		if (e.GetComponent<ACSpectator>() == null)
		{
			FarseerHelper.RayCastHitInfo hitInfo = new FarseerHelper.RayCastHitInfo();
			bool hit = SphereCast(VisibilityHelper.GetDimension(e), posStart, posEnd, far.Radius, e, collisionCategory, ref hitInfo);
			
			Vec2 newPos = posEnd;
			
			if(hit)
				newPos = hitInfo.Position;

            far.Position = newPos;
		}
		else
        {
			far.Position = posEnd;
        }
	}

    /// <summary>
    /// The order matters. The free-spot search runs before the body exists, so the overlap query
    /// cannot find the entity's own body. The body must exist before Position, Velocity, the ignore
    /// link and the extra hitboxes are set, since all of them use far.Body.
    /// </summary>
    private void SetupEntityBody(Artemis.Entity entity, ACFarseer far)
    {
        // A square of side twice the initial radius, centred on the initial position. Only its
        // broadphase overlap is tested, not the exact shapes.
        AABB aabb = new AABB(new Vector2(far.InitialPosition.X, far.InitialPosition.Y),far.InitialRadius * 2, far.InitialRadius * 2);
        // im initial state keine statics für dynamics hernehmen, wenn statics überladen sind positionieren wir die Entity in einen freien Bereich
        if (far.IsStatic == false && (farseerWorld.QueryAABB(ref aabb).Count > 0))
        {
            log.Info("add random displacement to dynamics");

            int dimension = VisibilityHelper.GetDimension(entity);
            // The search widens around the initial position up to
            // DYNAMIC_PHYSIC_NON_SUICIDE_RANGE. If it finds nothing, the entity keeps its
            // overlapping initial position.
            Vec2? newpos = PositionHelper.TryToFindEmptyPositionIncreasingRadius(far.InitialPosition, far.InitialRadius, DYNAMIC_PHYSIC_NON_SUICIDE_RANGE, 10, this, CollisionCategories.CharacterCollidesWithHard, dimension);
            if (newpos != null)
                far.InitialPosition = newpos.Value;
        }

        if (far.InitialPolygon != null && far.InitialPolygon.Length > 0)
        {
            far.Body = BodyFactory.CreateBody(farseerWorld);
            // The polygon is always treated as concave, so even a convex polygon goes through
            // decomposition.
            CreateAndAttachPolygonFixturesToBody(far.Body, far.InitialPolygon, isConvex: false);
            // InitialRadius is overwritten with the farthest vertex distance. For vertices (3,4)
            // and (1,0), the radius becomes 5.
            far.InitialRadius = CalculateHullRadius(far.InitialPolygon);
        }
        else
        {
            far.Body = BodyFactory.CreateCircle(farseerWorld, far.InitialRadius, 1);
        }
        far.Body.BodyType = far.IsStatic? BodyType.Static : BodyType.Dynamic;
        far.Body.FixedRotation = true;
        far.Body.Mass = far.InitialMass;
        far.Body.UserData = entity;
        far.Position = SanitizeFloat(far.InitialPosition);  // fixVector2 for bad farseer values
        far.Velocity = SanitizeFloat(far.InitialVelocity);
        far.Body.CollisionCategories = far.CollisionCategory;
        far.Body.CollidesWith = far.CollidesWithCategory;

        far.Body.OnCollision += (fixtureSelf, fixtureOther, contact) =>
        {
            // Each contact is stored with the world tick it happened at. Other systems can read it
            // from the component.
            far.AddCollision(world.TicksSinceLastRestart, contact);
            return true; // return true to ignore always kinematic responses on client
        };

        // If no entity has the stored unique id, the lookup yields nothing and
        // SetInitialIgnoreCollision returns at its null check.
        Artemis.Entity igEntity = entityWorld.EntityManager.GetEntityByUniqueId(far.InitialIgnoreCollisionWithEntity);
        SetInitialIgnoreCollision(entity, igEntity);

        SetupAdditionalHitBoxes(entity, far);
    }

    /// <summary>
    /// Measures from the polygon's local origin, not its centroid. A polygon off to one side
    /// therefore gets a radius larger than its own extent.
    /// </summary>
    private float CalculateHullRadius(Vec2[] polygon)
    {
        float r = 0;
        foreach (Vec2 v in polygon)
        {
            r = Mathf.Max(r, v.Magnitude);
        }
        return r;
    }

    /// <summary>
    /// Circles keep their local offset. Polygons are always attached as one convex fixture without
    /// decomposition. Any other shape type throws.
    /// </summary>
    private Fixture AttachFixtureFromShape(FarseerPhysics.Dynamics.Body body, Shape shape)
    {
        if (shape is ShapeCircle)
        {
            ShapeCircle circleShape = shape as ShapeCircle;

            return FixtureFactory.AttachCircle(circleShape.Radius, 1, body, circleShape.Position);
        }

        if (shape is ShapePolygon)
        {
            return FixtureFactory.AttachPolygon(ConvexHullToVertices((shape as ShapePolygon).Polygon), 1, body);
        }
        throw new System.Exception("invalid shape: " + shape);
    }

    /// <summary>
    /// Displacements[i] is paired with Radiuss[i], and entries beyond the shorter list are ignored.
    /// For example, 3 displacements and 2 radii give 2 circle fixtures. Each fixture gets the
    /// hitbox's own categories and the entity as UserData, so it can trigger and be queried apart
    /// from the main shape.
    /// </summary>
    private void SetupAdditionalHitBoxes(Artemis.Entity entity, ACFarseer far)
    {
        ACHitbox hit = entity.GetComponent<ACHitbox>();
        if (hit != null)
        {
            for (int i = 0; i < Mathf.Min(hit.Displacements.Count, hit.Radiuss.Count); i++)
            {
                Vector2 displacement = new Vector2(hit.Displacements[i].X, hit.Displacements[i].Y);
                Fixture f = FixtureFactory.AttachCircle(hit.Radiuss[i], 1, far.Body, displacement, userData: entity);
                f.CollisionCategories = hit.CollisionCategory;
                f.CollidesWith = hit.CollidesWith;
            }
        }
    }

    /// <summary>
    /// Handles every component type that touches physics. A new ACFarseer without a body gets one.
    /// An ACHitbox on an entity that already has ACFarseer adds fixtures. A new ACTrigger gets a
    /// sensor. An ACSpectator toggles the body.
    /// </summary>
    private void EntityManager_AddedComponentEvent(Artemis.Entity entity, Artemis.Interface.IComponent component)
    {
        if (log.IsDebugEnabled)
            log.DebugFormat("add component {0} from {1}", component, entity);

        ACFarseer far = component as ACFarseer;
        if (far != null && far.Body == null)
        {
            SetupEntityBody(entity, far);
            UpdateSpectatorSettings(entity, false);

            // Sets the grid-resolution baseline to the spawn position, so the first
            // ProcessEntitiesGrid pass does not treat the jump from the old value as movement.
            far.PositionAfterLastResolveStatic = far.Position;
        }

        // Runs for every added ACFarseer, even one that arrived with a body. Only static hard
        // colliders actually change the patch layer.
        if (far != null)
            PatchPathfindingPatchGridForEntity(entity, far, true, far.Position);

        if (component is ACHitbox && entity.HasComponent<ACFarseer>())
        {
            SetupAdditionalHitBoxes(entity, entity.GetComponent<ACFarseer>());
            UpdateSpectatorSettings(entity, false);
        }

        ACTrigger tri = component as ACTrigger;
        if (tri != null && tri.Body == null)
        {
            SetupTrigger(entity, tri);
            UpdateSpectatorSettings(entity, false);
        }

        // activate/deactivate farseer
        if (component is ACSpectator)
        {
            UpdateSpectatorSettings(entity, false);
        }
    }

    /// <summary>
    /// A circle sensor with the trigger categories. Its UserData is the entity, so the shared
    /// trigger handlers take the entity branch and pass the world.
    /// </summary>
    private void SetupTrigger(Artemis.Entity entity, ACTrigger tri)
    {
        FarseerPhysics.Dynamics.Body body = BodyFactory.CreateCircle(farseerWorld, tri.Radius, 1);
        body.BodyType = BodyType.Static;
            
        body.Mass = 1;
        body.CollisionCategories = CollisionCategories.TriggerCategory;
        body.CollidesWith = CollisionCategories.TriggerCollidesWith;

        body.Position = new Vector2(tri.InitialPosition.X, tri.InitialPosition.Y);

        body.UserData = entity;

        if (log.IsDebugEnabled) log.DebugFormat("setup trigger {0}", tri);

        body.IsSensor = true;
        body.OnCollision += Trigger_OnCollision;
        body.OnSeparation += Trigger_OnSeparation;
        
        tri.Body = body;
    }

    /// <summary>
    /// Mirrors EntityManager_AddedComponentEvent. It disposes bodies, takes static blockers out of
    /// the patch layer and re-enables bodies when ACSpectator goes away.
    /// </summary>
    private void EntityManager_RemovedComponentEvent(Artemis.Entity entity, Artemis.Interface.IComponent component)
    {
        if (log.IsDebugEnabled)
            log.DebugFormat("remove component {0} from {1}", component, entity);

        ACFarseer far = component as ACFarseer;
        // The position is read before the body is disposed and cleared, so the removal patch uses
        // the last known position of the blocker.
        Vec2 lastPosition = far != null ? far.Position : Vec2.Zero;
        if (far != null && far.Body != null)
        {
            far.Body.Dispose();
            far.Body = null;
        }

        if (far != null)
            PatchPathfindingPatchGridForEntity(entity, far, false, lastPosition);

        ACTrigger tri = component as ACTrigger;
        if (tri != null && tri.Body != null)
        {
            if (tri.Body != null) tri.Body.Dispose();
            tri.Body = null;

            // bodies are not disabled anymore. no need to execute this. but it wont hurt.
            UpdateSpectatorSettings(entity, false);
        }

        // activate/deactivate farseer
        if (component is ACSpectator)
        {
            // forceSpectatorOff makes the body enabled whatever HasComponent reports for the
            // spectator component during removal.
            UpdateSpectatorSettings(entity, true);
        }
    }

    /// <summary>
    /// Keeps Body.Enabled equal to "not spectated". It only writes when the value differs. Entities
    /// without ACFarseer are left alone, and far.Body must already exist.
    /// </summary>
    private void UpdateSpectatorSettings(Artemis.Entity entity, bool forceSpectatorOff)
    {
        if (entity == null)
            return;

        // enable/disable physic
        var isSpectated = entity.HasComponent<ACSpectator>();

        if (forceSpectatorOff)
            isSpectated = false;

        ACFarseer far = entity.GetComponent<ACFarseer>();
        if (far == null)
            return;
                
        // no need to do this as spectators are not phantoms anymore. but it wont affect anything
        if (far.Body.Enabled != isSpectated) 
            far.Body.Enabled = !isSpectated;
    }

    /// <summary>
    /// World stats are logged before the step when debug is on. The world reference is refreshed
    /// for use by the step and the callbacks.
    /// </summary>
    protected override void Begin()
    {
        if (log.IsDebugEnabled)
        {
            log.DebugFormat("ProxyCount: {0}", farseerWorld.ProxyCount);
            log.DebugFormat("BodyCount: {0}", farseerWorld.BodyList.Count);
            log.DebugFormat("ContactCount: {0}", farseerWorld.ContactList.Count);
            log.DebugFormat("ControllerCount: {0}", farseerWorld.ControllerList.Count);
            log.DebugFormat("JointCount: {0}", farseerWorld.JointList.Count);
        }

        profiler.Begin();

        world = BlackBoard.GetWorld();
    }

    /// <summary>
    /// Each Farseer timing counter is divided by 10000 before being logged with an ms label.
    /// </summary>
    protected override void End()
    {
        profiler.End();

        if (log.IsDebugEnabled)
        {
            log.DebugFormat("AddRemoveTime: {0:0.0} ms", (farseerWorld.AddRemoveTime / 10000f));
            log.DebugFormat("ContactsUpdateTime: {0:0.0} ms", (farseerWorld.ContactsUpdateTime / 10000f));
            log.DebugFormat("ContinuousPhysicsTime: {0:0.0} ms", (farseerWorld.ContinuousPhysicsTime / 10000f));
            log.DebugFormat("ControllersUpdateTime: {0:0.0} ms", (farseerWorld.ControllersUpdateTime / 10000f));
            log.DebugFormat("NewContactsTime: {0:0.0} ms", (farseerWorld.NewContactsTime / 10000f));
            log.DebugFormat("SolveUpdateTime: {0:0.0} ms", (farseerWorld.SolveUpdateTime / 10000f));
            log.DebugFormat("UpdateTime: {0:0.0} ms", (farseerWorld.UpdateTime / 10000f));
        }

    }

    /// <summary>
    /// Only static bodies whose CollisionCategory shares a bit with CharacterCollidesWithHard block
    /// pathing. A polygon is written unrotated and unscaled, as non-convex. Otherwise a circle of
    /// far.Radius is written, but only if InitialRadius is above 0. The trailing true selects the
    /// patch layer, which RebuildPathfindingPatchGrid clears.
    /// </summary>
    private void PatchPathfindingPatchGridForEntity(Artemis.Entity e, ACFarseer far, bool isAdd, Vec2 pos)
    {
        if (gridPathfinding == null)
            return;

        // Blocked adds a dynamic static blocker to the patch layer, and -Blocked takes it away
        // again. Adding and removing must use the same shape and position, or stale cells are left
        // behind.
        int val = isAdd ? GridPathfinding.Blocked : -GridPathfinding.Blocked;

        if (far.IsStatic && (far.CollisionCategory & CollisionCategories.CharacterCollidesWithHard) > 0)
        {
            if (far.InitialPolygon != null && far.InitialPolygon.Length > 0)
            {
                if (log.IsDebugEnabled) log.DebugFormat("{1} polygon {0} at {2}", e, isAdd ? "add" : "remove", pos);

                gridPathfinding.SetGridPolygon(pos, 0, Vec2.One, far.InitialPolygon, false, val, true);
            }
            else
            {
                if (far.InitialRadius > 0)
                {
                    if (log.IsDebugEnabled) log.DebugFormat("{1} sphere {0} at {2}", e, isAdd ? "add" : "remove", pos);
                    gridPathfinding.SetGridSphere(pos, 1, far.Radius, val, true);
                }
            }

        }
    }

    /// <summary>
    /// SetGrid(0, true) wipes the patch layer before every ACFarseer entity is added back at its
    /// current position. It is only called at the end of LoadContent.
    /// </summary>
    private void RebuildPathfindingPatchGrid()
    {
        profilerPathfinding.Begin();
        if (gridPathfinding != null)
        {
            gridPathfinding.SetGrid(0, true);

            if(log.IsInfoEnabled) log.Info("rebuilding pathfinding patch layer");

            foreach (Artemis.Entity e in entityWorld.EntityManager.GetEntities(Aspect.One(typeof(ACFarseer))))
            {
                ACFarseer far = e.GetComponent<ACFarseer>();
                PatchPathfindingPatchGridForEntity(e, far, true, far.Position);
            }
        }
        profilerPathfinding.End();
    }

    /// <summary>
    /// The Farseer step runs first, so the grid correction works on positions the simulation has
    /// just produced.
    /// </summary>
    protected override void ProcessEntities(IDictionary<int, Artemis.Entity> entities)
    {
        ProcessEntitiesFarseer();
        ProcessEntitiesGrid(entities);
    }

    /// <summary>
    /// Only non-static, non-spectator characters with ACFarseer are corrected, and only when they
    /// have moved since their last resolution. The move is replayed in sub-steps through the
    /// collision grid, and the entity ends on a collision-free spot where one was found.
    /// </summary>
    private void ProcessEntitiesGrid(IDictionary<int, Artemis.Entity> entities)
    {
        // handle movement with grid

        byte checkMask = 1;

        profilerGrid.Begin();
        
        if (gridCollision != null)
        {
            foreach (Artemis.Entity e in entities.Values)
            {
                ACFarseer far = e.GetComponent<ACFarseer>();

                if ((far == null) || far.IsStatic || (e.GetComponent<ACCharacter>() == null) || (e.GetComponent<ACSpectator>() != null))
                    continue;

                // Covers everything that moved the entity since the last pass: the Farseer step as
                // well as direct writes such as pathing or MoveSphereBodyWithCollision.
                Vec2 displacementPositionChange = far.Position - far.PositionAfterLastResolveStatic; // change by pathfinding
                if (displacementPositionChange.SqMagnitude <= 0)
                    continue;


                // The box is built around the last resolved position, with a size scaled from the
                // radius by FarseerStaticCollisionBoxFactor. The check mask 1 used below is the
                // same value ProcessCollisionInformationAsGrid writes for low colliders.
                Rect2 rect = new Rect2(far.PositionAfterLastResolveStatic, Vec2.One * far.Radius * balancing.FarseerStaticCollisionBoxFactor);

                // add a little tumble movement before collison detection
                Vec2 point = displacementPositionChange.Scale(-1,-1);

                // The reversed displacement, point, is handed to ResolveCollision on every
                // sub-step. This flag is overwritten on each sub-step, so after the loop it holds
                // only the last sub-step's result.
                bool hasResolvedCollision = false;

                // move collider parts of displacement -- more precise detection
                int checkParts = Mathf.Min(Mathf.CeilToInt(displacementPositionChange.Magnitude / gridCollision.CellSizeMax * 4f), balancing.FarseerStaticCollisionMaxResolveSteps);
                // Example: a move of length 2.5 with CellSizeMax 1 gives ceil(2.5 / 1 * 4) = 10
                // parts, capped by FarseerStaticCollisionMaxResolveSteps, so each part moves the
                // box by a tenth of the displacement.
                Vec2 displacementPerParts = displacementPositionChange / (float)checkParts;

                for (int i = 0; i < checkParts; i++)
                {
                    rect.Center = rect.Center + displacementPerParts;

                    // The returned push-out is applied at once, so later sub-steps continue from
                    // the corrected box and not from the raw path.
                    Vec2 displacement = gridCollision.ResolveCollision(rect, checkMask, point, false, out hasResolvedCollision);
                    rect.Center = rect.Center + displacement;

                    // Sub-steps without collision record the box centre as the latest known free
                    // position. It stays valid across frames until overwritten.
                    if (!hasResolvedCollision)
                    {
                        far.LastPositionWithoutCollision = rect.Center;
                        far.IsLastPositionWithoutCollisionValid = true;
                    }
                }

                // The final position is only changed when the last sub-step collided. Otherwise
                // far.Position is kept as the simulation left it.
                if (hasResolvedCollision)
                {
                    // The pushed-out box is accepted if it is fully clear. If not, the entity
                    // falls back to its last free position, or keeps its current position if none
                    // was ever recorded.
                    if (!gridCollision.HasCollisionDetailed(rect, checkMask))
                    {
                        far.Position = rect.Center;
                    }
                    else
                    {
                        if (far.IsLastPositionWithoutCollisionValid)
                            far.Position = far.LastPositionWithoutCollision;
                    }
                }

                // The baseline is updated even when nothing collided, so the next frame measures
                // only new movement.
                far.PositionAfterLastResolveStatic = far.Position;
            }
        }

        profilerGrid.End();
    }

    private void ProcessEntitiesFarseer()
    {
        // handle movement with farseer
        profilerSimulation.Begin();
        // Advances the simulation by the frame's clock delta. Contacts raised in the step call the
        // trigger handlers and the collision lambdas.
        farseerWorld.Step(world.Clock.Delta);
        profilerSimulation.End();
    }

    /// <summary>
    /// At debug level, logs the command and entity, then each of its components on its own line.
    /// </summary>
    private void Log(string command, Artemis.Entity entity)
    {
        if (log.IsDebugEnabled)
        {
            log.Debug(string.Format("{0} {1}", command, entity));

            foreach (Artemis.Interface.IComponent c in entity.Components)
            {
                log.Debug(string.Format(" {0}", c));
            }
        }
    }

    /// <summary>
    /// only checks static grid
    /// </summary>
    public bool IsSphereFreeInStaticGrid(Vec2 pos, float radius)
    {
        // With no collision grid, every sphere counts as free in the static part.
        if (gridCollision == null)
            return true;

        // Uses the same box sizing and mask 1 as ProcessEntitiesGrid, so a position reported free
        // here is one the grid correction would leave alone.
        return !gridCollision.HasCollisionDetailed(new Rect2(pos, Vec2.One * radius * balancing.FarseerStaticCollisionBoxFactor), 1);
    }
	
	/// <summary>
    /// only checks static grid
    /// </summary>
    public bool IsPositionInsideGrid(Vec2 pos)
    {
        // With no collision grid, every position counts as inside.
        if (gridCollision == null)
            return true;

        return gridCollision.IsInsideGrid(pos);
    }

    public const float DYNAMIC_PHYSIC_NON_SUICIDE_RANGE = 10f;
    public const float INSANE_POSITION_FALLBACK_X = 300f;
    public const float INSANE_POSITION_FALLBACK_Y = 300f;

    public float MoveAwayOthersAdditionalDistance = 0.01f;

    /// <summary>
    /// Query around a kinematic location but ignore itself.
    /// Result includes kinematic bodies and polygons, full shape query not only Aabb, slow and precise
    /// </summary>
    /// <param name="pos">position to query around</param>
    /// <param name="radius">radius</param>
    /// <param name="dimension">dimension for query</param>
    /// <param name="ignoreEntity">an entity to ignore (normally a subject query)</param>
    public IEnumerable<Artemis.Entity> Query(Vec2 pos, float radius, int dimension, Artemis.Entity ignoreEntity = null)
    {
        Vector2 center = new Vector2(pos.X, pos.Y);
        // Each entity is yielded at most once. An entity is judged by the first of its fixtures
        // the broadphase returns, because it is recorded before its shape test.
        HashSet<Artemis.Entity> entities = new HashSet<Artemis.Entity>();

        AABB aabb = new AABB(new Vector2(pos.X, pos.Y), radius * 2, radius * 2);
        // Broadphase query on the square around the circle. Static map bodies come back too but
        // are dropped because their UserData is not an entity.
        List<Fixture> fixtures = farseerWorld.QueryAABB(ref aabb);

        // iterate
        foreach (Fixture f in fixtures)
        {
            Artemis.Entity e = f.Body.UserData as Artemis.Entity;

            if (e == null)
                continue;

            if (entities.Contains(e))
                continue;

            if (e == ignoreEntity)
                continue;

            entities.Add(e);

            // "real" shape query
            Transform transform;
            f.Body.GetTransform(out transform);

            // further query
            AABB faabb = new AABB();
            // The fixture's world AABB is computed from the body transform. Multi-child shapes
            // only give the first child here, hence the warning.
            f.Shape.ComputeAABB(ref faabb, ref transform, 0);

            if (log.IsWarnEnabled && f.Shape.ChildCount > 1)
                log.WarnFormat("query does not support multipart shapes in a fixture at entity {0}", e);

            Vector2 fc = faabb.Center;
            // The fixture is approximated by a circle through its AABB corners. For extents (3,4),
            // the radius is 5.
            float fr = (float)System.Math.Sqrt(faabb.Extents.X * faabb.Extents.X + faabb.Extents.Y * faabb.Extents.Y);

            // is relevant and only it if is inside requested circle
            if (
                FarseerHelper.IsSphereOverlappingSphere(ref fc, fr, ref center, radius) &&
                VisibilityHelper.IsDimensionalMatch(dimension, e)
                )
            {
                // Results are produced lazily. Callers like IsPositionSphereEmpty that use Any()
                // stop at the first match.
                yield return e;
            }
        }
    }

    /// <summary>
    /// return true if a target was hit within a timeout
    /// as we want to get the last position of the cast before hitting a collision we do multiple steps
    /// </summary>
    /// <returns>return true if a target was hit within a timeout</returns>
    public bool SphereCast(int dimension, Vec2 start, Vec2 end, float radius, Artemis.Entity ignoreEntity, Category collidesWith, ref FarseerHelper.RayCastHitInfo hitInfo)
    {
        ACFarseer far = null;
        if (ignoreEntity != null)
            far = ignoreEntity.GetComponent<ACFarseer>();

        // The ignored entity's body, if it has one, is excluded. The grid may be null, and the
        // helper then works with the physics world alone. SphereCastRaySteps sets how finely the
        // path is sampled.
        return FarseerHelper.SphereCastTillCollision(dimension,farseerWorld, gridCollision, start, end, radius, far != null? far.Body : null, collidesWith, balancing.SphereCastRaySteps, ref hitInfo);
    }

    /// <summary>
    /// Raycast a complete ray from start to end while returning the first hit
    /// test bodys and grids, with dimension check
    /// use SphereCast if the spatial results means something for you. Means if you want to hit the first thing a ray hits the RayCast is the right function for you.
    /// </summary>
    /// <param name="dimension">dimension the raycast is performed in</param>
    /// <param name="start">p1 - start of the raycast</param>
    /// <param name="end">p2 - end of the raycast</param>
    /// <param name="ignoreEntity">entity that is ignored by the raycast, even if contained inside the list</param>
    /// <param name="collidesWith">farseer collision category to affect</param>
    /// <param name="hitInfo">the computed infos, if return true we have some info to rely on (a.k.a the values are useless if no collision is returned)</param>
    /// <returns>true if a collision was found</returns>
    public bool RayCast(int dimension, Vec2 start, Vec2 end, Artemis.Entity ignoreEntity, Category collidesWith, ref FarseerHelper.RayCastHitInfo hitInfo, bool ignoreFarseerCollision = false, bool ignoreGridCollision = false)
    {
        ACFarseer far = null;
        if (ignoreEntity != null)
            far = ignoreEntity.GetComponent<ACFarseer>();

        // The two ignore flags let callers leave out the physics bodies or the collision grid. The
        // hit data is only filled when true is returned.
        return FarseerHelper.RayCastTillCollision(dimension,farseerWorld, gridCollision, start, end, far != null? far.Body : null, collidesWith, ref hitInfo, ignoreFarseerCollision, ignoreGridCollision);
    }

    /// <summary>
    /// Raycast a complete ray from start to end while returning the first hit
    /// test bodys and grids, with dimension check
    /// this is optimized for TraceTargsAI - don't use it elsewhere
    /// </summary>
    /// <param name="dimension">dimension the raycast is performed in</param>
    /// <param name="start">p1 - start of the raycast</param>
    /// <param name="end">p2 - end of the raycast</param>
    /// <param name="ignoreEntity">entity that is ignored by the raycast, even if contained inside the list</param>
    /// <param name="collidesWith">farseer collision category to affect</param>
    /// <returns>true if a collision was found</returns>
    public Vec2? RayCast(int dimension, Vec2 start, Vec2 end, Artemis.Entity ignoreEntity, Category collidesWith)
    {
        ACFarseer far = null;
        if (ignoreEntity != null)
            far = ignoreEntity.GetComponent<ACFarseer>();

        // This overload returns the hit point directly, or null when nothing was hit.
        return FarseerHelper.RayCastTillCollision(dimension, farseerWorld, gridCollision, start, end, far != null ? far.Body : null, collidesWith);
    }

    /// <summary>
    /// Both entities must have ACFarseer with a body. If either body is missing the link is not
    /// made, and only a warning is logged.
    /// </summary>
    public void SetInitialIgnoreCollision(Artemis.Entity entity, Artemis.Entity newInitialIgnoreCollision)
    {
        if (entity == null || newInitialIgnoreCollision == null)
            return;

        ACFarseer farA = entity.GetComponent<ACFarseer>();

        if (farA != null && newInitialIgnoreCollision != null)
        {
            ACFarseer farB = newInitialIgnoreCollision.GetComponent<ACFarseer>();

            if (farB != null)
            {
                if (farA.Body != null && farB.Body != null)
                {
                    farA.Body.IgnoreCollisionWith(farB.Body);
                }
                else
                {
                    log.WarnFormat("could not establish collision ignore link because one body was null, body={0} ignoreBody={1}", farA.Body, farB.Body);
                }
            }
        }
    }

    /// <summary>
    /// Gives direct access to the Farseer world so callers can inspect bodies and contacts.
    /// </summary>
    public World GetPhysicsWorldForTesting()
    {
        return farseerWorld;
    }

    /// <summary>
    /// The cheapest test runs first. Positions outside the grid fail, then the static grid is
    /// checked, and only then are dynamic bodies queried in the given dimension, ignoring
    /// ignoreEntity.
    /// </summary>
    public bool IsPositionSphereEmpty(Vec2 pos, float requiredSpaceRadius, Artemis.Entity ignoreEntity, Category collisionCategoryFlags, int dimension)
    {
        if (!IsPositionInsideGrid(pos))
            return false;

        if (IsSphereFreeInStaticGrid(pos, requiredSpaceRadius))
        {
            if (!Query(pos, requiredSpaceRadius, dimension, ignoreEntity).Any())
                return true;
        }

        return false;
    }

    /// <summary>
    /// The pathfinding grid is preferred. Since LoadContent always builds it, the collision grid
    /// fallback and the null result only apply before LoadContent has run. A null path is logged as
    /// 0 steps.
    /// </summary>
    public List<Vec2> AStarSearch(Vec2 from, Vec2 to)
    {
        if (gridPathfinding != null)
        {
            var path = gridPathfinding.AStarSearch(from, to);

            if (log.IsInfoEnabled) log.InfoFormat("found path from {0} to {1} with {2} steps", from, to, path != null ? path.Count : 0);

            return path;
        }
		if (gridCollision != null)
		{
			var path = gridCollision.AStarSearch(from, to);
			
            if (log.IsInfoEnabled) log.InfoFormat("found path from {0} to {1} with {2} steps", from, to, path != null ? path.Count : 0);
			
			return path;
		}
        if (log.IsErrorEnabled) log.ErrorFormat("pathfinding request without collision grid: {0} -> {1}", from, to);


        return null;
    }

    
}
