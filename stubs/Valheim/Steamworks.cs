// Stand-in for the game (assembly_valheim): the platform network layer.
using System;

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

    public static class SteamNetworkingSockets
    {
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes) => EResult.k_EResultFail;
    }

    public static class SteamGameServerNetworkingSockets
    {
        public static EResult GetConnectionRealTimeStatus(HSteamNetConnection hConn, ref SteamNetConnectionRealTimeStatus_t pStatus, int nLanes, ref SteamNetConnectionRealTimeLaneStatus_t pLanes) => EResult.k_EResultFail;
    }

    public static class SteamGameServerNetworkingUtils
    {
        public static bool SetConfigValue(ESteamNetworkingConfigValue eValue, ESteamNetworkingConfigScope eScopeType, IntPtr scopeObj, ESteamNetworkingConfigDataType eDataType, IntPtr pArg) => true;
    }
}
