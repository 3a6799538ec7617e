/*
 * Serializable array of all item definitions, searched linearly by numeric id, by readable id or
 * by tag. Every lookup tolerates a null array, and with duplicate ids the first match in array
 * order wins.
 */
using ProtoBuf;
using System.Collections.Generic;
using log4net;
using Artemis;
using Artemis.Interface;
using UnityEngine.Assertions;

namespace SelleMex.Data.Item
{
    [ProtoContract]
    public class ItemDefinitions
    {
		[ProtoMember(1, OverwriteList=true)]
		public ItemDefinition[] Definitions;

		public ItemDefinition FindById(int itemDefId) {
			if (Definitions != null) {
				foreach (var d in Definitions) {
					if (d.Id == itemDefId) {
						return d;
					}
				}
			}
			return null;
		}

		public ItemDefinition FindByReadableId(string id) {
			if (Definitions != null) {
				foreach (var d in Definitions) {
					// Matches either the numeric id as text or the ini file id, so "7" finds the
					// definition with Id 7 even if it also has an IniFileId.
					if (d.Id.ToString() == id || d.IniFileId == id) {
						return d;
					}
				}
			}
			return null;
		}
		
		public IEnumerable<ItemDefinition> EnumByTag(string tag) {
			if (Definitions != null) {
				foreach (var d in Definitions) {
					if (d.ContainsTag(tag)) {
						yield return d;
					}
				}
			}
		}
    }
}
