/*
 * Keeps a per-entity snapshot of character, physics and movement state, refreshing it when any
 * observable value differs or too many ticks have passed. Process gathers the components,
 * HasChanged compares live values with the snapshot, and MarkChange overwrites it and stamps the
 * current clock tick. GetVelocity and GetLookAtInDeg derive values identically for both paths, so
 * stored and live values stay comparable. Processing stays off until LoadContent has fetched
 * balancing and it enables the monitor.
 */
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using SelleMex.Data;
using SelleMex.Data.Core;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 3)]
public class ASChangeMonitor : EntityProcessingSystem
{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ASChangeMonitor));

    private Profiler profiler = new Profiler(1, "ASChangeMonitor", EntitySystem.BlackBoard.GetTracking());

    private WorldRuntime world;
    private Balancing balancing;

    /// <summary>
    /// Only entities with an ACChangeMonitor reach Process; the other components are fetched there
    /// and may be absent.
    /// </summary>
    public ASChangeMonitor() : base(Aspect.All(typeof(ACChangeMonitor)))
    {
    }

    /// <summary>
    /// False while balancing is unset, so nothing is processed before LoadContent runs.
    /// </summary>
    protected override bool CheckProcessing()
    {
        return (balancing != null) && (balancing.UseChangeMonitor);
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
        if (log.IsDebugEnabled) log.Debug("ASChangeMonitor");

        world = EntitySystem.BlackBoard.GetWorld();
        balancing = EntitySystem.BlackBoard.GetBalancing();
    }

    public override void Process(Entity entity)
    {
        var chn = entity.GetComponent<ACChangeMonitor>();
        var cha = entity.GetComponent<ACCharacter>();
        var far = entity.GetComponent<ACFarseer>();
        var ste = entity.GetComponent<ACMovementStepped>();
        var dir = entity.GetComponent<ACMovementDirectional>();

        // Entities lacking a character or physics body keep their old snapshot.
        if ((cha != null) && (far != null))
        {
            // The timeout forces a snapshot without change: last change at tick 100 and timeout 50
            // re-marks at tick 151. Once it fires, HasChanged is skipped.
            if ((world.Clock.Ticks - chn.TickOfLastChange) > balancing.ChangeMonitorTickTimeout || HasChanged(entity, chn, cha, far, ste, dir))
            {
                MarkChange(entity, chn, cha, far, ste, dir);
            }
        }
    }

    private Vec2 GetVelocity(ACCharacter cha, ACFarseer far, ACMovementStepped ste, ACMovementDirectional dir)
    {
        // Stepped movement takes precedence; normalizing gives a vector of length equal to the
        // current max speed, or zero.
        var vec = ste != null ? ste.LastMovementDirection : dir.MoveDirection;
        return vec.NormalizeOrZero  * cha.CurrentMaxSpeed;
    }

    private float GetLookAtInDeg(ACCharacter cha, ACFarseer far)
    {
        var lookat = Vec2.FromTo(far.Position, cha.LookAt);
        return lookat.AngleInDeg;
    }

    private void MarkChange(Entity entity, ACChangeMonitor chn, ACCharacter cha, ACFarseer far, ACMovementStepped ste, ACMovementDirectional dir)
    {
        chn.TickOfLastChange = world.Clock.Ticks;
        chn.LastIsDead = cha.IsDead;
        chn.LastIsUnableToMove = cha.IsUnableToMove;
        chn.LastLastRelativeTeleportTick = far.LastRelativeTeleportTick;
        chn.LastVelocity = GetVelocity(cha, far, ste, dir);
        chn.LastViewDirectionInDeg = GetLookAtInDeg(cha, far);

        // Health and energy are stored floored, so 99.7 falling to 99.2 stays 99 and is no change,
        // while 98.9 becomes 98.
        chn.LastHealthCurrent = UnityEngine.Mathf.FloorToInt(cha.HealthCurrent);
        chn.LastHealthMax = UnityEngine.Mathf.FloorToInt(cha.HealthMax);
        chn.LastHealthReg = cha.tmpLastEffectiveHealthReg;
        chn.LastEnergyCurrent = UnityEngine.Mathf.FloorToInt(cha.EnergyCurrent);
        chn.LastEnergyMax = UnityEngine.Mathf.FloorToInt(cha.EnergyMax);
        chn.LastEnergyReg = cha.tmpLastEffectiveEnergyReg;
        chn.LastDetermination = cha.DeterminationCurrent;

        if (ste != null)
        {
            chn.LastPositionChangeCounter = ste.PositionChangeCounter;
        }
        if (dir != null)
        {
            chn.LastPositionChangeCounter = dir.PositionChangeCounter;
        }

    }

    /// <summary>
    /// Returns on the first difference found; velocity is compared exactly.
    /// </summary>
    private bool HasChanged(Entity entity, ACChangeMonitor chn, ACCharacter cha, ACFarseer far, ACMovementStepped ste, ACMovementDirectional dir)
    {
        if (chn.LastIsDead != cha.IsDead)
        {
            return true;
        }
        if (chn.LastIsUnableToMove != cha.IsUnableToMove)
        {
            return true;
        }
        if (chn.LastLastRelativeTeleportTick != far.LastRelativeTeleportTick)
        {
            return true;
        }

        var vlc = GetVelocity(cha, far, ste, dir);
        if (chn.LastVelocity != vlc)
        {
            return true;
        }

        if (chn.LastHealthCurrent != UnityEngine.Mathf.FloorToInt(cha.HealthCurrent)) return true;
        if (chn.LastHealthMax != UnityEngine.Mathf.FloorToInt(cha.HealthMax)) return true;
        // Regeneration and determination use a fixed 0.01 tolerance instead of flooring.
        if (UnityEngine.Mathf.Abs(chn.LastHealthReg - cha.tmpLastEffectiveHealthReg) >= 0.01f) return true;
        if (chn.LastEnergyCurrent != UnityEngine.Mathf.FloorToInt(cha.EnergyCurrent)) return true;
        if (chn.LastEnergyMax != UnityEngine.Mathf.FloorToInt(cha.EnergyMax)) return true;
        if (UnityEngine.Mathf.Abs(chn.LastEnergyReg - cha.tmpLastEffectiveEnergyReg) >= 0.01f) return true;
        if (UnityEngine.Mathf.Abs(chn.LastDetermination - cha.DeterminationCurrent) >= 0.01f) return true;

        if (ste != null && (chn.LastPositionChangeCounter != ste.PositionChangeCounter))
        {
            return true;
        }
        if (dir != null && (chn.LastPositionChangeCounter != dir.PositionChangeCounter))
        {
            return true;
        }

        var lookat = GetLookAtInDeg(cha, far);
        // The view angle counts as changed only after moving at least the balancing threshold in
        // degrees.
        if (UnityEngine.Mathf.Abs(chn.LastViewDirectionInDeg - lookat) >= balancing.ChangeMonitorLookAtThresholdInDeg)
        {
            return true;
        }

        return false;
    }

}
