/*
 * Bounded producer/consumer queue guarded by one monitor. Enqueue blocks while _Size items are
 * held, Dequeue blocks while it is empty, and Quit wakes every waiter. With a size of 0, Enqueue
 * blocks until Quit.
 */
using System.Collections.Generic;
using System.Threading;

namespace SelleMex.Utils {
public class BlockingQueue<T> {
    readonly Queue<T> _Queue = new Queue<T>();
    readonly object _Key = new object();
    readonly int _Size;
    bool _Quit = false;

    public BlockingQueue(int size) {
        _Size = size;
    }

    public void Quit() {
        lock (_Key) {
            _Quit = true;
            Monitor.PulseAll(_Key);
        }
    }

    public bool Enqueue(T t) {
        lock (_Key) {
            while (!_Quit && _Queue.Count >= _Size)
                Monitor.Wait(_Key);
            if (_Quit)
                return false;
            _Queue.Enqueue(t);
            // PulseAll rather than Pulse, because producers and consumers wait on the same object
            // and a single pulse could wake the wrong side.
            Monitor.PulseAll(_Key);
        }
        return true;
    }

    public bool Dequeue(out T t) {
        t = default(T);
        lock (_Key) {
            while (!_Quit && _Queue.Count == 0)
                Monitor.Wait(_Key);
            // After Quit, Dequeue still drains the remaining items and fails only once the queue
            // is empty, whereas Enqueue refuses at once.
            if (_Queue.Count == 0)
                return false;
            t = _Queue.Dequeue();
            Monitor.PulseAll(_Key);
        }
        return true;
    }
}
}
