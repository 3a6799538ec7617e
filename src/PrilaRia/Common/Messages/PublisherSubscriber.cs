/*
 * Generic publish/subscribe contracts, where Subscribe hands back an IDisposable tied to the
 * registered callback.
 */
using System;

namespace PrilaRia.Common.Messages
{
    public interface IPublisher<in T>
    {
        bool Publish(T msg);
    }
    public interface ISubscriber<out T>
    {
        IDisposable Subscribe(Action<T> receive);
        void ClearSubscribers();
    }
}
