/*
 * Carries the choices for a new character (name, weapon and armor types and two flags) as a
 * protobuf-net contract; tag 4 is unused.
 */
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class CharacterCreationInfo
	{
        [ProtoMember(1)]
        public string Name;

		[ProtoMember(2)]
        public WeaponType Weapon;

		[ProtoMember(3)]
        public ArmorType Armor;

		[ProtoMember(5)]
		public bool IsLookingForClan;

		[ProtoMember(6)]
		public bool IsFriendly;

		public override string ToString()
		{
			return string.Format("[CharacterCreationInfo Name={0} Weapon={1} Armor={2} IsLookingForClan={3} IsFriendly={4}]", Name, Weapon, Armor, IsLookingForClan, IsFriendly);
		}
	}
}
