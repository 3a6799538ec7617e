/*
 * Drives character movement each tick for entities that have both a character and a physics body,
 * in one of two modes. With a directional-movement component, velocity is set from the requested
 * direction, and the code tracks whether the character is stuck or has passed its target.
 * Otherwise, with a stepped-movement component, queued movement commands are dequeued, checked by
 * sequence number and summed into one step. That step is then applied through velocity or a
 * collision move and sampled for speed checks. LoadContent must run before processing, and Begin
 * reloads the balancing values every tick.
 */
using System;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using static SelleMex.Data.GameEvent;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using SelleMex.Utils;
using UnityEngine;

[ArtemisEntitySystem(ExecutionType = ExecutionType.During, GameLoopType = GameLoopType.Update, Layer = 0)]
public class ASCharacterMove : ThreadedEntityProcessingSystem
{
    private static readonly ILog log = LogManager.GetLogger(typeof(ASCharacterMove));
    /// <summary>
    /// Fetched once in LoadContent and used for the clock, the tick counter and system lookup.
    /// </summary>
    private WorldRuntime world;
    private Map map;
    /// <summary>
    /// Reloaded in every Begin, so balancing changes take effect on the next tick.
    /// </summary>
    private Balancing balancing;
    private ASFarseer fs;
    private ASGameEvent gameEvent;
    private Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler(1, "ASCharacterMove", EntitySystem.BlackBoard.GetTracking());

    /// <summary>
    /// Only ACCharacter and ACFarseer are required; the movement components are looked up per
    /// entity in Process and may be absent.
    /// </summary>
    public ASCharacterMove() : base(Aspect.All(typeof(ACCharacter), typeof(ACFarseer)))
    {
    }

    public override void LoadContent()
    {
        if (log.IsDebugEnabled) { log.Debug("ASCharacterMove"); }

        world = EntitySystem.BlackBoard.GetWorld();
        map = EntitySystem.BlackBoard.GetMap();

        fs = world.EntityWorld.SystemManager.GetSystem<ASFarseer>();
        gameEvent = world.EntityWorld.SystemManager.GetSystem<ASGameEvent>();
    }

    protected override void Begin()
    {
        profiler.Begin(null);

        balancing = EntitySystem.BlackBoard.GetBalancing();
    }

    protected override void End()
    {
        profiler.End();
    }

    /// <summary>
    /// Combines the direction-sector speed with the ground modifier at the entity's current
    /// position.
    /// </summary>
    public float MoveSpeedWithAllModifiersApplied(WorldClock clock, Entity e, ACCharacter cha, Vec2 view, Vec2 movement)
    {
        float moveSpeedModified = MoveSpeedWithViewModifiersApplied(clock, cha, view, movement);

        Vec2 pos = PositionHelper.GetPosition(e);
        Zone zone = map.GetZoneQuick(pos);

        if (zone != null)
        {
            float groundModifier = zone.GetGroundTypeAt(pos).MovementSpeedModifier;

            // A zero or negative ground modifier is ignored, leaving the speed unchanged rather
            // than stopping the character.
            if (groundModifier > 0)
            {
                moveSpeedModified *= groundModifier;
            }
        }

        return moveSpeedModified;
    }

    /// <summary>
    /// Static so it can compute speed without system state; the result is the base speed times the
    /// modifier for the angle between movement and view.
    /// </summary>
    public static float MoveSpeedWithViewModifiersApplied(WorldClock clock, ACCharacter cha, Vec2 view, Vec2 movement)
    {
        if (cha.IgnoreMovementDirectionSectorModifiers)
        {
            return cha.MoveSpeedEffectiveWithoutDirection;
        }

        // With no movement, sector 0 (forward) is used.
        int sector = 0;

        if (movement.SqMagnitude > 0)
        {
            float cos_alpha = Mathf.Clamp(movement.Normalize*view.Normalize, -1f, 1f);
            float rad = (float)Math.Acos(cos_alpha);
            // Maps the angle to one of five 45-degree sectors: straight ahead (0 rad) gives 0,
            // sideways (π/2) gives 2 and straight back (π) gives 4; π/4 gives 1.
            sector = (int)Math.Round(rad / Math.PI * 4);

            // Keeps the index valid when the modifier array has fewer than five entries.
            sector = Mathf.Clamp(sector, 0, cha.MovementDirectionSectorModifiers.Length - 1);

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("rad {0} view {1} move {2} sector {4} -> {3}", rad, view, movement, cha.MovementDirectionSectorModifiers[sector], sector);
            }
        }

