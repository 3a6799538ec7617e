/*
 * Delivers each published message synchronously, on the publishing thread, to every current
 * subscriber. Publish queues the message and, unless a delivery loop is already running, drains
 * the queue under one lock, so receivers handle one message at a time in publish order. A Publish
 * from another thread waits for that lock. Subscribe returns a handle whose Dispose removes that
 * receiver.
 */
using System;
using System.Collections.Generic;
using PrilaRia.Common.Messages;

namespace PrilaRia.Common.Messages {
    public class MessageChannelBlocking<T> : MessageChannel<T> {
        /// <summary>
        /// Dispose runs its action only once; later calls do nothing.
        /// </summary>
        private class Sub : IDisposable {
            private Action disposeCall;

            public Sub(Action disposeCall) {
                this.disposeCall = disposeCall;
            }

            public void Dispose() {
                if (disposeCall != null) {
                    disposeCall();
                }
                disposeCall = null;
            }
        }

        private List<Action<T>> subscribers = new List<Action<T>>();
        private Queue<T> queuedMessages = new Queue<T>();
        private object syncRoot = new object();
        private bool isDelivering;

        public override IDisposable Subscribe(Action<T> receive) {
            lock (syncRoot) {
                var sub = new Sub(() => {
                    lock (syncRoot) {
                        // List.Remove drops only the first matching delegate, so a receiver
                        // subscribed twice still gets messages after one of its handles is
                        // disposed.
                        subscribers.Remove(receive);
                    }
                });
                subscribers.Add(receive);
                return sub;
            }
        }

        public override void ClearSubscribers() {
            lock (syncRoot) {
                subscribers.Clear();
            }
        }

        public override bool Publish(T msg) {
            lock (syncRoot) {
                // A receiver that publishes from inside its callback re-enters the same lock on
                // the same thread, so the message is only queued there and delivered by the
                // outermost Publish's loop rather than recursively.
                queuedMessages.Enqueue(msg);
                if (isDelivering) {
                    return true;
                }
                isDelivering = true;
                try {
                    while (queuedMessages.Count > 0) {
                        // If a receiver throws, the exception leaves Publish, the remaining
                        // receivers of that message are skipped, and any messages still queued
                        // wait for the next Publish.
                        DeliverOne();
                    }
                } finally {
                    isDelivering = false;
                }
                // Returns true in every case, including when the message was only queued.
                return true;
            }
        }

        private void DeliverOne() {
            if (queuedMessages.Count > 0) {
                var msg = queuedMessages.Dequeue();

                // The snapshot lets receivers subscribe or unsubscribe during delivery; a receiver
                // removed mid-delivery still gets the current message.
                Action<T>[] subscribersClone = subscribers.ToArray();
                foreach (Action<T> receiver in subscribersClone) {
                    if (receiver != null) {
                        receiver(msg);
                    }
                }
            }
        }
    }
}
