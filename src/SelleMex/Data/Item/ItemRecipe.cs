/*
 * Serializable crafting recipe made of named variable parts, each with value, cost and balancing
 * ranges and the item definition paid as its cost. Callers pass a map of relative values keyed by
 * part name. Each Calculate method reads every part's entry, using 0 when the entry is absent or
 * the map is null, and passes it to GameMathHelper.MapInto with that part's range.
 */
using ProtoBuf;
using System.Collections.Generic;
using UnityEngine.Assertions;
using System.Linq;
using SelleMex.Game.Helpers;
using UnityEngine;

namespace SelleMex.Data.Item
{
	[ProtoContract]
	public class ItemRecipe
	{
		[ProtoContract]
		public class VariablePart {
			[ProtoMember(1)]
			public string Name;
			
			[ProtoMember(2)]
			public CappedValue Value;
			
			[ProtoMember(3)]
			public CappedValue Costs;
			
			[ProtoMember(4)]
			public CappedValue Balancing;
			
			[ProtoMember(5)]
			public int CostsItemDefinitionId;
			
			public override string ToString ()
			{
				return string.Format ("ItemRecipe.VariablePart[Name={0} Value={1} Costs={2} Balancing={3} CostItemDefId={4}]",
					Name, Value, Costs, Balancing, CostsItemDefinitionId);
			}
		}

		[ProtoMember(1)]
		public int Id;

		[ProtoMember(2, OverwriteList=true)]
		public List<VariablePart> VariableParts; // recipe for actually crafting items and forging costs

		[ProtoMember(3)]
		public int CompareRecipeId;

		[ProtoMember(4)]
		public string OpportunitySolved;

		/// <summary>
		/// Returns the first part with that name, or null when none matches or there are no parts.
		/// </summary>
		public VariablePart GetPart(string name) {
			if (VariableParts != null) {
				return VariableParts.FirstOrDefault (it => it.Name == name);
			}
			return null;
		}

		public override string ToString ()
		{
			return string.Format ("[ItemRecipe Id={0} Parts={1}]",
				Id, VariableParts != null ? VariableParts.Count : 0);
		}

		public Dictionary<int,int> CalculateCosts(Dictionary<string,float> relativeValueMap) {
			var result = new Dictionary<int,int> ();
			if (VariableParts != null) {
				foreach (var part in VariableParts) {
					float v = 0;
					if (relativeValueMap != null) {
						relativeValueMap.TryGetValue(part.Name, out v);
					}
					// Costs map from a source range of 0 to 1, so a missing entry falls at the low
					// end of that range.
					float mappedTo = GameMathHelper.MapInto(v, 0, 1, part.Costs.Min, part.Costs.Max);
					// Results are keyed by cost item id, so two parts that pay with the same item
					// overwrite each other and the later part's rounded cost wins.
					result[part.CostsItemDefinitionId] = Mathf.RoundToInt(mappedTo);
				}
			}
			return result;
		}

		public UKTuple<float, Dictionary<string,float>> CalculateBalancing(Dictionary<string,float> relativeValueMap) {
			var map = new Dictionary<string,float> ();
			float totalBalanceAdd = 0;
			if (VariableParts != null) {
				foreach (var part in VariableParts) {
					float v = 0;
					if (relativeValueMap != null) {
						relativeValueMap.TryGetValue(part.Name, out v);
					}
					// Balancing and values map from a source range of -1 to 1, so a missing entry
					// sits at its centre, unlike costs.
					float mappedTo = GameMathHelper.MapInto(v, -1, 1, part.Balancing.Min, part.Balancing.Max);
					map[part.Name] = mappedTo;
					// The returned tuple pairs this sum over all parts with the map of values for
					// each part.
					totalBalanceAdd += mappedTo;
				}
			}
			return new UKTuple<float, Dictionary<string,float>> (totalBalanceAdd, map);
		}

		public Dictionary<string,float> CalculateValues(Dictionary<string,float> relativeValueMap) {
			var map = new Dictionary<string,float> ();
			if (VariableParts != null) {
				foreach (var part in VariableParts) {
					float v = 0;
					if (relativeValueMap != null) {
						relativeValueMap.TryGetValue(part.Name, out v);
					}
					float mappedTo = GameMathHelper.MapInto(v, -1, 1, part.Value.Min, part.Value.Max);
					map[part.Name] = mappedTo;
				}
			}
			return map;
		}
	}
}
