/*
 * Plain enums for chat channels, weapon and armor kinds, and skill families. The two GOZOMB
 * members belong to different enum types, so they are distinct values. Each list's first member is
 * its default.
 */
namespace SelleMex.Data
{
    public enum ChatMessageType
    {
        GLOBAL, LOCAL, CLAN, PARTY, SYSTEM, HELP, CLUSTER, WHISPER
    }

    public enum WeaponType
    {
        SCYTHE,
        STAFF,
        BOW,
        TOTEM,
        SLING,
        SWORD,
        SPEAR,
        DAGGERS,
        GOZOMB, NO_WEAPON
    }

    public enum ArmorType
    {
        ROBE,
        LEATHER,
        SPLINT,
        CLOTH,
        TATTOO,
        BACKPACK,
        HIDE,
        FUR,
        GOZOMB, NO_ARMOR
    }

    public enum SkillFamily
    {
        ORPHAN,
        WEAPON,
        ARMOR, UNDEFINED
    }


}
