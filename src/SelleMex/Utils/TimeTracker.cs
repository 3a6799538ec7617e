/*
 * Records the gaps between successive Mark timestamps in a ring of up to ten, and exposes their
 * mean truncated to an int.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelleMex.Utils {
    // tracks the duration given events are connected to each other
    public class TimeTracker {
        int? last = null;
        List<int> durations = new List<int>();
        int durationMaxCount = 10;

        int nextDurationIndex = 0;
        int avgDuration = 0;

        public int AvgDuration {
            get {
                return avgDuration;
            }
        }

        public void Invalidate() {
            last = null;
        }

        /// <summary>
        /// Example: marks at 100, 130 and 190 store 30 and 60, giving an average of 45. Once ten
        /// gaps are stored, each new one overwrites the oldest. After Invalidate, the next Mark
        /// only sets the starting point.
        /// </summary>
        public void Mark(int timestamp) {
            if (last.HasValue) {
                var duration = timestamp - last.Value;
                if (durations.Count < durationMaxCount) {
                    durations.Add(duration);
                } else {
                    durations[nextDurationIndex] = duration;
                    nextDurationIndex = (nextDurationIndex + 1) % durations.Count;
                }

                Recalc();
            }
            last = timestamp;
        }

        void Recalc() {
            avgDuration = (int)durations.Average();
        }
    }
}
