// Stand-in for the Promises library's Deferred (jQuery-style), with the game's error fields and WhenResolvedOrRejected.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Promises
{
    // Settles once: later Resolve/Reject calls are ignored. Done callbacks run on resolve, Fail
    // callbacks on reject, Always callbacks on both, each once and in the order they were added;
    // one added after settling runs at once. An Action<T> callback gets the value passed to
    // Resolve/Reject (default(T) when none was). May be settled from another thread.
    public class Deferred<T> : Promise<T>
    {
        struct Callback
        {
            public bool OnResolve, OnReject;
            public Action<T> Run;
        }

        readonly object sync = new object();
        List<Callback> pending = new List<Callback>();
        bool resolved, rejected;
        T value;

        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public Exception ErrorData { get; set; }

        public void SetError(int code, string message)
        {
            ErrorCode = code;
            ErrorMessage = message;
        }

        public bool IsResolved { get { lock (sync) return resolved; } }
        public bool IsRejected { get { lock (sync) return rejected; } }
        // Settled either way.
        public bool IsFulfilled { get { lock (sync) return resolved || rejected; } }

        public Promise<T> Resolve() { return Settle(true, default(T)); }
        public Promise<T> Resolve(T arg) { return Settle(true, arg); }
        public Promise<T> Reject() { return Settle(false, default(T)); }
        public Promise<T> Reject(T arg) { return Settle(false, arg); }

        public Promise Done(Action callback) { return Add(true, false, _ => callback()); }
        public Promise Fail(Action callback) { return Add(false, true, _ => callback()); }
        public Promise Always(Action callback) { return Add(true, true, _ => callback()); }

        public Promise<T> Done(Action<T> callback) { return Add(true, false, callback); }
        public Promise<T> Fail(Action<T> callback) { return Add(false, true, callback); }
        public Promise<T> Always(Action<T> callback) { return Add(true, true, callback); }

        public Promise<T> Done(IEnumerable<Action<T>> callbacks)
        {
            foreach (var callback in callbacks)
                Done(callback);
            return this;
        }

        public Promise<T> Fail(IEnumerable<Action<T>> callbacks)
        {
            foreach (var callback in callbacks)
                Fail(callback);
            return this;
        }

        public Promise<T> Always(IEnumerable<Action<T>> callbacks)
        {
            foreach (var callback in callbacks)
                Always(callback);
            return this;
        }

        Promise<T> Add(bool onResolve, bool onReject, Action<T> run)
        {
            lock (sync) {
                if (pending != null) {
                    pending.Add(new Callback { OnResolve = onResolve, OnReject = onReject, Run = run });
                    return this;
                }
            }
            if (resolved ? onResolve : onReject)
                run(value);
            return this;
        }

        Promise<T> Settle(bool resolve, T arg)
        {
            List<Callback> callbacks;
            lock (sync) {
                if (pending == null)
                    return this;
                resolved = resolve;
                rejected = !resolve;
                value = arg;
                callbacks = pending;
                pending = null;
            }
            // A throwing callback does not stop the others; the first exception is rethrown afterwards.
            Exception error = null;
            foreach (var callback in callbacks) {
                if (resolve ? callback.OnResolve : callback.OnReject) {
                    try {
                        callback.Run(arg);
                    } catch (Exception e) {
                        error = error ?? e;
                    }
                }
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return this;
        }
    }

    public class Deferred : Deferred<object>
    {
        // Resolves when all promises have resolved (at once for none); rejects on the first rejection.
        public static Promise When(IEnumerable<Promise> promises) { return All(promises, true); }

        // Resolves once every promise has settled, whether resolved or rejected; never rejects.
        public static Promise WhenResolvedOrRejected(IEnumerable<Promise> promises) { return All(promises, false); }

        static Promise All(IEnumerable<Promise> promises, bool rejectOnFail)
        {
            var d = new Deferred();
            var list = promises.ToList();
            int left = list.Count;
            if (left == 0)
                d.Resolve();
            Action settled = () => {
                if (Interlocked.Decrement(ref left) == 0)
                    d.Resolve();
            };
            foreach (var p in list) {
                if (rejectOnFail) {
                    p.Done(settled);
                    p.Fail(() => d.Reject());
                } else {
                    p.Always(settled);
                }
            }
            return d;
        }
    }
}
