// Vendored fragment of the Promises library (jQuery-style Deferred): the Promise interfaces, moved from src/Promises.
using System;
using System.Collections.Generic;

namespace Promises
{
    /// <summary>
    /// Each registration returns the promise so calls can chain. Done runs on success, Fail on
    /// rejection, and Always on both.
    /// </summary>
    public interface Promise
    {
        // Then
        Promise Done(Action callback);
        Promise Fail(Action callback);
        Promise Always(Action callback);

        // Info
        bool IsRejected { get; }
        bool IsResolved { get; }
        bool IsFulfilled { get; }
    }

    /// <summary>
    /// Typed form that passes the result value to each callback.
    /// </summary>
    public interface Promise<T> : Promise
    {
        Promise<T> Done(Action<T> callback);
        Promise<T> Done(IEnumerable<Action<T>> callbacks);
        Promise<T> Fail(Action<T> callback);
        Promise<T> Fail(IEnumerable<Action<T>> callbacks);
        Promise<T> Always(Action<T> callback);
        Promise<T> Always(IEnumerable<Action<T>> callbacks);
    }
}
