/*
 * Counter contracts. CounterType tags how a counter's value is interpreted, ITracking records
 * metrics under string keys, and ICounter changes a long count and produces a float through
 * GetNextValue.
 */
namespace SelleMex.Counter
{
    public enum CounterType
    {

        Undefined,
        Numeric, //singular  ## Number
        Average, //average   ## Number ## Count
        CountPerSecound //average ##CPS  ## Count
    }

    public interface ITracking{
        void Increment(string key, int value);
        void Decrement(string key, int value);
        void Notify(string key);
        void Timing(string key, int value);
        void Set(string key, int value);
    }

    public interface ICounter
    {
        long Decrement();
        float GetNextValue();
        long Increment();
        long IncrementBy(long value);
        CounterType CounterType { get; }
        string Name { get; }
    }
}
