/*
 * Constant version strings and two integer size constants for the Steamworks wrapper and its
 * native libraries.
 */
namespace Steamworks {
	public static class Version {
		public const string SteamworksNETVersion = "7.0.0";
		public const string SteamworksSDKVersion = "1.34";
		public const string SteamAPIDLLVersion = "02.89.45.04";
		public const int SteamAPIDLLSize = 186560;
		public const int SteamAPI64DLLSize = 206760;
	}
}
