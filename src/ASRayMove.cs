/*
 * Each frame, this system advances each ray entity by its velocity, clamps it to its range from
 * the start point, and casts a physics ray over the step to find the first hit. A hit stops the
 * ray at the hit point and records the hit entity. When the centre cast misses, rays with a width
 * get two extra casts along their edges.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
public class ASRayMove : EntityProcessingSystem {
    private static readonly ILog log = LogManager.GetLogger(typeof(ASRayMove));

    private SelleMex.Data.WorldRuntime world;
    private ASFarseer farseer;

    private Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler(1, "ASRayMove", BlackBoardExtension.GetTracking(EntitySystem.BlackBoard));

    public ASRayMove() : base(Aspect.All(typeof(ACRay))) {
    }

    public override void LoadContent() {
        if (log.IsDebugEnabled) log.Debug("ASRayMove");
        world = BlackBoard.GetWorld();
        farseer = entityWorld.SystemManager.GetSystem<ASFarseer>();
    }

    protected override void Begin() {
        profiler.Begin();
    }

    protected override void End() {
        profiler.End();
    }

    public override void Process(Entity entity) {
        var ray = entity.GetComponent<ACRay>();
        var dim = SelleMex.Game.Helpers.VisibilityHelper.GetDimension(entity);
        var dt = world.Clock.Delta;
        var deltaP = ray.Velocity * dt;
        var nextP = ray.Position + deltaP;
        // Keeps the ray within Range of Start along the velocity direction. With Start (0,0),
        // Position (9,0), velocity (5,0) and dt 1, nextP (14,0) is 14 away, so it becomes (10,0).
        if (ray.Start.DistTo(nextP) > ray.Range) {
            nextP = ray.Start + ray.Velocity.NormalizeOrZero * ray.Range;
        }

        // The entity named by InitialIgnoreCollisionWithEntityUniqueId is excluded from every cast
        // below.
        var ignoreEntity = entityWorld.EntityManager.GetEntityByUniqueId(ray.InitialIgnoreCollisionWithEntityUniqueId);

        // The old position is kept because ray.Position is overwritten before the edge casts,
        // which must cover the same step.
        var oldP = ray.Position;
        var hitInfo = new SelleMex.Game.Helpers.FarseerHelper.RayCastHitInfo();
        var hasHit = farseer.RayCast(dim, ray.Position, nextP, ignoreEntity, ray.CollidesWith, ref hitInfo);
        if (hasHit) {
            ray.Position = hitInfo.Position;
            ray.HasCollisionWithEntity = hitInfo.Entity;
            ray.HasCollision = true;
        } else {
            ray.Position = nextP;
            ray.HasCollision = false;
        }

        // Try line width if there was no collision on the center
        if (ray.Width > 0.0f && !hasHit) {
            // Each edge is offset by half the width, perpendicular to velocity, so Width 2 shifts
            // each edge cast by 1. The first edge that hits wins.
            var widthOff = ray.Velocity.Perpendicular.NormalizeOrZero * ray.Width / 2.0f;
            hasHit = farseer.RayCast(dim, oldP + widthOff, nextP + widthOff, ignoreEntity, ray.CollidesWith, ref hitInfo);
            if (hasHit) {
                ray.Position = hitInfo.Position;
                ray.HasCollisionWithEntity = hitInfo.Entity;
                ray.HasCollision = true;
            }
            else {
                hasHit = farseer.RayCast(dim, oldP - widthOff, nextP - widthOff, ignoreEntity, ray.CollidesWith, ref hitInfo);
                if (hasHit) {
                    ray.Position = hitInfo.Position;
                    ray.HasCollisionWithEntity = hitInfo.Entity;
                    ray.HasCollision = true;
                }
            }
        }
    }
}
