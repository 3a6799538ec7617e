/*
 * Implements ITracking with empty bodies. Every increment, decrement, timing, set and notify call
 * returns without doing anything.
 */
namespace SelleMex.Counter
{
    public class TrackingNop : ITracking
    {
        public void Increment(string key, int value)
        {
        }

        public void Decrement(string key, int value)
        {
        }

        public void Timing(string key, int value)
        {
        }

        public void Set(string key, int value)
        {
        }

        public void Notify(string key)
        {
        }
    }
}
