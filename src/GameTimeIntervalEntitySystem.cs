/*
 * Base entity system that runs at most once per `timeout` of world clock time and stays idle while
 * no world or clock exists.
 */
using Artemis;

public abstract class GameTimeIntervalEntitySystem : Artemis.System.EntitySystem
{
    private double lastProcessedTime = 0;
    private double timeout;

    protected GameTimeIntervalEntitySystem(double timeout, params System.Type[] types)
        : base(types) {
        this.timeout = timeout;
    }

    protected GameTimeIntervalEntitySystem(double timeout, Aspect aspect) : base(aspect) {
        this.timeout = timeout;
    }

    /// <summary>
    /// The time is stamped before IsEnabled is checked, so a disabled system still restarts its
    /// interval. The comparison is strict: with timeout 5 and a last run at 10, time 15 is skipped
    /// and 15.01 runs; the first run needs time above timeout.
    /// </summary>
    protected override bool CheckProcessing() {
        var w = BlackBoard.GetWorld();
        if (w == null || w.Clock == null)
        {
            return false;
        }
        double time = BlackBoard.GetWorld().Clock.Time;
        if (time - lastProcessedTime > timeout)
        {
            lastProcessedTime = time;
            return IsEnabled;
        }
        return false;
    }
}
