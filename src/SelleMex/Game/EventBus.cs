/*
 * Keeps a static table from each event to the listener delegates registered for it, and calls
 * those listeners synchronously on Broadcast. Each Broadcast overload invokes only listeners whose
 * delegate type is exactly the callback type for its own argument types, so a listener added with
 * one arity or one set of types is skipped by broadcasts with another. Broadcasts iterate over a
 * copy of the listener map and count themselves in numberOfRunningBroadcasts. Removals requested
 * while that count is above zero are queued and applied by RunDelayedRemoves once the outermost
 * broadcast ends. A listener's exception is logged, and the remaining listeners still run.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace SelleMex.Game {

    public static class EventBus {
        static readonly ILog log = LogManager.GetLogger(typeof(EventBus));
        /// <summary>
        /// An entry is created by the first AddListener for an event and is never deleted by
        /// RemoveListener, so an event keeps an empty map after its last listener goes; only
        /// Cleanup drops entries.
        /// </summary>
        static Dictionary<EventBusEvent, EventListeners> eventTable = new Dictionary<EventBusEvent, EventListeners>();

        struct ListenerInfo {
            public Delegate Listener;
        }

        class EventListeners {
            /// <summary>
            /// Keyed by the delegate itself, so adding an equal delegate again for the same event
            /// replaces its entry rather than making it run twice.
            /// </summary>
            public Dictionary<Delegate, ListenerInfo> ListenerMap = new Dictionary<Delegate, ListenerInfo>();
        }

        /// <summary>
        /// Goes above one when a listener broadcasts from inside its callback; each Broadcast
        /// raises it before calling listeners and lowers it afterwards.
        /// </summary>
        static int numberOfRunningBroadcasts = 0;
        /// <summary>
        /// Each queued action captures the EventListeners object it was enqueued for, so after
        /// Cleanup it edits a detached map and leaves newly registered listeners alone.
        /// </summary>
        static Queue<Action> delayedRemoves = new Queue<Action>();

        static void RunDelayedRemoves() {
            // A nested Broadcast that ends inside an outer one reaches here while the outer count
            // is still held, so the queue waits for the outermost call to finish.
            if (numberOfRunningBroadcasts > 0) {
                return;
            }
            while (delayedRemoves.Count > 0) {
                var f = delayedRemoves.Dequeue();
                f();
            }
        }

        public static void Broadcast(EventBusEvent messageName) {
            if (log.IsDebugEnabled) {
                log.DebugFormat("MESSENGER send message {0} ()", messageName);
            }
            var listeners = default(EventListeners);
            if (eventTable.TryGetValue(messageName, out listeners)) {
                var listenerMap = listeners.ListenerMap;
                if (listenerMap.Count == 0) {
                    if (log.IsDebugEnabled) {
                        log.DebugFormat("MESSENGER send message {0} () without recipient", messageName);
                    }
                }
                numberOfRunningBroadcasts++;
                // Copying lets listeners add or remove handlers during the loop without breaking
                // the enumeration; a listener removed by an earlier one in this loop is still
                // called, because its removal is deferred and it is already in the copy.
                foreach (var pair in new List<KeyValuePair<Delegate, ListenerInfo>>(listenerMap)) {
                    // A listener registered with parameters fails this cast and is silently
                    // skipped by the parameterless broadcast.
                    var callback = pair.Value.Listener as EventBusCallback;
                    if (callback != null) {
                        // Catching per listener keeps one failing callback from stopping the
                        // others and from leaving the running count raised.
                        try {
                            callback();
                        } catch (Exception e) {
                            if (log.IsErrorEnabled) {
                                log.Error(messageName, e);
                            }
                        }
                    }
                }
                numberOfRunningBroadcasts--;
            }
            // Deferred removals run even when the event has no listeners, once no broadcast is
            // still running.
            RunDelayedRemoves();
        }

        public static void Broadcast<T0>(EventBusEvent messageName, T0  p0) {
            if (log.IsDebugEnabled) {
                log.DebugFormat("MESSENGER send message {0} ({1})", messageName, p0);
            }
            var listeners = default(EventListeners);
            if (eventTable.TryGetValue(messageName, out listeners)) {
                var listenerMap = listeners.ListenerMap;
                if (listenerMap.Count == 0) {
                    if (log.IsDebugEnabled) {
                        log.DebugFormat("MESSENGER send message {0} ({1})  without recipient", messageName, p0);
                    }
                }
                numberOfRunningBroadcasts++;
                foreach (var pair in new List<KeyValuePair<Delegate, ListenerInfo>>(listenerMap)) {
                    // The match is on the exact delegate type: a listener added as
                    // EventBusCallback<int> is skipped by Broadcast(evt, 5L), where T0 is inferred
                    // as long.
                    var callback = pair.Value.Listener as EventBusCallback<T0>;
                    if (callback != null) {
                        try {
                            callback(p0);
                        } catch (Exception e) {
                            if (log.IsErrorEnabled) {
                                log.Error(messageName, e);
                            }
                        }
                    }
                }
                numberOfRunningBroadcasts--;
            }
            RunDelayedRemoves();
        }


        public static void Broadcast<T0, T1>(EventBusEvent messageName, T0  p0, T1  p1) {
            if (log.IsDebugEnabled) {
                log.DebugFormat("MESSENGER send message {0} ({1}, {2})", messageName, p0, p1);
            }
            var listeners = default(EventListeners);
            if (eventTable.TryGetValue(messageName, out listeners)) {
                var listenerMap = listeners.ListenerMap;
                if (listenerMap.Count == 0) {
                    if (log.IsDebugEnabled) {
                        log.DebugFormat("MESSENGER send message {0} ({1}, {2}) without recipient", messageName, p0, p1);
                    }
                }
                numberOfRunningBroadcasts++;
                // Follows the same copy-and-count pattern as the other overloads, matching
                // EventBusCallback<T0, T1> exactly.
                foreach (var pair in new List<KeyValuePair<Delegate, ListenerInfo>>(listenerMap)) {
                    var callback = pair.Value.Listener as EventBusCallback<T0, T1>;
                    if (callback != null) {
                        try {
                            callback(p0, p1);
                        } catch (Exception e) {
                            if (log.IsErrorEnabled) {
                                log.Error(messageName, e);
                            }
                        }
                    }
                }
                numberOfRunningBroadcasts--;
            }
            RunDelayedRemoves();
        }

        public static void Broadcast<T0, T1, T2>(EventBusEvent messageName, T0  p0, T1  p1, T2  p2) {
            if (log.IsDebugEnabled) {
                log.DebugFormat("MESSENGER send message {0} ({1}, {2}, {3})", messageName, p0, p1, p2);
            }
            var listeners = default(EventListeners);
            if (eventTable.TryGetValue(messageName, out listeners)) {
                var listenerMap = listeners.ListenerMap;
                if (listenerMap.Count == 0) {
                    if (log.IsDebugEnabled) {
                        log.DebugFormat("MESSENGER send message {0} ({1}, {2}, {3}) without recipient", messageName, p0, p1, p2);
                    }
                }
                numberOfRunningBroadcasts++;
                foreach (var pair in new List<KeyValuePair<Delegate, ListenerInfo>>(listenerMap)) {
                    var callback = pair.Value.Listener as EventBusCallback<T0, T1, T2>;
                    if (callback != null) {
                        try {
                            callback(p0, p1, p2);
                        } catch (Exception e) {
                            if (log.IsErrorEnabled) {
                                log.Error(messageName, e);
                            }
                        }
                    }
                }                                                                
                numberOfRunningBroadcasts--;
            }
            RunDelayedRemoves();
        }


        private static void AddListenerInternal(EventBusEvent messageName, Delegate handler) {
            if (log.IsDebugEnabled) {
                log.DebugFormat("MESSENGER add listener {0} at {1}", handler, messageName);
            }
            if (!eventTable.ContainsKey(messageName)) {
                eventTable[messageName] = new EventListeners();
            }
            // Adding while a broadcast is running changes the map; broadcasts iterate over a
            // copy of it.
            eventTable[messageName].ListenerMap[handler] = new ListenerInfo() {
                Listener = handler,
            };
        }

        /// <summary>
        /// The typed AddListener and RemoveListener overloads only fix the delegate type, and that
        /// type decides which Broadcast overload will call the handler.
        /// </summary>
        public static void AddListener(EventBusEvent messageName, EventBusCallback handler) {
            AddListenerInternal(messageName, handler);
        }
        public static void AddListener<T0>(EventBusEvent messageName, EventBusCallback<T0> handler) {
            AddListenerInternal(messageName, handler);
        }
        public static void AddListener<T0, T1>(EventBusEvent messageName, EventBusCallback<T0, T1> handler) {
            AddListenerInternal(messageName, handler);
        }
        public static void AddListener<T0, T1, T2>(EventBusEvent messageName, EventBusCallback<T0, T1, T2> handler) {
            AddListenerInternal(messageName, handler);
        }


        public static void RemoveListener(EventBusEvent messageName, EventBusCallback handler) {
            RemoveListenerInternal(messageName, handler);
        }

        private static void RemoveListenerInternal(EventBusEvent messageName, Delegate handler) {
            if (log.IsDebugEnabled) {
                log.DebugFormat("MESSENGER remove listener {0} at {1}", handler, messageName);
            }
            // Unknown events and unknown handlers are ignored, whether or not a broadcast is
            // running.
            if (eventTable.ContainsKey(messageName)) {
                var listeners = eventTable[messageName];
                if (listeners.ListenerMap.ContainsKey(handler)) {
                    // Outside any broadcast the removal is immediate. During one it is queued, so
                    // the handler stays in the map until the outermost broadcast finishes.
                    if (numberOfRunningBroadcasts == 0) {
                        listeners.ListenerMap.Remove(handler);
                    } else {
                        delayedRemoves.Enqueue(delegate {
                            listeners.ListenerMap.Remove(handler);
                        });
                    }
                }
            }
        }

        public static void RemoveListener<T0>(EventBusEvent messageName, EventBusCallback<T0> handler) {
            RemoveListenerInternal(messageName, handler);
        }
        public static void RemoveListener<T0, T1>(EventBusEvent messageName, EventBusCallback<T0, T1> handler) {
            RemoveListenerInternal(messageName, handler);
        }
        public static void RemoveListener<T0, T1, T2>(EventBusEvent messageName, EventBusCallback<T0, T1, T2> handler) {
            RemoveListenerInternal(messageName, handler);
        }

        /// <summary>
        /// Clears listener registrations only; removals already queued stay queued and run after
        /// the next broadcast.
        /// </summary>
        public static void Cleanup() {
            eventTable.Clear();
        }
    }
}
