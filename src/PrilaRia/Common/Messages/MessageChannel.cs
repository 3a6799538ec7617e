/*
 * Abstract channel that both subscribes to and publishes messages of type T, with disposal
 * inherited from Disposable.
 */
using System;
using PrilaRia.Common.Messages;

namespace PrilaRia.Common.Messages {
    public abstract class MessageChannel<T> : Disposable, ISubscriber<T>, IPublisher<T> {
        // ISubscriber<T>
        public abstract IDisposable Subscribe(Action<T> receive);
        public abstract void ClearSubscribers();

        // IPublisher<T>
        public abstract bool Publish(T msg);
    }
}
