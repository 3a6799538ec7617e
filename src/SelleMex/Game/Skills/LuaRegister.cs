namespace SelleMex.Game.Skills
{
	/// <summary>
	/// Holder through which the item natives reach the Lua API as LuaRegister.Lua.
	/// </summary>
	public static class LuaRegister
	{
		public class Lua : KeraLua.Lua
		{
		}
	}
}
