// Stand-in for the old OptimizedPriorityQueue API (HeapPriorityQueue<T>, PriorityQueueNode, double priorities): hands on to the served package's SimplePriorityQueue.
extern alias PriorityQueuePackage;
using System.Collections;
using System.Collections.Generic;

namespace Priority_Queue
{
    public class PriorityQueueNode
    {
        // The priority the node was last queued with; a subclass may also set it itself.
        public double Priority { get; set; }
    }

    public interface IPriorityQueue<T> : IEnumerable<T> where T : PriorityQueueNode
    {
        void Enqueue(T node, double priority);
        T Dequeue();
        void Remove(T node);
        void UpdatePriority(T node, double priority);
        T First { get; }
        int Count { get; }
    }

    // Lowest priority first, ties in the order they were queued. The queue grows past maxNodes when needed.
    public sealed class HeapPriorityQueue<T> : IPriorityQueue<T> where T : PriorityQueueNode
    {
        readonly PriorityQueuePackage::Priority_Queue.SimplePriorityQueue<T, double> queue = new PriorityQueuePackage::Priority_Queue.SimplePriorityQueue<T, double>();

        public HeapPriorityQueue(int maxNodes) { }

        public int Count { get { return queue.Count; } }

        // The first node, or null when the queue is empty.
        public T First
        {
            get {
                T first;
                return queue.TryFirst(out first) ? first : null;
            }
        }

        public void Enqueue(T node, double priority)
        {
            node.Priority = priority;
            queue.Enqueue(node, priority);
        }

        public T Dequeue() { return queue.Dequeue(); }

        // A node that is not queued is ignored.
        public void Remove(T node) { queue.TryRemove(node); }

        public void UpdatePriority(T node, double priority)
        {
            node.Priority = priority;
            queue.TryUpdatePriority(node, priority);
        }

        public IEnumerator<T> GetEnumerator() { return queue.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
