/*
 * Calls the item loader's batch registration by reflection, but only on machines without a
 * graphics device.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Common;
using UnityEngine;
using UnityEngine.Rendering;


namespace EpicLootProgressionFix {
	internal static class EpicLootServerItems {
		/// <summary>
		/// Run EpicLoot's BatchAddItems method, but only if on a server.
		/// </summary>
		internal static void Register() {
			// A Null graphics device type means nothing renders, as on a headless host.
			bool IsServer = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
			if(!IsServer)
				return;

			// Called by name as a static method with no arguments; if the name is not found,
			// AccessTools returns null and this call throws.
			AccessTools.Method(typeof(ItemBatchLoader), "BatchAddItems").Invoke(null, null);
		}
	}
}
