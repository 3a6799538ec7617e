/*
 * Serializable weighted drop table in which each entry is either an item id with an amount or an
 * empty slot. Draw picks one entry by its Weight. Empty entries give a weighted chance of dropping
 * nothing, and ItemDropOMat skips them.
 */
using System.Collections.Generic;
using ProtoBuf;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item
{
    [ProtoContract]
    public class ItemDropTable
    {
		/// <summary>
		/// Returned by Draw when the table has no entries.
		/// </summary>
		public static Entry Empty = new Entry() { IsEmpty = true };

		[ProtoContract]
		public struct Entry {
			[ProtoMember(1)]
			public bool IsEmpty;

			[ProtoMember(2)]
			public int ItemDefinitionId;

			[ProtoMember(3)]
			public int Amount;

			[ProtoMember(4)]
			public int Weight;
			public override string ToString ()
			{
				return string.Format ("ItemDropTable.Entry[IsEmpty={0} ItemDefId={1} Amount={2} Weight={3}]",
					IsEmpty, ItemDefinitionId, Amount, Weight);
			}
		}

		[ProtoMember(1)]
		public string Id;

		[ProtoMember(2, OverwriteList=true)]
		public List<Entry> Entries;

		public void AddEmpty(int weight) {
			if (Entries == null) {
				Entries = new List<Entry>();
			}
			Entries.Add(new Entry() { IsEmpty = true, Weight = weight });
		}

		public void AddItem(int weight, int itemDefinitionId, int amount) {
			if (Entries == null) {
				Entries = new List<Entry>();
			}
			Entries.Add(new Entry() { IsEmpty = false, ItemDefinitionId = itemDefinitionId, Amount = amount, Weight = weight });
		}

		public Entry Draw() {
			if (Entries != null && Entries.Count > 0) {
				// Weight is passed to PickWeightedRandom as the selector; ItemDropOMat later
				// multiplies the chosen entry's Amount by the requested amount.
				return GameMathHelper.PickWeightedRandom(Entries, it => it.Weight);
			}
			return Empty;
		}
    }
}
