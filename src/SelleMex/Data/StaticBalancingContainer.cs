/*
 * Groups the static data tables (balancing, item definitions and recipes, skill definitions,
 * weapon and armour entries, clan respect values, opportunities, empty character stats and
 * translations) into one protobuf message, one field number each. ToString prints only the type
 * tag, not the contents.
 */
using ProtoBuf;
using SelleMex.Data.Item;
using SelleMex.Data.Opportunities;
using SelleMex.Game.Skills;

namespace SelleMex.Data
{
	[ProtoContract]
	public class StaticBalancingContainer
	{
		[ProtoMember(1)]
		public Balancing Balancing;
		[ProtoMember(2)]
		public ItemDefinitions ItemDefinitions;
		[ProtoMember(3)]
		public ItemRecipes ItemRecipes;
		[ProtoMember(4)]
		public SkillDefinitions SkillDefinitions;
		[ProtoMember(5)]
		public WeaponArmorThings WeaponArmorThings;
		[ProtoMember(6)]
		public ClanRespectBasevals ClanRespectBasevals;
		[ProtoMember(7)]
		public OpportunityDefinitions OpportunityDefinitions;
		[ProtoMember(8)]
		public EmptyCharacterStats EmptyCharacterStats;
		[ProtoMember(9)]
		public Translations Translations;
		public override string ToString()
		{
			return string.Format("[StaticBalancingContainer]");
		}
	}
}
