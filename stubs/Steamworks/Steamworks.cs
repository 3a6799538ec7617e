// Stand-in for Steamworks.NET: the attribute, ids and types that the callback structs in src/Steamworks use.
using System;

namespace Steamworks
{
    // Names the Steam callback id of a callback struct.
    [AttributeUsage(AttributeTargets.Struct)]
    public sealed class CallbackIdentityAttribute : Attribute
    {
        public CallbackIdentityAttribute(int callbackNum) { Identity = callbackNum; }

        public int Identity { get; private set; }
    }

    // A 64-bit Steam id; the field keeps the native size of the callback structs that hold it.
    public struct CSteamID
    {
        public ulong m_SteamID;
    }

    public static class Constants
    {
        public const int k_iSteamUserCallbacks = 100;
        public const int k_iSteamUserStatsCallbacks = 1100;
    }

    // Result of a Steam auth ticket check (only used as a field type here).
    public enum EAuthSessionResponse
    {
    }
}
