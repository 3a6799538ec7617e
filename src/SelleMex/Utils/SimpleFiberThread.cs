/*
 * Runs queued actions one at a time on a dedicated named thread started by Start, and passes
 * Schedule calls to a ScheduledCalls instance whose Update is driven by that thread's loop.
 * Enqueue may be called from any thread; syncRoot guards the queue, and Monitor.Wait and PulseAll
 * on it let the idle thread sleep until a job arrives, Stop is called, or the next scheduled call
 * is near. Stop ends the loop after the current job, leaving any remaining queued jobs unrun, and
 * IsStopped turns true once the thread has left the loop.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace SelleMex.Utils {

    public class SimpleFiberThread : ISimpleFiber {
        static readonly ILog log = LogManager.GetLogger(typeof(SimpleFiberThread));
        Thread thread;
        volatile bool running = false;
        object syncRoot = new object();
        /// <summary>
        /// Shared by all instances and used only in the start and shutdown log lines.
        /// </summary>
        private static volatile int runningCounter = 0;
        private volatile bool stopped = false;
        private string name;

        /// <summary>
        /// Caps each idle wait, so the loop wakes to update scheduled calls about every 100 ms even
        /// with nothing queued.
        /// </summary>
        private const int maxScheduledCallsWaitingTime = 100;

        Queue<Action> queueJobs = new Queue<Action>();

        ScheduledCalls scheduledCalls = new ScheduledCalls();

        public SimpleFiberThread(String _name) {
            this.name = _name;
        }

        public void Start() {
            this.running = true;
            this.thread = new Thread(this.Run);
            this.thread.Name = name;
            this.thread.Start();
            this.scheduledCalls.Start();
        }

        void Run(object obj) {
            stopped = false;
            runningCounter++;

            if (log.IsInfoEnabled) {
                log.InfoFormat("starting fiber thread: {0} running", runningCounter);
            }

            while (this.running) {
                Action action = null;
                lock (this.syncRoot) {
                    if (this.running) {
                        if (this.queueJobs.Count > 0) {
                            action = this.queueJobs.Dequeue();
                            // note: pulse on first enqueue too cause otherwise we would pulse every job
                        } else {
                            int waitMs = this.scheduledCalls.GetMillisecondsTillNextCall();
                            // Example: with the next call 30 ms away it waits 30 ms, and with 500
                            // ms it waits 100. With 0 ms and a due call it returns at once, and
                            // with nothing due it waits 100.
                            Monitor.Wait(this.syncRoot, waitMs > 0 || this.scheduledCalls.HasDueCalls ? Math.Min(waitMs, maxScheduledCallsWaitingTime) : maxScheduledCallsWaitingTime);
                        }
                        // Runs after a dequeue as well as after a wait, so a steady stream of jobs
                        // still advances scheduled calls.
                        this.scheduledCalls.Update();
                    }
                }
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

            runningCounter--;
            if (log.IsInfoEnabled) {
                log.InfoFormat("shutdown fiber thread: {0} left", runningCounter);
            }

            stopped = true;
        }

        public void Stop() {
            lock (this.syncRoot) {
                this.running = false;
                Monitor.PulseAll(this.syncRoot);
            }
        }

        public void Enqueue(Action action) {
            lock (this.syncRoot) {
                this.queueJobs.Enqueue(action);
                // Only the enqueue that makes the queue non-empty has to wake the thread, because
                // the thread waits only after finding the queue empty.
                if (this.queueJobs.Count <= 1) {
                    Monitor.PulseAll(this.syncRoot);
                }
            }
        }

        public IDisposable Schedule(Action action, long firstInMs) {
            return this.scheduledCalls.Schedule(action, firstInMs);
        }

        public IDisposable ScheduleOnInterval(System.Action action, long firstInMs, long regularInMs) {
            return this.scheduledCalls.ScheduleOnInterval(action, firstInMs, regularInMs);
        }
        public bool IsStopped {
            get {
                return stopped;
            }
        }
    }
}
