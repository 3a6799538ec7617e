/*
 * Serializable registry of drop tables keyed by id, which ItemDropOMat's table case looks up by
 * the query text. Each method creates the dictionary when it is null.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace SelleMex.Data.Item
{
    [ProtoContract]
    public class ItemDropTables
    {
		[ProtoMember(1, OverwriteList=true)]
		public Dictionary<string, ItemDropTable> Tables;

		public void AddTable(ItemDropTable t) {
			if (Tables == null) {
				Tables = new Dictionary<string, ItemDropTable>();
			}
			// Throws if a table with the same Id exists; GetOrCreateTable adds a table only when
			// it is missing, while GetById throws when it is absent.
			Tables.Add(t.Id, t);
		}

		public ItemDropTable GetOrCreateTable(string id) {
			if (Tables == null) {
				Tables = new Dictionary<string, ItemDropTable>();
			}
			if (!Tables.ContainsKey (id)) {
				Tables.Add (id, new ItemDropTable{ Id = id });
			}
			return Tables [id];
		}

		public ItemDropTable GetById(string id) {
			if (Tables == null) {
				Tables = new Dictionary<string, ItemDropTable>();
			}
			if (Tables.ContainsKey (id)) {
				return Tables[id];
			}
			throw new Exception(string.Format("could not find item drop table with id {0}", id));
		}
    }
}
