/*
 * Serializable recipe array; FindById scans it linearly and returns the first match, or null.
 */
using ProtoBuf;

namespace SelleMex.Data.Item
{
    [ProtoContract]
    public class ItemRecipes
    {
		[ProtoMember(1, OverwriteList=true)]
		public ItemRecipe[] Recipes;

		public ItemRecipe FindById(int recipeId) {
			if (Recipes != null) {
				foreach (var r in Recipes) {
					if (r.Id == recipeId) {
						return r;
					}
				}
			}
			return null;
		}
    }
}
