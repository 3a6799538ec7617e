using log4net;
using System;
using System.Collections.Generic;

namespace SelleMex.Game
{
    /// <summary>
    /// Static event bus for broadcasting messages to listeners registered per message name and id.
    /// </summary>
    public static class EventBusId
    {
        /// <summary>
        /// Private object used to lock for sync.
        /// </summary>
        private static object syncRoot = new object();

        /// <summary>
        /// Log 4 net.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(typeof(EventBusId));

        /// <summary>
        /// Table mapping message names to callbacks.
        /// </summary>
        private static Dictionary<EventBusIdEvent, Dictionary<int, HashSet<Delegate>>> eventTableId = new Dictionary<EventBusIdEvent, Dictionary<int, HashSet<Delegate>>>();

        /// <summary>
        /// Number of running broadcasts.
        /// </summary>
        private static int numberOfRunningBroadcasts = 0;

        /// <summary>
        /// Delayed add and remove operations.
        /// </summary>
        private static Queue<Action> delayedChanges = new Queue<Action>();

        #region Broadcast

        /// <summary>
        /// Sends messages.
        /// </summary>
        /// <param name="messageName">The message name.</param>
        public static void Broadcast(EventBusIdEvent messageName, int id)
        {
            // The lock is held for the whole broadcast, so callbacks run under it and may re-enter
            // AddListener or RemoveListener on the same thread, because Monitor locks are
            // reentrant.
            lock (syncRoot)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MESSENGER send message {0} ()", messageName);
                }

                // Only listeners registered for this exact id are notified; listeners of other ids
                // for the same message get nothing.
                HashSet<Delegate> idListeners = TryToGetIdListeners(messageName, id);
                if (idListeners != null)
                {
                    // This only fires when every listener for the id has been removed and the set
                    // is left empty; a message or id that was never registered gives null and logs
                    // nothing.
                    if (idListeners.Count == 0 && log.IsDebugEnabled)
                    {
                        log.DebugFormat("MESSENGER send message {0} () without recipient", messageName);
                    }

                    // While this count is above zero, RemoveListenerInternal queues removals
                    // instead of changing the set, because removing from a HashSet during foreach
                    // would throw.
                    numberOfRunningBroadcasts++;
                    
                    // Adding a listener for the same message and id inside a callback is queued
                    // like a removal, so this set does not change during the foreach.
                    foreach (Delegate d in idListeners)
                    {
                        // Handlers registered with a different argument count share this set but
                        // fail the cast and are skipped silently.
                        EventBusIdCallback callback = d as EventBusIdCallback;
                        if (callback != null)
                        {
                            // A failing listener is logged and skipped, so one exception does not
                            // stop the remaining listeners from being called.
                            try
                            {
                                callback(id); 
                            }
                            catch (Exception ex)
                            {
                                if (log.IsErrorEnabled)
                                {
                                    log.Error(messageName, ex);
                                }
                            }
                        }
                    }

                    numberOfRunningBroadcasts--;
                }

