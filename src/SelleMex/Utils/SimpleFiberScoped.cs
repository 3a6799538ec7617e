/*
 * Runs queued actions on whatever thread calls Execute, rather than on a thread of its own.
 * Enqueue may be called from any thread. Execute takes jobs one at a time under the lock, runs
 * each one outside it, and returns once the queue is empty, so jobs enqueued by a running job run
 * in the same call. Each pass also calls scheduledCalls.Update under the lock, including the final
 * pass that finds the queue empty.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace SelleMex.Utils {

    public class SimpleFiberScoped : ISimpleFiber {
        static readonly ILog log = LogManager.GetLogger(typeof(SimpleFiberScoped));

        object syncRoot = new object();

        Queue<Action> queueJobs = new Queue<Action>();

        ScheduledCalls scheduledCalls = new ScheduledCalls();

        public SimpleFiberScoped() {
            this.scheduledCalls.Start();
        }

        public void Execute() {
            bool running = true;
            while (running) {
                Action action = null;
                lock (this.syncRoot) {
                    if (running) {        
                        if (this.queueJobs.Count > 0) {
                            action = this.queueJobs.Dequeue();
                        } else {
                            running = false;
                        }
                    }
                    this.scheduledCalls.Update();
                }
                // Exceptions are logged and swallowed, so one failing job does not stop the rest
                // of the drain.
                if (action != null) {
                    try {
                        action.Invoke();
                    } catch (Exception ex) {
                        if (log.IsErrorEnabled) {
                            log.Error(ex.Message, ex);
                        }
                    } finally {
                        action = null;
                    }
                }
            }

        }

        public void Enqueue(Action action) {
            lock (this.syncRoot) {
                this.queueJobs.Enqueue(action);
            }
        }

        public IDisposable Schedule(Action action, long firstInMs) {
            return this.scheduledCalls.Schedule(action, firstInMs);
        }

        public IDisposable ScheduleOnInterval(System.Action action, long firstInMs, long regularInMs) {
            return this.scheduledCalls.ScheduleOnInterval(action, firstInMs, regularInMs);
        }
    }

}
