/*
 * Pairs a query object with a Variables set that is created with each context.
 */
using SelleMex.Data.Scripting;
using SelleMex.Game;

namespace SelleMex.Game.Skills
{
	public class Context
	{
        public IQuery Query;
        public Variables Vars = new Variables();
	}
}