                // Changes queued by callbacks are applied here once no broadcast is running,
                // whether or not any listener was found.
                RunDelayedChanges();
            }
        }
        /// <summary>
        /// Sends messages.
        /// </summary>
        /// <typeparam name="T0">Type of message argument</typeparam>
        /// <param name="messageName">The message name.</param>
        /// <param name="p0">Message argument.</param>
        public static void Broadcast<T0>(EventBusIdEvent messageName, int id, T0 p0)
        {
            lock (syncRoot)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MESSENGER send message {0} ({1})", messageName, p0);
                }

                HashSet<Delegate> idListeners = TryToGetIdListeners(messageName, id);
                if (idListeners != null)
                {
                    if (idListeners.Count == 0 && log.IsDebugEnabled)
                    {
                        log.DebugFormat("MESSENGER send message {0} ({1})  without recipient", messageName, p0);
                    }

                    // Same counter as the no-argument overload; the removal deferral depends on
                    // every overload raising and lowering it around the loop.
                    numberOfRunningBroadcasts++;

                    foreach (Delegate d in idListeners)
                    {
                        // The argument types must match exactly; a handler for another T0 is not
                        // invoked.
                        EventBusIdCallback<T0> callback = d as EventBusIdCallback<T0>;
                        if (callback != null)
                        {
                            try
                            {
                                callback(id, p0);
                            }
                            catch (Exception ex)
                            {
                                if (log.IsErrorEnabled)
                                {
                                    log.Error(messageName, ex);
                                }
                            }
                        }
                    }

                    numberOfRunningBroadcasts--;
                }

                RunDelayedChanges();
            }
        }

        /// <summary>
        /// Sends messages.
        /// </summary>
        /// <param name="messageName">The message name.</param>
        /// <param name="p0">Message argument.</param>
        /// <param name="p1">Message argument.</param>
        /// <typeparam name="T0">Type of message argument.</typeparam>
        /// <typeparam name="T1">Type of message argument.</typeparam>
        public static void Broadcast<T0, T1>(EventBusIdEvent messageName, int id, T0 p0, T1 p1)
        {
            lock (syncRoot)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MESSENGER send message {0} ({1}, {2})", messageName, p0, p1);
                }

                HashSet<Delegate> idListeners = TryToGetIdListeners(messageName, id);
                if (idListeners != null)
                {
                    if (idListeners.Count == 0 && log.IsDebugEnabled)
                    {
                        log.DebugFormat("MESSENGER send message {0} ({1}, {2}) without recipient", messageName, p0, p1);
                    }

                    // The counter is raised and lowered around the loop, as in the other
                    // overloads.
                    numberOfRunningBroadcasts++;

                    foreach (Delegate d in idListeners)
                    {
                        // Only handlers of exactly EventBusIdCallback<T0, T1> are invoked.
                        EventBusIdCallback<T0, T1> callback = d as EventBusIdCallback<T0, T1>;
                        if (callback != null)
                        {
                            try
                            {
                                callback(id, p0, p1);
                            }
                            catch (Exception ex)
                            {
                                if (log.IsErrorEnabled)
                                {
                                    log.Error(messageName, ex);
                                }
                            }
                        }
                    }

                    numberOfRunningBroadcasts--;
                }

                RunDelayedChanges();
            }
        }

        /// <summary>
        /// Try to get id listeners for event bus.
        /// </summary>
        /// <returns></returns>
        private static HashSet<Delegate> TryToGetIdListeners(EventBusIdEvent messageName, int id)
        {
            // Both lookup levels must hit; a missing message name or a missing id gives null, not
            // an empty set.
            if (eventTableId.TryGetValue(messageName, out var dict) && dict.TryGetValue(id, out var idListeners))
            {
                return idListeners;
            }
            return null;
        }

        /// <summary>
        /// Sends messages.
        /// </summary>
        /// <param name="messageName">The message name.</param>
        /// <param name="p0">Message argument.</param>
        /// <param name="p1">Message argument.</param>
        /// <param name="p2">Message argument.</param>
        /// <typeparam name="T0">Type of message argument.</typeparam>
        /// <typeparam name="T1">Type of message argument.</typeparam>
        /// <typeparam name="T2">Type of message argument.</typeparam>
        public static void Broadcast<T0, T1, T2>(EventBusIdEvent messageName, int id, T0 p0, T1 p1, T2 p2)
        {
            lock (syncRoot)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MESSENGER send message {0} ({1}, {2}, {3})", messageName, p0, p1, p2);
                }

                HashSet<Delegate> idListeners = TryToGetIdListeners(messageName, id);
                if (idListeners != null)
                {
                    if (idListeners.Count == 0 && log.IsDebugEnabled)
                    {
                        log.DebugFormat("MESSENGER send message {0} ({1}, {2}, {3}) without recipient", messageName, p0, p1, p2);
                    }

                    // The counter is raised and lowered around the loop, as in the other
                    // overloads.
                    numberOfRunningBroadcasts++;

                    foreach (Delegate d in idListeners)
                    {
                        // Only handlers of exactly EventBusIdCallback<T0, T1, T2> are invoked.
                        EventBusIdCallback<T0, T1, T2> callback = d as EventBusIdCallback<T0, T1, T2>;
                        if (callback != null)
                        {
                            try
                            {
                                callback(id, p0, p1, p2);
                            }
                            catch (Exception ex)
                            {
                                if (log.IsErrorEnabled)
                                {
                                    log.Error(messageName, ex);
                                }
                            }
                        }
                    }

                    numberOfRunningBroadcasts--;
                }

                RunDelayedChanges();
            }
        }

        /// <summary>
        /// Runs the delayed add and remove operations.
        /// </summary>
        private static void RunDelayedChanges()
        {
            lock (syncRoot)
            {
                // Actions are applied in the order they were queued, only once no broadcast is
                // running; each changes the set it captured when it was queued.
                while (numberOfRunningBroadcasts == 0 && delayedChanges.Count > 0)
                {
                    Action action = delayedChanges.Dequeue();
                    action();
                }
            }
        }
        #endregion

        #region AddListener

        /// <summary>
        /// Checks casting type of messageName and handler.
        /// </summary>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler.</param>
        private static void AddListenerInternal(EventBusIdEvent messageName, int id, Delegate handler)
        {
            lock (syncRoot)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MESSENGER add listener {0} at {1}", handler, messageName);
                }

                // The per-message and per-id tables are created lazily on the first add and are
                // never pruned, even once they are empty.
                if (!eventTableId.TryGetValue(messageName, out var dict))
                {
                    dict = new Dictionary<int, HashSet<Delegate>>();
                    eventTableId[messageName] = dict;
                }

                if (!dict.TryGetValue(id, out var delegateList))
                {
                    delegateList = new HashSet<Delegate>();
                    dict[id] = delegateList;
                }

                // HashSet keeps a handler only once, so adding the same delegate twice registers
                // it once and one remove takes it out.
                if (numberOfRunningBroadcasts == 0)
                {
                    delegateList.Add(handler);
                }
                else
                {
                    delayedChanges.Enqueue(delegate
                    {
                        delegateList.Add(handler);
                    });
                }
            }
        }

        /// <summary>
        /// Adds the listener.
        /// </summary>
        /// <remarks>
        /// This variant is used when the broadcaster has no arguments.
        /// </remarks>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to add.</param>
        public static void AddListener(EventBusIdEvent messageName, int id, EventBusIdCallback handler)
        {
            AddListenerInternal(messageName, id, handler);
        }

        /// <summary>
        /// Adds the listener.
        /// </summary>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to add.</param>
        /// <typeparam name="T0">Type of message argument.</typeparam>
        public static void AddListener<T0>(EventBusIdEvent messageName, int id, EventBusIdCallback<T0> handler)
        {
            AddListenerInternal(messageName, id, handler);
        }

        /// <summary>
        /// Adds the listener.
        /// </summary>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to add.</param>
        /// <typeparam name="T0">Type of message argument.</typeparam>
        /// <typeparam name="T1">Type of message argument.</typeparam>
        public static void AddListener<T0, T1>(EventBusIdEvent messageName, int id, EventBusIdCallback<T0, T1> handler)
        {
            AddListenerInternal(messageName, id, handler);
        }

        /// <summary>
        /// Adds the listener.
        /// </summary>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to add.</param>
        /// <typeparam name="T0">Type of message argument.</typeparam>
        /// <typeparam name="T1">Type of message argument.</typeparam>
        /// <typeparam name="T2">Type of message argument.</typeparam>
        public static void AddListener<T0, T1, T2>(EventBusIdEvent messageName, int id, EventBusIdCallback<T0, T1, T2> handler)
        {
            AddListenerInternal(messageName, id, handler);
        }

        #endregion

        #region RemoveListener
        /// <summary>
        /// Removes a listener.
        /// </summary>
        /// <remarks>
        /// The argument count must match the ones the listener has been added with.
        /// </remarks>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to remove.</param>
        public static void RemoveListener(EventBusIdEvent messageName, int id, EventBusIdCallback handler)
        {
            RemoveListenerInternal(messageName, id, handler);
        }

        /// <summary>
        /// Tries to remove a listener.
        /// </summary>
        /// <remarks>
        /// The argument count must match the ones the listener has been added with.
        /// </remarks>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to remove ,must be type of <see cref="EventBusIdCallback"/> or <see cref="EventBusIdCallback{T0}"/> or <see cref="EventBusIdCallback{T0, T1}"/> or <see cref="EventBusIdCallback{T0, T1, T2}"/>.</param>
        private static void RemoveListenerInternal(EventBusIdEvent messageName, int id, Delegate handler)
        {
            HashSet<Delegate> listeners;
            lock (syncRoot)
            {
                if (log.IsDebugEnabled)
                {
                    log.DebugFormat("MESSENGER remove listener {0} at {1}", handler, messageName);
                }

                listeners = TryToGetIdListeners(messageName, id);
                if (listeners != null && listeners.Contains(handler))
                {
                    // Removal is deferred while any broadcast is running, including a nested one
                    // from inside a callback, so the set being iterated is never changed.
                    if (numberOfRunningBroadcasts == 0)
                    {
                        listeners.Remove(handler);
                    }
                    else
                    {
                        // The lambda captures this exact set, so a Cleanup before the queue runs
                        // makes the removal act on a set that is no longer in the table.
                        delayedChanges.Enqueue(delegate
                        {
                            listeners.Remove(handler);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Removes a listener.
        /// </summary>
        /// <remarks>
        /// The argument count must match the ones the listener has been added with.
        /// </remarks>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to remove.</param>
        /// <typeparam name="T0">Type of message argument.</typeparam>
        public static void RemoveListener<T0>(EventBusIdEvent messageName, int id, EventBusIdCallback<T0> handler)
        {
            RemoveListenerInternal(messageName, id, handler);
        }

        /// <summary>
        /// Removes a listener.
        /// </summary>
        /// <remarks>
        /// The argument count must match the ones the listener has been added with.
        /// </remarks>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to remove.</param>
        /// <typeparam name="T0">Type of message argument.</typeparam>
        /// <typeparam name="T1">Type of message argument.</typeparam>
        public static void RemoveListener<T0, T1>(EventBusIdEvent messageName, int id, EventBusIdCallback<T0, T1> handler)
        {
            RemoveListenerInternal(messageName, id, handler);
        }

        /// <summary>
        /// Removes a listener.
        /// </summary>
        /// <remarks>
        /// The argument count must match the ones the listener has been added with.
        /// </remarks>
        /// <param name="messageName">The message name.</param>
        /// <param name="handler">The handler to remove.</param>
        /// <typeparam name="T0">Type of message argument.</typeparam>
        /// <typeparam name="T1">Type of message argument.</typeparam>
        /// <typeparam name="T2">Type of message argument.</typeparam>
        public static void RemoveListener<T0, T1, T2>(EventBusIdEvent messageName, int id, EventBusIdCallback<T0, T1, T2> handler)
        {
            RemoveListenerInternal(messageName, id, handler);
        }

        /// <summary>
        /// 清理所有事件监听.
        /// </summary>
        public static void Cleanup()
        {

            lock (syncRoot)
            {
                // This drops all registrations, but queued delayed removals and the
                // running-broadcast counter are left untouched.
                eventTableId.Clear();
            }
        }

        #endregion
        
    }
}
