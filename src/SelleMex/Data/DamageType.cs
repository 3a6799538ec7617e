/*
 * Two plain enums, whose first members, TRUE_DMG and NONE, are their default values.
 */
namespace SelleMex.Data
{
    public enum DamageType
    {
        TRUE_DMG, PHYSICAL_DMG, MENTAL_DMG
    }

    public enum SelectionType
    {
        NONE, OBJECT, CHARACTER
    }
}
