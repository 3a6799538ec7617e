using System.Collections.Generic;
using SelleMex.Data.Scripting;

namespace SelleMex.Game.Skills
{
	/// <summary>
	/// Named script values of a context.
	/// </summary>
	public class Variables : Dictionary<string, Value>
	{
	}
}
