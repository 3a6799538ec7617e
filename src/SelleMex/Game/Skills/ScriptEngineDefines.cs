/*
 * Integer constants mirroring the Lua C API's value type tags, nil 0 through thread 8, and its
 * multiple-results marker.
 */
using Artemis;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;
using log4net;

namespace SelleMex.Game.Skills {
	public static class ScriptEngineDefines {
		public const int LUA_TNIL = 0;
		public const int LUA_TBOOLEAN = 1;
		public const int LUA_TLIGHTUSERDATA = 2;
		public const int LUA_TNUMBER = 3;
		public const int LUA_TSTRING = 4;
		public const int LUA_TTABLE = 5;
		public const int LUA_TFUNCTION = 6;
		public const int LUA_TUSERDATA = 7;
		public const int LUA_TTHREAD = 8;
		/// <summary>
		/// At -1, the marker cannot collide with a real result count.
		/// </summary>
		public const int LUA_MULTRET = -1;
	}
}
