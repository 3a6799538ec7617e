/*
 * Two plain enums, whose first members, NOTHING and NONE, are each type's default value.
 */
namespace SelleMex.Data
{
    public enum InteractionType
    {
        NOTHING,OPEN,TALK,BUILD,USE,LOOT,TRAIN,CRAFT,BIND, ACTIVATE, OPEN_DOOR
    }

    public enum FactionType
    {
        NONE,
        PLAYER,
        MOBS
    }
}
