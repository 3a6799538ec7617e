/*
 * Stands in wherever an ICounter is required but nothing should be counted: only the name is
 * stored, every change returns 0 and the type reports Undefined.
 */
namespace SelleMex.Counter
{
    /// <summary>
    /// Counter that records nothing: every change answers 0.
    /// </summary>
    public class CounterNop : ICounter
    {
        public CounterNop(string name)
        {
            Name = name;
        }

        public long Decrement() { return 0; }
        public float GetNextValue() { return 0; }
        public long Increment() { return 0; }
        public long IncrementBy(long value) { return 0; }
        public CounterType CounterType { get { return CounterType.Undefined; } }
        public string Name { get; private set; }
    }
}
