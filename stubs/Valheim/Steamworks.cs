// Stand-in for the game (assembly_valheim): the platform network layer.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steamworks
{
    public struct HSteamNetConnection
    {
        public uint m_HSteamNetConnection;
    }

    public struct SteamNetConnectionRealTimeStatus_t
    {
        public int m_nPing;
        public int m_nSendRateBytesPerSecond;
    }

    public struct SteamNetConnectionRealTimeLaneStatus_t
    {
    }

    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2
    }

    public enum ESteamNetworkingConfigValue
    {
        k_ESteamNetworkingConfig_SendRateMin = 10,
        k_ESteamNetworkingConfig_SendRateMax = 11
    }

    public enum ESteamNetworkingConfigScope
    {
        k_ESteamNetworkingConfig_Global = 1
    }

    public enum ESteamNetworkingConfigDataType
    {
        k_ESteamNetworkingConfig_Int32 = 1
    }

    // The client's connections: each open connection's measured status.
    public static class SteamNetworkingSockets
    {
        public static readonly Dictionary<HSteamNetConnection, SteamNetConnectionRealTimeStatus_t> s_connections = new();

        /// <summary>
        /// The stub answers from s_connections and ignores both lane arguments, unlike Steamworks,
        /// which queries the native library.
        /// </summary>
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes) =>
            s_connections.TryGetValue(hConn, out pStatus) ? EResult.k_EResultOK : EResult.k_EResultFail;
    }

    // The dedicated server's connections: each open connection's measured status.
    public static class SteamGameServerNetworkingSockets
    {
        public static readonly Dictionary<HSteamNetConnection, SteamNetConnectionRealTimeStatus_t> s_connections = new();

        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes) =>
            s_connections.TryGetValue(hConn, out pStatus) ? EResult.k_EResultOK : EResult.k_EResultFail;
    }

    // The dedicated server's global settings: each Int32 value set.
    public static class SteamGameServerNetworkingUtils
    {
        public static readonly Dictionary<ESteamNetworkingConfigValue, int> s_globalValues = new();

        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg)
        {
            // Scope, scope object and data type are ignored and true is always returned, unlike
            // Steamworks, which can reject a value.
            s_globalValues[eValue] = Marshal.ReadInt32(pArg);
            return true;
        }
    }
}
