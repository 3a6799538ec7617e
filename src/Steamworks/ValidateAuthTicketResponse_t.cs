/*
 * A callback struct with sequential layout and 4-byte packing that carries two Steam ids and the
 * auth session response. Its id is the user callback base plus 43. The packing has to match the
 * native struct, or the fields are read at the wrong offsets.
 */
using System.Runtime.InteropServices;

namespace Steamworks {
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	[CallbackIdentity(Constants.k_iSteamUserCallbacks + 43)]
	public struct ValidateAuthTicketResponse_t {
		public const int k_iCallback = Constants.k_iSteamUserCallbacks + 43;
		public CSteamID m_SteamID;
		public EAuthSessionResponse m_eAuthSessionResponse;
		public CSteamID m_OwnerSteamID; // different from m_SteamID if borrowed
	};
}
