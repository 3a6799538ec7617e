/*
 * A character record for protobuf-net: string ids for character, account and current server, name,
 * weapon and armor types, two flags and a Payload string; tag 6 is unused and ToString prints only
 * Id, Name and AccountId.
 */
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class Character
	{
        [ProtoMember(1)]
        public string Id;

        [ProtoMember(2)]
        public string Name;

        [ProtoMember(3)]
        public string AccountId;

        [ProtoMember(4)]
        public WeaponType Weapon;

        [ProtoMember(5)]
        public ArmorType Armor;

        [ProtoMember(7)]
        public bool IsFriendly;

        [ProtoMember(8)]
        public bool IsLookingForClan;

        [ProtoMember(9)]
        public string CurrentServerId;

		[ProtoMember(10)]
		public string Payload;

		public override string ToString()
		{
			return string.Format("[Character Id={0} Name={1} AccountId={2}]", Id, Name, AccountId);
		}
	}
}
