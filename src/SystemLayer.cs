/// <summary>
/// Layer of the systems that keep the game's bookkeeping (parties, playtime, opportunities,
/// position sharing); they run first in their loop.
/// </summary>
public static class SystemLayer
{
    public const int System = 0;
}
