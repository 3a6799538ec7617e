/*
 * A callback struct with sequential layout and 8-byte packing. Its id is the user-stats callback
 * base plus 8, and k_iCallback repeats that value.
 */
using System.Runtime.InteropServices;
using AOT;

namespace Steamworks 
{
[StructLayout(LayoutKind.Sequential, Pack = 8)]
[CallbackIdentity(Constants.k_iSteamUserStatsCallbacks + 8)]
public struct UserStatsUnloaded_t {
	public const int k_iCallback = Constants.k_iSteamUserStatsCallbacks + 8;
	public CSteamID m_steamIDUser; // User who's stats have been unloaded
};
}
