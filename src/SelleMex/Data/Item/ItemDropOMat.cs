/*
 * Turns a drop query string into item definition ids with amounts, choosing the handling by a type
 * prefix. The prefix selects a single item, the drop area that contains a world position, or a
 * weighted drop table. Area drops call Draw again for each query the area lists, multiplying
 * amounts along the way. Draw reads the four public fields as its data sources, and it logs
 * failures and returns an empty list instead of throwing.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using log4net;
using SelleMex.Data.Map;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Item
{
	public class ItemDropOMat
	{
		private static readonly ILog log = LogManager.GetLogger (typeof(ItemDropOMat));

		public struct Entry {
			public int ItemDefinitionId;
			public int Amount;
		}
		
		public Map.Map MapWithAreas;
		public ItemDropTables ItemDropTables;
		public ItemDropAreas ItemDropAreas;
		public ItemDefinitions ItemDefinitions;
		
		/// <summary>
		/// Splits "type: rest", where type is letters, digits, underscores or hyphens; a query that
		/// does not match is treated as an item query.
		/// </summary>
		private Regex regexTypeAndMore = new Regex(@"^([A-Za-z0-9_-]+)\s*:\s*(.*)$");

		public List<Entry> Draw(Vec2 position, string drop, int amount) {
			string type = null;
			string textWithOptionalParams = null;
			if (string.IsNullOrEmpty(drop)) {
				return new List<Entry>();
			}
			if (regexTypeAndMore.IsMatch (drop)) {
				var match = regexTypeAndMore.Match (drop);
				type = match.Groups [1].Value;
				textWithOptionalParams = match.Groups [2].Value;
			} else {
				type = "item"; // default
				textWithOptionalParams = drop;
			}
			// Only the first parsed segment is used: its text replaces the query, and its
			// parameters supply the item case's Count.
			var splitParams = StringUtil.CannonicalSplitWithParameters(textWithOptionalParams);
			Dictionary<string,string> parameters = null;
			if (splitParams != null && splitParams.Count > 0) {
				// we only support one param list at the moment
				textWithOptionalParams = splitParams [0].Text;
				parameters = splitParams [0].Parameters;
			}
			
			// Matching ignores case, so "Table:" and "table:" behave alike; an unknown type falls
			// through to an empty list.
			switch (type.ToLower()) {
			case "item": try {
					int count = 1;
					if (parameters != null && parameters.ContainsKey("Count")) {
						// Count multiplies the requested amount, so amount 2 with Count 3 gives
						// Amount 6. An unparsable Count or an unknown item id throws, and the
						// error is logged below.
						count = int.Parse(parameters["Count"]);
					}
					return new List<Entry>() {
						new Entry() { ItemDefinitionId = ItemDefinitions.FindByReadableId(textWithOptionalParams).Id, Amount = amount*count}
					};
				}
				catch (Exception e) {
					if (log.IsErrorEnabled)
						log.ErrorFormat("error processing drop {0}: {1}", drop, e.Message);
				}
				break;
			case "area": try {
					List<Entry> result = new List<Entry>();
					var area = MapWithAreas.FindAreaByTypeThatContainsPoint(textWithOptionalParams, position);
					if (area == null || ItemDropAreas == null || ItemDropAreas.Areas == null || !ItemDropAreas.Areas.ContainsKey(area.Name)) {
						if (log.IsWarnEnabled)
							log.WarnFormat("area not found: {0} @ {1}", textWithOptionalParams, position);
						// This break leaves the switch, so an area that is not found also ends in
						// an empty list.
						break;
					}
					foreach (var dropEntry in ItemDropAreas.Areas[area.Name].DropOMatEntries) {
						// Amounts compound: an area entry of 2 drawn with amount 3 asks the nested
						// query for 6.
						result.AddRange(Draw(position, dropEntry.DropOMatQuery, dropEntry.Amount*amount));
					}
					return result;
				}
				catch (Exception e) {
					if (log.IsErrorEnabled)
						log.ErrorFormat("error processing drop {0}: {1}", drop, e.Message);
				}
				break;
			case "table": try {
					List<Entry> result = new List<Entry>();
					if (ItemDropTables != null && ItemDropTables.Tables != null && ItemDropTables.Tables.ContainsKey(textWithOptionalParams)) {
						var entry = ItemDropTables.Tables[textWithOptionalParams].Draw();
						// An empty entry, including the one returned when drawing from a table
						// with no entries, adds nothing.
						if (!entry.IsEmpty) {
							result.Add(new Entry() { Amount = entry.Amount*amount, ItemDefinitionId = entry.ItemDefinitionId });
						}
					}
					return result;
				}
				catch (Exception e) {
					if (log.IsErrorEnabled)
						log.ErrorFormat("error processing drop {0}: {1}", drop, e.Message);
				}
				break;
			}
			return new List<Entry>();
		}
	}
}
