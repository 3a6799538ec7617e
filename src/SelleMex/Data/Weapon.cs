/*
 * A named weapon with a type; Equals and GetHashCode use only Name, so two weapons with the same
 * name and different types count as equal.
 */
using ProtoBuf;
using System;

namespace SelleMex.Data
{
	[ProtoContract]
	public struct Weapon
	{
		[ProtoMember(1)]
		public string Name;
		[ProtoMember(2)]
		public WeaponType Type;
		public override string ToString()
		{
			return string.Format("[Weapon Name={0}]", Name);
		}
		public override bool Equals(object ob)
		{
			return ob is Weapon && ((Weapon)ob).Name == this.Name;
		}
		public override int GetHashCode()
		{
			return Name.GetHashCode();
		}
	}
}
