using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data.Item
{
    [ProtoContract]
    public class Item
    {
        [ProtoMember(1)]
        public int Id; // our own id
        [ProtoMember(2)]
        public int DefinitionId; // a reference to the item definition

        [ProtoMember(3)]
        public int Stacks; // amount of items in this stacks

        [ProtoMember(4)]
        public int Level; // level of the item (1-500)
        [ProtoMember(5)]
        public int Param; // additional parameter that depends on the item (e.g. for roofs this can set a roof posture)


        [ProtoMember(6)]
        public float StatsHpChange; // How much HP did this item change, you can change this if you adjust the item parameter
        [ProtoMember(7)]
        public float StatsEnergyChange; // How much energy did this item change, you can change this if you adjust the item parameter
        [ProtoMember(8)]
        public float StatsDeterminationChange; // How much determination did this item change, you can change this if you adjust the item parameter
        [ProtoMember(9)] // not within the recipe
        public float StatsSpeedChange; // How much speed did this item change, you can change this if you adjust the item parameter
        [ProtoMember(10)]
        public float StatsChangePhysicalResistance; // How much phisical resistance did this item change, you can change this if you adjust the item parameter
        [ProtoMember(11)]
        public float StatsChangeMentalResistance; // How much mental resistance did this item change, you can change this if you adjust the item parameter
        [ProtoMember(12)]
        public float StatsChangeCastSpeed; // How much cast speed did this item change, you can change this if you adjust the item parameter
        [ProtoMember(13)]
        public float StatsChangeRefreshSpeed; // How much refresh speed did this item change, you can change this if you adjust the item parameter



        [ProtoMember(14)]
        public string NameItem; // string name of the item, you can change this if you adjust the item parameter
        [ProtoMember(15)]
        public string NameCreator; // string creator of the item, stored at time of creation
        [ProtoMember(16)]
        public long CreatorUniqueEntityId; // Items will be marked with the creator, set to 0 if nobody created it (e.g. Loot)
        [ProtoMember(17)]
        public int CraftedWithRecipeId; // Set to 0 if not created using a recipe (e.g. Loot, or trade)
        [ProtoMember(18)]
        public float ParamFloat; // Additional float parameter
        [ProtoMember(19)]
        public string ParamString; // Additional string parameter
        [ProtoMember(20)]
        public float ParamFloat2; // Additional float parameter 2, e.g. max hp or max ammo
        [ProtoMember(21)]
        public long ParamEntityUniqueId; // Unique Id of an entity stored in this item
        [ProtoMember(22)]
        public bool IsMergedFromInventory;

        public override string ToString()
        {
            return string.Format("[Item Id={0} DefId={1} Stacks={2} Level={3} Param={4}]", Id, DefinitionId, Stacks, Level, Param);
        }


        /// <summary>
        /// Every other field keeps its default, for example CreatorUniqueEntityId 0 and
        /// CraftedWithRecipeId 0.
        /// </summary>
        public static Item Create(int itemId, int definitionId, int stacks = 1, int level = 0)
        {
            return new Item()
            {
                Id = itemId,
                DefinitionId = definitionId,
                Stacks = stacks,
                Level = level
            };
        }


        /// <summary>
        /// XOR of every field, so two fields that swap equal values give the same hash. Use this
        /// only together with ContentEquals.
        /// </summary>
        public int ContentHash()
        {
            return
                Id.GetHashCode() ^
                DefinitionId.GetHashCode() ^
                Stacks.GetHashCode() ^
                Level.GetHashCode() ^
                Param.GetHashCode() ^
                StatsHpChange.GetHashCode() ^
                StatsEnergyChange.GetHashCode() ^
                StatsDeterminationChange.GetHashCode() ^
                StatsSpeedChange.GetHashCode() ^
                StatsChangePhysicalResistance.GetHashCode() ^
                StatsChangeMentalResistance.GetHashCode() ^
                StatsChangeCastSpeed.GetHashCode() ^
                StatsChangeRefreshSpeed.GetHashCode() ^
                (NameItem != null ? NameItem.GetHashCode() : 0) ^
                (NameCreator != null ? NameCreator.GetHashCode() : 0) ^
                CreatorUniqueEntityId.GetHashCode() ^
                CraftedWithRecipeId.GetHashCode() ^
                ParamFloat.GetHashCode() ^
                (ParamString != null ? ParamString.GetHashCode() : 0) ^
                ParamFloat2.GetHashCode() ^
                ParamEntityUniqueId.GetHashCode() ^
                IsMergedFromInventory.GetHashCode();
        }

        /// <summary>
        /// Compares every serialized field, Id included, so copies with different Ids are never
        /// equal. Floats are compared exactly. Throws if other is null.
        /// </summary>
        public bool ContentEquals(Item other)
        {
            return
                Id == other.Id &&
                DefinitionId == other.DefinitionId &&
                Stacks == other.Stacks &&
                Level == other.Level &&
                Param == other.Param &&
                StatsHpChange == other.StatsHpChange &&
                StatsEnergyChange == other.StatsEnergyChange &&
                StatsDeterminationChange == other.StatsDeterminationChange &&
                StatsSpeedChange == other.StatsSpeedChange &&
                StatsChangePhysicalResistance == other.StatsChangePhysicalResistance &&
                StatsChangeMentalResistance == other.StatsChangeMentalResistance &&
                StatsChangeCastSpeed == other.StatsChangeCastSpeed &&
                StatsChangeRefreshSpeed == other.StatsChangeRefreshSpeed &&
                NameItem == other.NameItem &&
                NameCreator == other.NameCreator &&
                CreatorUniqueEntityId == other.CreatorUniqueEntityId &&
                CraftedWithRecipeId == other.CraftedWithRecipeId &&
                ParamFloat == other.ParamFloat &&
                ParamString == other.ParamString &&
                ParamFloat2 == other.ParamFloat2 &&
                ParamEntityUniqueId == other.ParamEntityUniqueId &&
                IsMergedFromInventory == other.IsMergedFromInventory;
        }
    }
}
