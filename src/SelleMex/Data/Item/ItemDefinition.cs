/*
 * Serializable protobuf-net definition of one item kind. It covers identity, naming, tags, weight,
 * equipment and stat changes, context-menu commands with optional popups, costs, recipe link, clan
 * donation settings, tier and UI hints. Besides plain fields it offers lookups that tolerate null:
 * tag membership, a readable id that prefers the ini file id over the numeric one, and per-command
 * popup lookups that decide whether a command needs a yes/no confirmation.
 */
using System;
using ProtoBuf;
using SelleMex.Data.Core;
using System.Collections.Generic;

namespace SelleMex.Data.Item
{
    [ProtoContract]
	public class ItemDefinition : IKeyValues, IReadableId
    {
		/// <summary>
		/// Popup settings attached to a context command by name through ContextCommandPopupMap;
		/// Type selects the dialog kind, and Title and Description hold its text.
		/// </summary>
		[ProtoContract]
		public class ContextCommandPopup {
			[ProtoMember(1)]
			public ContextCommandPopupType Type;
			[ProtoMember(2)]
			public string Title;
			[ProtoMember(3)]
			public string Description;
		}
		
		/// <summary>
		/// Dialog kinds for a context command; only YES_NO makes NeedContextCommandConfirm return
		/// true.
		/// </summary>
		public enum ContextCommandPopupType {
			NO_DIALOG, YES_NO, SHORT_TEXT, LONG_TEXT, NUMBER
		}

		[ProtoMember(1)]
		public int Id;

		[ProtoMember(2)]
		public string Name;

		[ProtoMember(3)]
		public string Type;

		[ProtoMember(4)]
		public bool IsStackable;

		/// <summary>
		/// OverwriteList makes deserialization replace any existing collection rather than merge
		/// into it, and the same holds for the other collection fields marked this way.
		/// </summary>
		[ProtoMember(5, OverwriteList=true)]
		public List<string> Tags;

		[ProtoMember(6)]
		public float Weight;

		[ProtoMember(7)]
		public string Asset;

		[ProtoMember (8)]
		public bool IsEquipmentWeapon;

		[ProtoMember (9)]
		public WeaponType EquipmentWeapon;

		[ProtoMember (10)]
		public ArmorType EquipmentArmor;

		[ProtoMember (11)]
		public bool IsEquipmentArmor;

		[ProtoMember (12)]
		public float StatsHpChange;

		[ProtoMember (13)]
		public float StatsEnergyChange;

		[ProtoMember (14)]
		public float StatsDeterminationChange;

		[ProtoMember (15)]
		public float StatsSpeedChange;

		[ProtoMember (16)]
		public string EquipmentArmorAsset;

		[ProtoMember (17)]
		public string EquipmentWeaponAsset;

		[ProtoMember (18)]
		public string IniFileId;

		[ProtoMember (19, OverwriteList=true)]
		public List<string> ContextMenuCommands;

		[ProtoMember (20, OverwriteList=true)]
		public Dictionary<string, string> OnContextMenuCommands;

		[ProtoMember (21)]
		public string Provides;
		
		[ProtoMember (22)]
		public string SubType;
		
		[ProtoMember (23)]
		public string Description;
		
		[ProtoMember(24, OverwriteList=true)]
		public Dictionary<string,int> Costs;
		
		[ProtoMember(25)]
		public string ShortDescription;

		[ProtoMember(27, OverwriteList=true)]
		public Dictionary<string, ContextCommandPopup> ContextCommandPopupMap;

		[ProtoMember(28)]
		public string UseTooltipFromItem;

		[ProtoMember (29)]
		public float StatsChangePhysicalResistance;

		[ProtoMember (30)]
		public float StatsChangeMentalResistance;

		[ProtoMember (31)]
		public float StatsChangeCastSpeed;

		[ProtoMember (32)]
		public float StatsChangeRefreshSpeed;
		
		// id based linked recipes 
		
		[ProtoMember(33)]
		public int LinkedRecipeId;
		
		[ProtoMember(34)]
		public string UseTooltipDescriptionFromSkill;
		[ProtoMember(36)]
		public string ClanDonationGroup;
		
		[ProtoMember(37)]
		public float ClanDonationMultiplier;
		
		[ProtoMember(38)]
		public int Tier;
		[ProtoMember(40)]
		public string Custom; // freetext
		
		[ProtoMember(41, OverwriteList=true)]
		public List<string> ChallengeCraftCounters;
		
		[ProtoMember(42, OverwriteList=true)]
		public List<string> ChallengeLootCounters;
		
		[ProtoMember(43)] 
		public string UiHint0;
		
		[ProtoMember(44)]
		public string UiHint1;
		
		[ProtoMember(45)]
		public float OverrideMoveTimeWeight;

		/// <summary>
		/// Returns false for a missing tag list or a null tag, so ItemDefinitions.EnumByTag needs
		/// no null checks; otherwise this is an exact, case-sensitive List.Contains match.
		/// </summary>
		public bool ContainsTag(string tag) {
			if (Tags == null || tag == null) {
				return false;
			}
			return Tags.Contains(tag);
		}

		public override string ToString () {
			return string.Format ("[ItemDefinition Id={0} Name={1} Type={2}]",
				Id, Name, Type);
		}

        public Dictionary<string, object> ToKeyValues()
        {
            return KeyValuesHelper.ToKeyValues(this);
        }

		/// <summary>
		/// Gives IniFileId when it is set, else the numeric Id as text; for example, Id 42 with no
		/// IniFileId gives "42". ItemDefinitions.FindByReadableId accepts either form.
		/// </summary>
		public string ReadableId {
			get {
				return IniFileId ?? Id.ToString();
			}
		}

		/// <summary>
		/// Returns the popup registered for the command, or null when the map is absent, empty or
		/// lacks that key.
		/// </summary>
		public ContextCommandPopup GetContextCommandPopup(string command) {
			if (ContextCommandPopupMap == null || ContextCommandPopupMap.Count == 0
				|| !ContextCommandPopupMap.ContainsKey(command)) {
				return null;
			}
			return ContextCommandPopupMap[command];
		}

		/// <summary>
		/// Returns true only when the command has a popup whose Type is YES_NO; commands with no
		/// popup, or with a text or number popup, need no confirmation.
		/// </summary>
		public bool NeedContextCommandConfirm(string command) {
			if (ContextCommandPopupMap == null || ContextCommandPopupMap.Count == 0
				|| !ContextCommandPopupMap.ContainsKey (command)) {
				return false;
			}
			return ContextCommandPopupMap [command].Type == ContextCommandPopupType.YES_NO;
		}
    }
}
