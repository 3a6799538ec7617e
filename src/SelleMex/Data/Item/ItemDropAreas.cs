/*
 * Serializable registry of drop areas keyed by id, which ItemDropOMat reads using the name of the
 * map area found at a position. Every method creates the dictionary when it is null.
 */
using System;
using ProtoBuf;
using System.Collections.Generic;

namespace SelleMex.Data.Item
{
	[ProtoContract]
	public class ItemDropAreas
	{
		[ProtoMember(1, OverwriteList=true)]
		public Dictionary<string, ItemDropArea> Areas;
		
		/// <summary>
		/// Dictionary.Add throws if an area with the same Id is already registered.
		/// </summary>
		public void AddTable(ItemDropArea t) {
			if (Areas == null) {
				Areas = new Dictionary<string, ItemDropArea>();
			}
			Areas.Add(t.Id, t);
		}
		
		public ItemDropArea GetOrCreateTable(string id) {
			if (Areas == null) {
				Areas = new Dictionary<string, ItemDropArea>();
			}
			if (!Areas.ContainsKey (id)) {
				Areas.Add (id, new ItemDropArea{ Id = id });
			}
			return Areas [id];
		}
		
		public ItemDropArea GetById(string id) {
			if (Areas == null) {
				Areas = new Dictionary<string, ItemDropArea>();
			}
			if (Areas.ContainsKey (id)) {
				return Areas[id];
			}
			// A missing id is an error here, whereas GetOrCreateTable adds an empty area instead.
			throw new Exception(string.Format("could not find item drop area with id {0}", id));
		}
	}
}
