using System.Diagnostics;
using SelleMex.Counter;

namespace Assets.Code.Common
{
    /// <summary>
    /// Times the section between Begin and End and reports it in milliseconds to the tracking
    /// under the profiler's name (and the label given to Begin, if any).
    /// </summary>
    public class Profiler
    {
        private readonly string name;
        private readonly ITracking tracking;
        private readonly Stopwatch stopwatch = new Stopwatch();
        private string label;

        public Profiler(int level, string name, ITracking tracking)
        {
            this.name = name;
            this.tracking = tracking;
        }

        public void Begin()
        {
            Begin(null);
        }

        public void Begin(string label)
        {
            this.label = label;
            stopwatch.Restart();
        }

        public void End()
        {
            stopwatch.Stop();
            if (tracking != null)
            {
                tracking.Timing(label == null ? name : name + "." + label, (int)stopwatch.ElapsedMilliseconds);
            }
        }
    }
}