        return cha.MoveSpeedEffectiveWithoutDirection * cha.MovementDirectionSectorModifiers[sector];
    }

    /// <summary>
    /// Treats a near-zero vector as compatible with anything; otherwise the unit vectors must have
    /// a dot above 0.9, which is within about 26 degrees.
    /// </summary>
    private bool IsNothingOrSameDirection(Vec2 a, Vec2 b)
    {
        if (a.SqMagnitude <= float.Epsilon || b.SqMagnitude <= float.Epsilon)
        {
            return true;
        }

        float dot = Vec2.Dot(a.NormalizeOrZero, b.NormalizeOrZero);

        return dot > 0.9f;
    }

    /// <summary>
    /// Consumes queued commands for one tick, adding their position changes into
    /// AccumulatedMovement, which Process then applies and clears.
    /// </summary>
    private void ProcessMovementCommands(Entity e, ACCharacter cha, ACFarseer far, ACMovementStepped ste)
    {
        WorldClock clock = world.Clock;

        if (log.IsDebugEnabled && ste.UnprocessedMovementCommands.Count > 0)
        {
            log.DebugFormat("processing movement commands {0}", ste.UnprocessedMovementCommands.Count);
        }

        int iterations = 0;
        // 3rd condition chews commands while movement is "continuous" which is
        // assumed, while the move steering vector does not change its direction.
        // This avoids the problem of fallback to a queue 1 size at normal ticking rates.
        while (ste.UnprocessedMovementCommands.Count > 0 && iterations < balancing.CharacterMovementMaxProcessedCommandsPerTick && (iterations == 0 || IsNothingOrSameDirection(ste.UnprocessedMovementCommands.Peek().PositionChange, ste.AccumulatedMovement)))
        {
            // Skipped duplicate commands still count toward the per-tick limit and the position
            // change counter.
            iterations++;
            ste.PositionChangeCounter++;

            BodyMovement cmd = ste.UnprocessedMovementCommands.Dequeue();

            // A restart makes any positive sequence number acceptable again and lifts the teleport
            // block.
            if (cmd.RestartSequenceNr)
            {
                ste.SeqNrLastAccepted = 0;
                ste.SeqNrLastAckSend = 0;
                ste.TeleportedAndBlockMovementUntilSeqReset = false;
            }

            // Stale or repeated sequence numbers are dropped without changing the accumulated
            // movement.
            if (cmd.SeqNr <= ste.SeqNrLastAccepted)
            {
                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("movement already accepted, reltick {0} send {1} accepted {2}", clock.Time, cmd.SeqNr, ste.SeqNrLastAccepted);
                }
                continue;
            }

            // A blocked or penalised command is still accepted with a zero step, so its sequence
            // number advances and a resend is not applied later.
            if (cha.IsUnableToMove || ste.SpeedHackPenaltyTimeLeft > 0 && IsSpeedhackPenaltyPossible(e, ste))
            {
                cmd.PositionChange = Vec2.Zero;
            }

            if (cmd.PositionChange.Magnitude > 0)
            {
                EventBus.Broadcast(EventBusEvent.CANCEL_MOVE_ITEM_ACTIONS, e);
            }

            Vec2 view = cha.LookAt - far.Position;
            float moveSpeedModified = MoveSpeedWithAllModifiersApplied(clock, e, cha, view, cmd.PositionChange);
            // Speed of the last processed command is kept and later used by AntiSpeedHack as the
            // allowed speed.
            cha.CurrentMaxSpeed = moveSpeedModified;

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("speed {0} eff {1}", cha.MoveSpeedEffectiveWithoutDirection, cha.CurrentMaxSpeed);
            }

            ste.AccumulatedMovement += cmd.PositionChange;
            ste.SeqNrLastAccepted = cmd.SeqNr;

            // Compares where the server would place the character with the position the command
            // reports; it is only logged.
            float error = (far.Position + ste.AccumulatedMovement).DistTo(cmd.PositionAfterChange);

            if (error > 0 && log.IsErrorEnabled)
            {
                log.DebugFormat("error {0}", error);
            }
        }

        // Penalty time runs down by the tick delta and stops at zero.
        ste.SpeedHackPenaltyTimeLeft = Mathf.Max(0, ste.SpeedHackPenaltyTimeLeft - clock.Delta);

        if (log.IsDebugEnabled && ste.UnprocessedMovementCommands.Count > 0)
        {
            log.DebugFormat("unprocessed commands {0} for {1}", ste.UnprocessedMovementCommands.Count, e);
        }
    }

    /// <summary>
    /// A penalty applies only when enabled globally and for this entity, and when detections
    /// strictly exceed the minimum; with a minimum of 2, a third detection is needed.
    /// </summary>
    private bool IsSpeedhackPenaltyPossible(Entity e, ACMovementStepped ste)
    {
        if (!balancing.SpeedHackPenaltyIsActive)
        {
            return false;
        }

        if (ste.IsSpeedHackPenaltyDisabled)
        {
            return false;
        }

        // The ignore flag lowers the minimum to 0, so one detection is enough.
        int minDetectionsRequired = ste.IgnoreSpeedHackMinDetection ? 0 : balancing.SpeedHackMinDetectionsToGetActive;

        if (ste.SpeedHackDetectedCount > minDetectionsRequired)
        {
            return true;
        }

        return false;
    }

    public override void Process(Entity entity)
    {
        ACCharacter cha = entity.GetComponent<ACCharacter>();
        ACFarseer far = entity.GetComponent<ACFarseer>();
        ACMovementStepped ste = entity.GetComponent<ACMovementStepped>();
        ACMovementDirectional dir = entity.GetComponent<ACMovementDirectional>();
        ACSpectator spectator = entity.GetComponent<ACSpectator>();

        // Directional movement takes precedence; stepped commands are not processed for an entity
        // that has both components.
        if (dir != null)
        {
            dir.IsTargetReached = false;
            // Without movement, the stuck check restarts from the current position and time so
            // idle time is not counted as stuck.
            if (cha.IsUnableToMove || dir.MoveDirection.SqMagnitude == 0)
            {
                dir.IsStuck = false;
                dir.StuckCheckPosition = far.Position;
                dir.StuckCheckTime = world.Clock.Time;
            }

            if (cha.IsUnableToMove)
            {
                far.Velocity = Vec2.Zero;
            }
            else
            {
                // Moving farther than the threshold from the reference point restarts the window;
                // otherwise, after the timeout, IsStuck is set and the window restarts. A timeout
                // of zero or less disables stuck detection.
                if (far.Position.DistTo(dir.StuckCheckPosition) > dir.StuckCheckThreshold)
                {
                    dir.IsStuck = false;
                    dir.StuckCheckPosition = far.Position;
                    dir.StuckCheckTime = world.Clock.Time;
                }
                else if (dir.StuckCheckTimout > 0 && world.Clock.Time - dir.StuckCheckTime > dir.StuckCheckTimout)
                {
                    dir.IsStuck = true;
                    dir.StuckCheckPosition = far.Position;
                    dir.StuckCheckTime = world.Clock.Time;
                }

                Vec2 view = cha.LookAt - far.Position;
                float moveSpeedModified = MoveSpeedWithAllModifiersApplied(world.Clock, entity, cha, view, dir.MoveDirection);
                cha.CurrentMaxSpeed = moveSpeedModified;

                if (dir.MoveDirection.SqMagnitude > 0)
                {
                    Vec2 shouldHaveMoved = Vec2.FromTo(far.Position, dir.TargetPosition);
                    // A negative dot means the target now lies behind the direction of travel, so
                    // it has been reached or passed.
                    float dot = Vec2.Dot(shouldHaveMoved, dir.MoveDirection);

                    if (dot < 0)
                    {
                        dir.IsTargetReached = true;

                        // Squared lengths are compared; the character stops only after
                        // overshooting by more than OverTheEdgeDistance, and smaller overshoots
                        // keep moving.
                        if (shouldHaveMoved.SqMagnitude > dir.OverTheEdgeDistance*dir.OverTheEdgeDistance)
                        {
                            dir.MoveDirection = Vec2.Zero;
                        }
                    }
                }

                far.Velocity = dir.MoveDirection * moveSpeedModified;

                // Counted whenever the speed is positive, even if the direction is zero.
                if (moveSpeedModified > 0)
                {
                    dir.PositionChangeCounter++;
                }

                if (far.Velocity.Magnitude > 0)
                {
                    EventBus.Broadcast(EventBusEvent.CANCEL_MOVE_ITEM_ACTIONS, entity);
                }
            }
        }
        else if (ste != null)
        {
            ProcessMovementCommands(entity, cha, far, ste);

            if (spectator == null && balancing.PhysicsUseAdditionalAntiChecks)
            {
                // Spectators skip this check; otherwise the step is cut back to the first
                // hard-collision hit along the swept sphere.
                FarseerHelper.RayCastHitInfo hitInfo = default(FarseerHelper.RayCastHitInfo);

                if (fs.SphereCast(VisibilityHelper.GetDimension(entity), far.Position, far.Position + ste.AccumulatedMovement, far.Radius, entity, CollisionCategories.CharacterCollidesWithHard, ref hitInfo))
                {
                    ste.AccumulatedMovement = hitInfo.Position - far.Position;
                }
            }

            if (spectator == null && balancing.CharacterMovementBasedOnVelocity)
            {
                // Dividing by the delta gives a velocity that covers the accumulated step in one
                // tick.
                far.Velocity = ste.AccumulatedMovement / world.Clock.Delta;
            }
            else
            {
                // Velocity is zeroed so the physics step does not add movement to the direct
                // collision move.
                far.Velocity = Vec2.Zero;
                fs.MoveSphereBodyWithCollision(entity, far, ste.AccumulatedMovement, CollisionCategories.CharacterCollidesWithHard);
            }

            // The check has to come before the accumulation is cleared so it measures this tick's movement.
            // On both paths the sample is taken from this tick's accumulated step.
            AntiSpeedHack(entity, cha, far, ste);

            ste.AccumulatedMovement = Vec2.Zero;
            // Records the tick in which the commands were last applied.
            ste.RelativeTickLastProcessed = world.TicksSinceLastRestart;
        }
    }

    /// <summary>
    /// Records how far this tick's speed exceeded the allowed speed and, when the buffered average
    /// goes above the limit, counts a detection and starts a penalty.
    /// </summary>
    private void AntiSpeedHack(Entity entity, ACCharacter cha, ACFarseer far, ACMovementStepped ste)
    {
        int bufferSize = balancing.SpeedHackBufferSize;

        // The buffer is created once with the size in effect at that moment; later changes to the
        // buffer size do not resize it.
        if (ste.VelocityHistoryOver == null)
        {
            ste.VelocityHistoryOver = new RingBuffer<float>(bufferSize);
        }

        // Positive samples mean the character moved faster than its computed maximum speed.
        ste.VelocityHistoryOver.Add((ste.AccumulatedMovement / world.Clock.Delta).Magnitude - cha.CurrentMaxSpeed);

        if (ste.VelocityAverageOver > balancing.SpeedHackVelocityOverLimit)
        {
            // While a penalty is running, no further detections are counted.
            if (ste.SpeedHackPenaltyTimeLeft < float.Epsilon)
            {
                if (!string.IsNullOrEmpty(balancing.SpeedHackPopupText) && IsSpeedhackPenaltyPossible(entity, ste))
                {
                    gameEvent.AddDeliveredOnlyToOne(GameEventType.SHOW_POPUP_TO_ENTITY, entity).Text = balancing.SpeedHackPopupText._();
                }

                // The unique counter fires only on the first detection since the count was last
                // reset.
                if (ste.SpeedHackDetectedCount <= 0)
                {
                    EventBus.Broadcast(EventBusEvent.TRACKING_INCREMENT, "hack.speed_uniq", 1);
                }

                EventBus.Broadcast(EventBusEvent.TRACKING_INCREMENT, "hack.speed", 1);

                int time = TimeUtils.UnixTimestamp();

                // Once more time than the reset timeout has passed since the last reset, the count
                // restarts at zero before this detection is added.
                if (time - ste.SpeedHackDetectedCountResetTimestamp > balancing.SpeedHackCountResetTimeout)
                {
                    ste.SpeedHackDetectedCount = 0;
                    ste.SpeedHackDetectedCountResetTimestamp = time;
                }

                ste.SpeedHackDetectedCount++;
                // Starting the penalty makes ProcessMovementCommands zero command steps while
                // IsSpeedhackPenaltyPossible holds.
                ste.SpeedHackPenaltyTimeLeft = balancing.SpeedHackPenaltyTime;

                ACAccount account = entity.GetComponent<ACAccount>();
                ACName name = entity.GetComponent<ACName>();

                if (log.IsWarnEnabled)
                {
                    log.WarnFormat("speedhack detected for uid {0} name {1} acc {2}", entity.UniqueId, name, account);
                }
            }
        }
    }
}
