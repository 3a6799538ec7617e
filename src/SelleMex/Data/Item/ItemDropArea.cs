/*
 * Serializable named list of drop queries, each with an amount multiplier. ItemDropOMat's area
 * case draws each query in turn and multiplies its Amount by the caller's amount. Add creates the
 * list on first use.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace SelleMex.Data.Item
{
    [ProtoContract]
    public class ItemDropArea
    {
		[ProtoContract]
		public struct Entry {
			[ProtoMember(1)]
			public string DropOMatQuery;

			[ProtoMember(2)]
			public int Amount;
		}

		[ProtoMember(1)]
		public string Id;

		[ProtoMember(2, OverwriteList=true)]
		public List<Entry> DropOMatEntries;

		public void Add(string dropOMatQuery, int amount) {
			if (DropOMatEntries == null) {
				DropOMatEntries = new List<Entry>();
			}
			DropOMatEntries.Add(new Entry() { DropOMatQuery = dropOMatQuery, Amount = amount });
		}

    }
}
