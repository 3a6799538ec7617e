/*
 * Exposes game metrics as shared static ICounter fields, each a CounterNop under its own name. The
 * fields are writable, so another ICounter can be assigned in place.
 */
namespace SelleMex.Counter
{
    public static class CounterGroupGame
    {
        public static ICounter TicksPerSeconds = new CounterNop("TicksPerSeconds");
        public static ICounter TickTimeMilliseconds = new CounterNop("TickTimeMilliseconds");
        public static ICounter BetweenTimeMilliseconds = new CounterNop("BetweenTimeMilliseconds");
        public static ICounter PlayersInGame = new CounterNop("PlayersInGame");
        public static ICounter EntitySpawns = new CounterNop("EntitySpawns");
        public static ICounter EntityNumber = new CounterNop("EntityNumber");
    }
}
