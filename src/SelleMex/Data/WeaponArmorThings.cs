/*
 * Defines weapon and armour entries, each with an id, a skill family, switch costs and both a
 * weapon and an armour type, plus a list that looks them up. Each lookup scans Things in order and
 * returns the first match, or null when the list is null or nothing matches.
 */
using ProtoBuf;
using System.Collections.Generic;
using SelleMex.Data.Core;
using SelleMex.Game.Skills;

namespace SelleMex.Data
{
	[ProtoContract]
	public class WeaponArmorThing : IKeyValues
	{
		[ProtoMember(1)]
		public string Id;
		[ProtoMember(2)]
		public string Name;
		[ProtoMember(3)]
		public SkillFamily Family;
		[ProtoMember(4, OverwriteList = true)]
		public Dictionary<string, int> SwitchCosts;
		[ProtoMember(5)]
		public ArmorType ArmorType;
		[ProtoMember(6)]
		public WeaponType WeaponType;

		public override string ToString()
		{
			return string.Format("[WeaponArmorThing Id={0} Name={1} ArmorType={2} WeaponType={3}]", Id, Name, ArmorType, WeaponType);
		}

		#region IKeyValues implementation

		public Dictionary<string, object> ToKeyValues()
		{
			return KeyValuesHelper.ToKeyValues(this);
		}
		#endregion
	}

	[ProtoContract]
	public class WeaponArmorThings
	{
		[ProtoMember(1, OverwriteList = true)]
		public List<WeaponArmorThing> Things;

		public WeaponArmorThing FindById(string id)
		{
			if (Things != null)
				foreach (var e in Things)
				{
					if (e.Id == id)
						return e;
				}
			return null;
		}

		/// <summary>
		/// Also requires Family WEAPON, because every entry carries both a WeaponType and an
		/// ArmorType field.
		/// </summary>
		public WeaponArmorThing FindByEnum(WeaponType t)
		{
			if (Things != null)
				foreach (var e in Things)
				{
					if (e.Family == SkillFamily.WEAPON && e.WeaponType == t)
						return e;
				}
			return null;
		}

		public WeaponArmorThing FindByEnum(ArmorType t)
		{
			if (Things != null)
				foreach (var e in Things)
				{
					if (e.Family == SkillFamily.ARMOR && e.ArmorType == t)
						return e;
				}
			return null;
		}

		/// <summary>
		/// A lazy iterator that filters entries while the caller enumerates; a null list yields
		/// nothing.
		/// </summary>
		public IEnumerable<WeaponArmorThing> EnumByFamily(SkillFamily family)
		{
			if (Things != null)
				foreach (var e in Things)
				{
					if (e.Family == family)
						yield return e;
				}
		}
	}
}
