/*
 * Rewrites ZDOMan.SendZDOs so that its two fixed 10 KiB limits become per-peer values from
 * WindowFor. On a dedicated server, it also raises Steam's global minimum and maximum send rates
 * once. WindowFor reads the peer's Steam connection status through the socket's private m_con
 * field. It sizes the window as send rate times (ping + 100 ms), clamped between 10 KiB and 256
 * KiB. Peers that are not on Steam, and failed status reads, get the game's 10 KiB.
 */
namespace EpicLootProgressionFix;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using Jotunn.Extensions;

// Size each ZDO send by the peer's measured send rate and ping plus a return margin.
// On a dedicated server, Steam's global send rate is set to the configured value.
internal static class SendWindow
{
	private const int GameWindow = 10 * 1024;
	private const int LargestWindow = 256 * 1024;
	private const int ReturnMilliseconds = 100;
	private static AccessTools.FieldRef<ZSteamSocket, HSteamNetConnection> connection = null!;
	private static AccessTools.FieldRef<object, ZNetPeer?> peerOf = null!;
	private static ManualLogSource logger = null!;
	/// <summary>
	/// Set before the Steam calls, so a refused rate is not retried on later callback
	/// registrations.
	/// </summary>
	private static bool rateSet;

	internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
	{
		logger = log;
		connection = AccessTools.FieldRefAccess<ZSteamSocket, HSteamNetConnection>("m_con");
		peerOf = AccessTools.FieldRefAccess<ZNetPeer>(AccessTools.Inner(typeof(ZDOMan), "ZDOPeer"), "m_peer");
		harmony.Patch(
			AccessTools.Method(typeof(ZDOMan), "SendZDOs"),
			transpiler: new HarmonyMethod(typeof(SendWindow), nameof(SizeWindow)));
		harmony.Patch(
			AccessTools.Method(typeof(ZSteamSocket), "RegisterGlobalCallbacks"),
			postfix: new HarmonyMethod(typeof(SendWindow), nameof(RaiseServerRate)));
	}

	private static IEnumerable<CodeInstruction> SizeWindow(IEnumerable<CodeInstruction> instructions)
	{
		List<CodeInstruction> code = instructions.ToList();
		// Exactly two matches are required, so the rewrite only proceeds against the expected
		// method body.
		List<CodeInstruction> limits = code.Where(x => x.Is(OpCodes.Ldc_I4, GameWindow)).ToList();
		if (limits.Count != 2)
		{
			throw new InvalidOperationException("Valheim's object update sending changed; expected two 10,240-byte limits.");
		}

		foreach (CodeInstruction limit in limits)
		{
			// ldarg.1 loads SendZDOs' first declared parameter, which the call then turns into an
			// int. The stack shape is the same as with the constant.
			limit.opcode = OpCodes.Ldarg_1;
			limit.operand = null;
			// IndexOf finds the instruction object itself, so positions stay correct after the
			// first insert.
			code.Insert(code.IndexOf(limit) + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SendWindow), nameof(WindowFor))));
		}

		return code;
	}

	private static void RaiseServerRate()
	{
		if (rateSet || ZNet.instance == null || !ZNet.instance.IsDedicated())
		{
			return;
		}

		rateSet = true;
		if (SetServerRate(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMax) &&
		    SetServerRate(ESteamNetworkingConfigValue.k_ESteamNetworkingConfig_SendRateMin))
		{
			logger.LogInfo($"Object updates are sent to each player at {Plugin.ServerSendRate.Value} KiB/s.");
		}
		else
		{
			logger.LogError("Steam refused the server send rate; players keep the game's 150 KB/s.");
		}
	}

	private static bool SetServerRate(ESteamNetworkingConfigValue setting)
	{
		// Converts the configured KiB/s to bytes; for example, 256 becomes 262,144.
		int bytesPerSecond = Plugin.ServerSendRate.Value * 1024;
		// Pinned so the address handed to native Steam stays valid for the call; it is freed in
		// finally.
		GCHandle value = GCHandle.Alloc(bytesPerSecond, GCHandleType.Pinned);
		try
		{
			return SteamGameServerNetworkingUtils.SetConfigValue(
				setting,
				ESteamNetworkingConfigScope.k_ESteamNetworkingConfig_Global, IntPtr.Zero,
				ESteamNetworkingConfigDataType.k_ESteamNetworkingConfig_Int32, value.AddrOfPinnedObject());
		}
		finally
		{
			value.Free();
		}
	}

	private static int WindowFor(object zdoPeer)
	{
		ZNetPeer? peer = peerOf(zdoPeer);
		if (peer?.m_socket is not ZSteamSocket socket)
		{
			return GameWindow;
		}

		SteamNetConnectionRealTimeStatus_t status = default;
		SteamNetConnectionRealTimeLaneStatus_t _ = default;
		EResult result = ZNet.instance.IsDedicated()
			? SteamGameServerNetworkingSockets.GetConnectionRealTimeStatus(connection(socket), ref status, 0, ref _)
			: SteamNetworkingSockets.GetConnectionRealTimeStatus(connection(socket), ref status, 0, ref _);
		// A negative ping or a non-positive rate is treated as unknown and gets the default.
		if (result != EResult.k_EResultOK || status.m_nPing < 0 || status.m_nSendRateBytesPerSecond <= 0)
		{
			return GameWindow;
		}

		// Computed in long to avoid overflow. Example: 1,000,000 B/s at 60 ms gives 1,000,000 ×
		// 160 / 1000 = 160,000 bytes, which is inside the clamp.
		long window = (long)status.m_nSendRateBytesPerSecond * (status.m_nPing + ReturnMilliseconds) / 1000;
		return (int)Math.Min(LargestWindow, Math.Max(GameWindow, window));
	}
}
