/*
 * Decides whether an entity satisfies skill query flags according to whether it is alive. An
 * entity with a character component is checked against the character alive and dead flags.
 * Otherwise its health component is checked against the health flags. An entity with neither
 * matches only when the inanimate flag is set.
 */
using Artemis;
using SelleMex.Game.Skills;

namespace SelleMex.Game.Helpers
{
    public static class SkillGameInterfaceHelper
    {
        public static bool IsEntityMatchingQueryFlags(Entity e, QueryFlags flags)
        {
            // A null entity never matches any flags.
            if (e == null) {
                return false;
            }

            ACCharacter character = e.GetComponent<ACCharacter>();
            ACHealth health = e.GetComponent<ACHealth>();

            // An entity with both components is judged by its character alone, so the health flags
            // are ignored for it.
            if(character != null) {
                if(!character.IsDead && (flags & QueryFlags.QUERY_CHARACTER_ALIVE) == QueryFlags.QUERY_CHARACTER_ALIVE) {
                    return true;
                } else if (character.IsDead && (flags & QueryFlags.QUERY_CHARACTER_DEAD) == QueryFlags.QUERY_CHARACTER_DEAD) {
                    return true;
                }
            } else if (health != null) {
                if (!health.IsDead && (flags & QueryFlags.QUERY_HEALTH_ALIVE) == QueryFlags.QUERY_HEALTH_ALIVE) {
                    return true;
                } else if(health.IsDead && (flags & QueryFlags.QUERY_HEALTH_DEAD) == QueryFlags.QUERY_HEALTH_DEAD) {
                    return true;
                }
            } else {
                // Inanimate, so only return true if we are looking for inanimate
                return ((flags & QueryFlags.QUERY_INANIMATE) == QueryFlags.QUERY_INANIMATE);
            }
            return false;
        }
    }
}
