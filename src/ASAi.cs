using System;
using System.Collections.Generic;
using Artemis.Attributes;
using Artemis.Manager;
using Assets.Code.Common;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Item;
using SelleMex.Data.Map;
using SelleMex.Data.Skill;
using SelleMex.Game.Helpers;
using SelleMex.Utils;

[ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous, GameLoopType = GameLoopType.Update, Layer = 0)]
public class ASAi : GameTimeIntervalEntityProcessingSystem
{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ASAi));

    /// <summary>
    /// profiling
    /// </summary>
    private Profiler profiler = new Profiler(1, "ASAi", Artemis.System.EntitySystem.BlackBoard.GetTracking());

    /// <summary>
    /// profiling
    /// </summary>
    private Profiler profilerCast = new Profiler(2, "ASAi_Cast", Artemis.System.EntitySystem.BlackBoard.GetTracking());

    /// <summary>
    /// profiling
    /// </summary>
    private Profiler profilerMove = new Profiler(2, "ASAi_Move", Artemis.System.EntitySystem.BlackBoard.GetTracking());

    private float MoveInRangeTolerance = 0.1f;

    private float CastInRangeTolerance = 1f;

    private WorldRuntime world;

    private Balancing balancing;

    private ASItems items;

    private Map map;

    private ASCharacterCast asCast;

    private ASFarseer asFarseer;

    private ASWatcherNearby asWatcherNearby;

    public ASAi()
        : base(0.1, Artemis.Aspect.All(typeof(ACCharacter), typeof(ACMovementDirectional), typeof(ACAiControlled)))
    {
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled)
        {
            log.Debug("ASAi");
        }

        items = entityWorld.SystemManager.GetSystem<ASItems>();
    }

    protected override void Begin()
    {
        profiler.Begin();

        world = Artemis.System.EntitySystem.BlackBoard.GetWorld();
        map = Artemis.System.EntitySystem.BlackBoard.GetMap();
        balancing = Artemis.System.EntitySystem.BlackBoard.GetBalancing();
        asCast = world.EntityWorld.SystemManager.GetSystem<ASCharacterCast>();
        asFarseer = world.EntityWorld.SystemManager.GetSystem<ASFarseer>();
        asWatcherNearby = world.EntityWorld.SystemManager.GetSystem<ASWatcherNearby>();
    }

    protected override void End()
    {
        profiler.End();
    }

    public override void Process(Artemis.Entity entity)
    {
        ACAiControlled aic = entity.GetComponent<ACAiControlled>();
        if (aic != null)
        {
            AiAction(entity, aic);

            // autojoin force
            ACOwner own = entity.GetComponent<ACOwner>();
            if (own != null && own.ClanId != aic.AutojoinClanId)
            {
                own.ClanId = aic.AutojoinClanId;
            }
        }
    }

    private void AiAction(Artemis.Entity entity, ACAiControlled aic)
    {
        ACMovementDirectional dir = entity.GetComponent<ACMovementDirectional>();
        ACCharacter cha = entity.GetComponent<ACCharacter>();

        // delete dead mobs
        if (!aic.DontAutoDeleteThisFromAi && cha.IsDead)
        {
            // A creature that still carries inventory items uses MobRemoveDeadTimeout; an emptied
            // one uses MobRemoveDeadTimeoutLooted, so a looted corpse can be removed on a
            // different schedule than one still holding loot.
            float timeout = items.HasItemsInContainerOfType(ItemContainerType.INVENTORY, entity) ? balancing.MobRemoveDeadTimeout : balancing.MobRemoveDeadTimeoutLooted;
            if (world.Clock.Time - cha.LastDeathTime > timeout)
            {
                if (log.IsInfoEnabled)
                {
                    log.InfoFormat("remove dead ai {0}", entity);
                }
                // Containers and items are destroyed before the entity is deleted so nothing stays
                // behind owned by a removed entity; the return stops any further AI work on it
                // this tick.
                items.DestroyAllContainerAndItems(entity);
                entity.Delete();
                return;
            }
        }

        // Covers dead creatures that are not yet timed out and those flagged
        // DontAutoDeleteThisFromAi: they never move, cast or turn.
        if (cha.IsDead)
        {
            return;
        }

        Vec2 myPos = PositionHelper.GetPosition(entity);

        // check if watchers are around
        if (aic.IsInactiveIfNoPlayerIsAround && !IsWatcherNearby(myPos))
        {
            // Without watchers the creature is frozen in place and its movement timer is set to
            // now, so it picks a fresh movement job on the first tick a watcher comes near again.
            dir.MoveDirection = Vec2.Zero;
            dir.TargetPosition = myPos;
            aic.TimeNextActionMovement = world.Clock.Time;
            return;
        }

        // move
        if (log.IsDebugEnabled)
        {
            log.DebugFormat("{0} targetReached={1} stuck={2} moveTime={3}", entity, dir.IsTargetReached, dir.IsStuck, aic.TimeNextActionMovement - world.Clock.Time);
        }
        // Movement is re-planned early when the target is reached or the body is stuck, not only
        // when the timer runs out; otherwise a creature would stand idle or push into a wall until
        // its timeout.
        if (world.Clock.Time >= aic.TimeNextActionMovement || dir.IsTargetReached || dir.IsStuck)
        {
            profilerMove.Begin();
            AiActionMovement(entity, aic, dir, cha);
            profilerMove.End();
        }

        // cast
        if (log.IsDebugEnabled)
        {
            log.DebugFormat("{0} castTime={1}", entity, aic.TimeNextActionCast - world.Clock.Time);
        }
        if (world.Clock.Time >= aic.TimeNextActionCast)
        {
            profilerCast.Begin();
            AiActionCast(entity, aic, dir, cha);
            profilerCast.End();
        }

        // look at
        switch (aic.LookAtMode)
        {
            case ACAiControlled.LookAtModeType.LOOK_MOVEMENT:
                // Looks ten units ahead along the move direction; with a zero direction the look
                // point is the creature's own position.
                cha.LookAt = PositionHelper.GetPosition(entity) + dir.MoveDirection.NormalizeOrZero * 10.0f;
                break;
            case ACAiControlled.LookAtModeType.LOOK_CAST_TARGET_POSITION:
                cha.LookAt = aic.CastTargetPosition;
                break;
            case ACAiControlled.LookAtModeType.LOOK_CAST_TARGET_ENTITY:
                Artemis.Entity lookEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(aic.CastTargetEntityUniqueId);
                // Falls back to the last cast position when the target entity is gone, then adds
                // the same random offset that was used for the last cast.
                cha.LookAt = lookEntity != null ? PositionHelper.GetPosition(lookEntity) : aic.CastTargetPosition;
                cha.LookAt = cha.LookAt + aic.CastAtOffset;
                break;
        }

        if (log.IsDebugEnabled)
        {
            log.DebugFormat("{0} lookatmode={1} lookdir={2}", entity, aic.LookAtMode, myPos.To(cha.LookAt).NormalizeOrZero);
        }
    }

    private bool IsWatcherNearby(Vec2 pos)
    {
        return asWatcherNearby.IsWatcherNearby(pos);
    }

    /// <summary>
    /// call this after aic.TimeNextAction* is used
    /// </summary>
    /// <returns></returns>
    private double CalculateNextThinkTime(Artemis.Entity entity, ACAiControlled aic, bool useMeeleTimeoutIfInMeeleRange)
    {
        // calculate next Think() call for this ai
        float nextThinkTime = aic.TimeoutThinkDefault;
        if (useMeeleTimeoutIfInMeeleRange)
        {
            Artemis.Entity target = world.EntityWorld.EntityManager.GetEntityByUniqueId(aic.CastTargetEntityUniqueId);
            if (target != null)
            {
                Vec2 targetPos = PositionHelper.GetPosition(target);
                if (targetPos.DistTo(PositionHelper.GetPosition(entity)) <= aic.TimeoutThinkDefaultMeeleTargetRange)
                {
                    nextThinkTime = aic.TimeoutThinkDefaultMeeleTarget;
                }
            }
        }
        // The next think time is spread uniformly around the base value. Example: base 2, jitter
        // 0.5 gives a delay between 1.5 and 2.5 seconds, which keeps many creatures from thinking
        // on the same tick.
        return world.Clock.Time + GameMathHelper.MapInto(UnityEngine.Random.value, 0, 1, nextThinkTime - aic.TimeoutThinkDefaultJitter, nextThinkTime + aic.TimeoutThinkDefaultJitter);
    }

    private void AiActionCast(Artemis.Entity entity, ACAiControlled aic, ACMovementDirectional dir, ACCharacter cha)
    {
        // The next cast time is set before casting, so it advances even when no skill can be cast
        // this time.
        aic.TimeNextActionCast = CalculateNextThinkTime(entity, aic, true);

        // cast based on cast mode
        switch (aic.CastType)
        {
            case ACAiControlled.AiCastType.AI_CAST_INRANGE_ONE:
                DoCastInRange(entity, cha, aic, true);
                break;
            case ACAiControlled.AiCastType.AI_CAST_INRANGE:
                DoCastInRange(entity, cha, aic, false);
                break;
            case ACAiControlled.AiCastType.AI_CAST_IDLE:
            default:
                aic.LookAtMode = ACAiControlled.LookAtModeType.LOOK_MOVEMENT;
                break;
        }
    }

    private void DoCastInRange(Artemis.Entity entity, ACCharacter cha, ACAiControlled aic, bool isIdleAfterCasting)
    {
        aic.LookAtMode = ACAiControlled.LookAtModeType.LOOK_CAST_TARGET_ENTITY;

        if (cha._tmpRequestCastStart == null)
        {
            cha._tmpRequestCastStart = new List<UKTuple<int, int, SkillTargetInfo>>();
        }
        // The request lists are reused per character and cleared on every cast attempt, so
        // requests from an earlier attempt are never sent again.
        cha._tmpRequestCastStart.Clear();
        if (cha._tmpRequestCastToggle == null)
        {
            cha._tmpRequestCastToggle = new List<int>();
        }
        cha._tmpRequestCastToggle.Clear();

        ACFarseer far = entity.GetComponent<ACFarseer>();

        // Casting needs a priority skill list, a positive target unique id, a physics body and a
        // skill belt; if any one is missing, nothing is cast.
        if (aic.CastPrioSkillIds != null && aic.CastPrioSkillIds.Count > 0 && aic.CastTargetEntityUniqueId > 0 && far != null && cha.SkillBelt != null)
        {
            Artemis.Entity target = world.EntityWorld.EntityManager.GetEntityByUniqueId(aic.CastTargetEntityUniqueId);
            Vec2 targetPos = (target != null) ? PositionHelper.GetPosition(target) : Vec2.Zero;

            // is target near enough for cast
            if (PositionHelper.GetPosition(entity).DistTo(targetPos) <= aic.CastRange + CastInRangeTolerance)
            {
                // add some randomness so they dont stare constantly at the target
                // and cast the same spell without any random factor in it
                // would be better to add the random factor into the spells damage execution
                // eg. by changing the target position a little bit
                bool isVisible = VisibilityHelper.GetVisibility(entity, cha, target, balancing) == VisibilityHelper.VisibilityType.VISIBLE;
                float castJitter = aic.CastJitter;
                if (!isVisible)
                {
                    // entities with higher perception (eg. fox head) may get extra jitter for the cast
                    castJitter += aic.CastJitterAddInvisTarget;
                }
                // The offset is stored so the look-at in Process points at the same jittered spot
                // the skill is aimed at.
                aic.CastAtOffset = GameMathHelper.InsideRandomSphere(castJitter);
                targetPos = targetPos + aic.CastAtOffset;

                bool isInRange = true;

                // rayCast check if clear path to target
                if (balancing.AiDoRayCasts)
                {
                    // The target is in range when the ray hits nothing, or when the first thing it
                    // hits is the target itself.
                    isInRange = !asFarseer.RayCast(VisibilityHelper.GetDimension(entity), far.Position, targetPos, entity, CollisionCategories.ProjectileCollidesWith, ref hitInfo) || hitInfo.Entity == target;
                }

                // cast
                if (isInRange)
                {
                    // Skills are tried in list order, and only the first one that can be cast is
                    // requested on this attempt.
                    foreach (int skillId in aic.CastPrioSkillIds)
                    {
                        int slotIndex = (cha.SkillBelt == null) ? -1 : cha.SkillBelt.FindIndexOfId(skillId);
                        if (asCast.CanCast(entity, far, cha, slotIndex, false))
                        {
                            cha.LookAt = targetPos;
                            cha.PreferredTargetEntityId = (target != null) ? target.Id : 0;
                            cha.RequestCastStart(skillId, world.TicksSinceLastRestart, new SkillTargetInfo() { IsSelf = entity == target, Position = cha.LookAt, UniqueEntityId = (target != null) ? target.UniqueId : 0 });
                            cha.IsCastOntoSelf = entity == target;

                            if (isIdleAfterCasting)
                            {
                                // In one-shot mode the creature switches to idle casting after one
                                // successful cast and never casts again until CastType is set
                                // back.
                                aic.CastType = ACAiControlled.AiCastType.AI_CAST_IDLE;
                                return;
                            }
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shared ray cast result buffer, reused by every entity this system processes.
    /// </summary>
    private FarseerHelper.RayCastHitInfo hitInfo;

    private void AiActionMovement(Artemis.Entity entity, ACAiControlled aic, ACMovementDirectional dir, ACCharacter cha)
    {
        // The next movement time set here is only a default; SetMovementTarget overwrites it with
        // the chosen move's timeout.
        aic.TimeNextActionMovement = CalculateNextThinkTime(entity, aic, false);

        bool tryOtherJobOnNextTick = false;

        if(log.IsDebugEnabled)
        {
            log.DebugFormat("{0} moveType={1}", entity, aic.MovementType);
        }

        // check if not stuck. then "unstick"
        if (dir.IsStuck && balancing.AiDoUnstucking)
        {
            FarseerHelper.RayCastHitInfo rcinfo = new FarseerHelper.RayCastHitInfo();
            Vec2 pos = PositionHelper.GetPosition(entity);
            // the job can be another job or it has to go in another direction
            Vec2 unstuckOffset = new Vec2(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f)).NormalizeOrZero * balancing.AiUnstuckDistance;
            int dimension = VisibilityHelper.GetDimension(entity);
            for (int unstuckTries = 0; unstuckTries < balancing.AiUnstuckTries; unstuckTries++)
            {
                // create linear direction variants:
                // from .TargetPosition: first left and right then the other direction left right, etc. until unstuckTries

                // find direction to target
                float directionLeftOrRight = unstuckTries % 2 == 0 ? -1.0f : 1.0f;
                // Tries turn alternately left and right of the current move direction, with the
                // angle growing from 0 to 180 degrees over all tries. With 5 tries: 0, 45, 90,
                // 135, 180 degrees.
                Vec2 unstuckDirection = dir.MoveDirection.RotateDeg(directionLeftOrRight * GameMathHelper.MapInto(unstuckTries, 0, balancing.AiUnstuckTries - 1, 0, 180)).NormalizeOrZero;
                Vec2 unstuckCheckPos = unstuckDirection * balancing.AiUnstuckDistance;

                // check if next position is free
                if (!asFarseer.SphereCast(dimension, pos, pos + unstuckCheckPos, PositionHelper.GetRadius(entity) + balancing.AiUnstuckRadiusAdd, entity, CollisionCategories.CharacterCollidesWithHard, ref rcinfo))
                {
                    // use correct direction
                    unstuckOffset = unstuckCheckPos;
                    break;
                }
            }

            // reset unstuck attributes
            dir.IsStuck = false;
            // Resets the stuck check to the current place and time, so the stuck detection starts
            // over from here.
            dir.StuckCheckPosition = pos;
            dir.StuckCheckTime = world.Clock.Time;

            pos = pos + unstuckOffset;
            SetMovementTarget(entity, aic, dir, cha, pos, 1, CalculateNormalMovementDuration(entity, aic, cha, pos), aic.MovementJitter);
            // Unsticking replaces the normal movement job for this think step.
            return;
        }

        switch (aic.MovementType)
        {
            case ACAiControlled.AiMovementType.AI_MOVE_AREA_TYPE:
                {
                    // move inside area - maybe even circling a ring area
                    Vec2 myPos = PositionHelper.GetPosition(entity);
                    MapArea mapArea = map.FindAreaByTypeThatContainsPoint(aic.MovementAreaType, myPos);
                    if (mapArea == null)
                    {
                        // If the creature is outside every area of this type, it heads for the
                        // nearest such area.
                        mapArea = map.FindNearestAreaByType(aic.MovementAreaType, myPos);
                    }

                    Vec2 targetPos;
                    if (mapArea != null && MapHelper.TryToGetRandomPositionInArea(mapArea, IsValidPosition, out targetPos))
                    {
                        SetMovementTarget(entity, aic, dir, cha, targetPos, 1, CalculateNormalMovementDuration(entity, aic, cha, targetPos), aic.MovementJitter);
                    }
                }
                break;

            case ACAiControlled.AiMovementType.AI_MOVE_AREA:
                {
                    // move inside area
                    MapArea mapArea = map.FindAreaByName(aic.MovementArea);

                    Vec2 targetPos;
                    if (mapArea != null && MapHelper.TryToGetRandomPositionInArea(mapArea, IsValidPosition, out targetPos))
                    {
                        SetMovementTarget(entity, aic, dir, cha, targetPos, 1, CalculateNormalMovementDuration(entity, aic, cha, targetPos), aic.MovementJitter);
                    }
                }
                break;

            case ACAiControlled.AiMovementType.AI_MOVE_SPHERE:
                {
                    Vec2 targetPos = aic.MovementTargetPosition + GameMathHelper.InsideRandomSphere(aic.MovementInRange);
                    SetMovementTarget(entity, aic, dir, cha, targetPos, 1, CalculateNormalMovementDuration(entity, aic, cha, targetPos), aic.MovementJitter);
                }
                break;

            case ACAiControlled.AiMovementType.AI_MOVE_IDLE:
                // target shouldnt be changed again and the movement will be updated manually
                tryOtherJobOnNextTick = true;
                break;

            case ACAiControlled.AiMovementType.AI_MOVE_INRANGE:
                {
                    Artemis.Entity targetEntity = world.EntityWorld.EntityManager.GetEntityByUniqueId(aic.MovementTargetEntityUniqueId);
                    if (targetEntity != null)
                    {
                        Vec2 myPos = PositionHelper.GetPosition(entity);
                        Vec2 targetPos = PositionHelper.GetPosition(targetEntity);
                        Vec2 dirToTarget = targetPos.To(myPos);

                        bool isTargetVisible = VisibilityHelper.GetVisibility(entity, cha, targetEntity, balancing) == VisibilityHelper.VisibilityType.VISIBLE;

                        if (log.IsDebugEnabled)
                        {
                            log.DebugFormat("{0} inrange dist={1} range={2}", entity, dirToTarget.Magnitude, aic.MovementInRange);
                        }

                        // Re-targets only when the distance is more than 0.1 away from the wanted
                        // range, so a creature that is already in place does not jitter.
                        if (Math.Abs(dirToTarget.Magnitude - aic.MovementInRange) > MoveInRangeTolerance)
                        {
                            // The point sits on the line from the target through the creature,
                            // exactly MovementInRange away from the target, so the creature moves
                            // closer or backs off.
                            Vec2 inRangePos = targetPos + dirToTarget.NormalizeOrZero * aic.MovementInRange;
                            // entities with higher perception (eg. fox head) may get extra jitter for the cast
                            float jitter = aic.MovementJitter;
                            if (!isTargetVisible)
                            {
                                jitter += aic.MovementJitterAddInvisTarget;
                            }

                            SetMovementTarget(entity, aic, dir, cha, inRangePos, 0, CalculateNormalMovementDuration(entity, aic, cha, inRangePos), jitter);
                            tryOtherJobOnNextTick = false; // just skip the next ai job - this is given as a move command
                        }
                    }
                }
                break;

            case ACAiControlled.AiMovementType.AI_MOVE_GRAPH:
                {
                    tryOtherJobOnNextTick = true;
                    MapGraph graph = map.FindGraphByName(aic.MovementArea);
                    if (graph != null)
                    {
                        Vec2 myPos = PositionHelper.GetPosition(entity);

                        // check if there is an existing path and if that path would lead to the wrong place
                        if (aic.tmpGraphPath != null)
                        {
                            // this should *never* happen!!!
                            if (aic.tmpGraphPath.Points == null || aic.tmpGraphPath.Points.Count == 0)
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.DebugFormat("graph path for entity {0} is broken -> reset", entity);
                                }
                                aic.tmpGraphPath = null;
                            }
                            else if (aic.tmpGraphPath.Points[aic.tmpGraphPath.Points.Count - 1].DistTo(aic.MovementTargetPosition) > 1.0f)
                            {
                                if (log.IsDebugEnabled)
                                {
                                    log.DebugFormat("graph path for entity {0} has the wrong destination -> reset", entity);
                                }
                                aic.tmpGraphPath = null;
                            }
                        }
                        // check if a new path is needed and if we already calculating a path...
                        if (aic.tmpGraphPath == null && aic.tmpJobGraphPath == null)
                        {
                            if (log.IsDebugEnabled)
                            {
                                log.DebugFormat("graph path for entity {0} not set -> calculate", entity);
                            }
                            aic.tmpJobGraphPath = BackgroundJob.Create<MapPath>("pathfinding", () => { return PathfindingFromTo(graph, myPos, aic.MovementTargetPosition); });
                        }
                        else if (aic.tmpGraphPath == null && aic.tmpJobGraphPath != null && aic.tmpJobGraphPath.IsFinished)
                        {
                            if (!aic.tmpJobGraphPath.HasErrors)
                            {
                                aic.tmpGraphPath = aic.tmpJobGraphPath.Result as MapPath;
                            }
                            // A failed search is discarded as well, and a new search starts on the
                            // next think step.
                            aic.tmpJobGraphPath = null;
                        }


                        // execute path if available
                        if (aic.tmpGraphPath != null)
                        {
                            tryOtherJobOnNextTick = MoveAlongPath(entity, aic.tmpGraphPath, aic, dir, cha);
                        }
                    }
                    else
                    {
                        if (log.IsWarnEnabled)
                        {
                            log.WarnFormat("entity {0} ai move failed, there is no graph {1} in the map", entity, aic.MovementArea);
                        }
                    }
                }
                break;

            case ACAiControlled.AiMovementType.AI_MOVE_PATH:
                {
                    tryOtherJobOnNextTick = true;

                    MapPath path = map.FindPathByName(aic.MovementPath);
                    if (path != null)
                    {
                        tryOtherJobOnNextTick = MoveAlongPath(entity, path, aic, dir, cha);
                    }
                }
                break;

            case ACAiControlled.AiMovementType.AI_MOVE_POSITION:
                // just move to a target position
                SetMovementTarget(entity, aic, dir, cha, aic.MovementTargetPosition, 0, aic.TimeoutThinkDefault, 0);
                break;
        }

        // The stay fallback: the creature targets its own position, which with jitter makes it
        // shuffle in place.
        if (tryOtherJobOnNextTick)
        {
            // stay - don't go somewhere else. no movement just look around
            SetMovementTarget(entity, aic, dir, cha, PositionHelper.GetPosition(entity), 0, aic.TimeoutThinkDefault, aic.MovementJitter);
        }
    }

    private bool IsValidPosition(Vec2 pos)
    {
        return asFarseer.IsPositionSphereEmpty(pos, 1, null, CollisionCategories.CharacterCollidesWithHard, 0);
    }

    private MapPath PathfindingFromTo(MapGraph graph, Vec2 from, Vec2 to)
    {
        try
        {
            // This runs on a background job; any exception is logged and turned into a null path
            // so the job never carries one out.
            List<Vec2> retPath = asFarseer.AStarSearch(from, to);

            if (retPath == null)
            {
                return null;
            }
            else
            {
                return new MapPath { Points = retPath };
            }
        }
        catch (Exception e)
        {
            if (log.IsWarnEnabled)
            {
                log.WarnFormat("pathfinding failed in {0} from {1} to {2} with {3}", graph, from, to, e.Message);
            }
            return null;
        }
    }

    private bool MoveAlongPath(Artemis.Entity entity, MapPath path, ACAiControlled aic, ACMovementDirectional dir, ACCharacter cha)
    {
        // Returns true when no path edge was found, which tells the caller to make the creature
        // stay.
        bool retValue = true;

        Vec2 myPos = PositionHelper.GetPosition(entity);
        UKTuple<int, Vec2> pathIndex = new UKTuple<int, Vec2>(-1, Vec2.Zero);

        if (aic.MovementPathCurrentIndex < 0 || dir.IsStuck)
        {
            // if .MovementPathCurrentIndex is uninitialized then search the nearest path point and start from there
            // if we are stuck then reinitialize the positions using the nearest edge and left/right
            pathIndex = path.FindNearestEdge(myPos);

            // find an edge in the path that allows us to path walk there directly - path could have been cutted by a wall
            pathIndex = FindNextUnblockedEdge(path, pathIndex, entity);

            aic.MovementPathCurrentIndex = pathIndex.a;
        }
        else
        {
            // use current path index
            float tolerancePath = 1.0f;
            Vec2 pathPrev = path.GetPointByIndex(aic.MovementPathCurrentIndex);
            Vec2 pathNext = path.GetPointByIndex(aic.MovementPathCurrentIndex + 1);
            // Moves on to the next edge once the creature is farther from the previous point than
            // the segment length minus 1 unit.
            int addIndex = pathPrev.DistTo(myPos) > pathPrev.DistTo(pathNext) - tolerancePath ? 1 : 0;
            pathIndex = path.FindNextLocallyNearestEdge(aic.MovementPathCurrentIndex + addIndex, myPos); ;
            aic.MovementPathCurrentIndex = pathIndex.a;
        }
        if (pathIndex.a > -1)
        {
            Vec2 next = path.GetPointByIndex(pathIndex.a + 1);
            Vec2 nextNext = path.GetPointByIndex(pathIndex.a + 2);
            // Half of the straight travel time is used, so the next path point is chosen again
            // before the creature should arrive.
            double timeout = CalculateNormalMovementDuration(entity, aic, cha, next) * 0.5;

            // special sharp curve when it ends up in stuck situation. let me explain...
            // lets imagine a serpentine path that is exactly one walkable with an indestructible S-curve with a size of our racoon
            // a racoon then runs to the first a point of the walkppath in that S curve then walks away from a to b (the button of S)
            // then walks towards the second a'. but this second branch of S is next to the first branch of the S and therefore blocked
            // he hits the wall and pushes against it. it really doesnt know how to get out of that wall. and walking in that direction
            // is completely wrong. what he would do is go round down the S, then find the other entrance up to the direction he already is.
            // create dot product: from his position to the first node in the path and to the second after the first
            Vec2 pathCurrentDir = myPos.To(next).NormalizeOrZero;
            Vec2 pathNextNextDir = myPos.To(nextNext).NormalizeOrZero;

            // get cos value
            float dot = Vec2.Dot(pathCurrentDir, pathNextNextDir);
            // Maps the cosine of the angle between the next and the following point from 0..1 onto
            // an over-the-edge distance of 0..2. Example: a dot of 0.5 gives 1.
            float dotRange = GameMathHelper.MapInto(dot, 0, 1, 0, 2);

            SetMovementTarget(entity, aic, dir, cha, next, dotRange, timeout, aic.MovementJitter);
            retValue = false;
        }

        return retValue;
    }

    private UKTuple<int, Vec2> FindNextUnblockedEdge(MapPath path, UKTuple<int, Vec2> startEdge, Artemis.Entity entity)
    {
        // simplification: only try forward path

        int dimension = VisibilityHelper.GetDimension(entity);

        Vec2 pos = PositionHelper.GetPosition(entity);
        float radius = PositionHelper.GetRadius(entity);

        // Checks up to AiFollowPathBlockingCheckSteps points ahead and takes the first one
        // reachable by a direct ray; if all are blocked, the nearest edge is kept.
        for (int i = 0; i < balancing.AiFollowPathBlockingCheckSteps; i++)
        {
            pos = path.GetPointByIndex(startEdge.a + i);

            if (!asFarseer.RayCast(dimension, PositionHelper.GetPosition(entity), pos, entity, CollisionCategories.CharacterCollidesWithHard, ref hitInfo, true, false))
            {
                // found unblocked path
                startEdge = new UKTuple<int, Vec2>(startEdge.a + i, pos);
                break;
            }
        }

        return startEdge;
    }

    private double CalculateNormalMovementDuration(Artemis.Entity entity, ACAiControlled aic, ACCharacter cha, Vec2 pos)
    {
        float distToTarget = PositionHelper.GetPosition(entity).DistTo(pos);
        float speed = cha.CurrentMaxSpeed;
        // make it so that nonone gets stuck in the middle of the way because timeout
        if (speed > 0)
        {
            // Straight-line distance divided by speed; 10 units at speed 5 gives 2 seconds. With
            // zero speed the default think timeout is used instead of dividing by zero.
            return distToTarget / speed;
        }

        return aic.TimeoutThinkDefault;
    }

    private void SetMovementTarget(Artemis.Entity entity, ACAiControlled aic, ACMovementDirectional dir, ACCharacter cha, Vec2 pos, float overTheEdgeDistance, double timeout, float movementJitter)
    {
        if (log.IsDebugEnabled)
        {
            log.DebugFormat("ai {0} set movement target {1} timeout {2} overTheEdgeDistance {3}", entity, pos, timeout, overTheEdgeDistance);
        }
        // The jitter is added before the move direction is computed, so direction and target stay
        // consistent.
        pos += GameMathHelper.InsideRandomSphere(movementJitter);
        dir.MoveDirection = PositionHelper.GetPosition(entity).To(pos).NormalizeOrZero;
        dir.TargetPosition = pos;
        dir.OverTheEdgeDistance = overTheEdgeDistance;
        aic.TimeNextActionMovement = world.Clock.Time + timeout;
    }
}
