/*
 * Initialize binds the index's static rescan and invalidate methods to delegates by reflection,
 * then adds Refresh as a prefix on both bridge methods. Refresh records the frame of its last run
 * in refreshedFrame.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Store&Craft's nearby item index is rescanned and its counts invalidated once
// per frame before its EpicLoot bridge lists or counts nearby items.
internal static class StoreAndCraftInventory
{
  static Action<Vector3, float>? rescan;
  static Action? invalidateCounts;
  static int refreshedFrame = -1;

  internal static void Initialize(IntegrationPatches harmony)
  {
    if (!PluginIds.TryGet("com.morda.storeandcraft", out var plugin))
      return;
    var assembly = plugin.Instance.GetType().Assembly;
    var index = assembly.GetType("StoreAndCraft.NearbyIndex", true)!;
    rescan = AccessTools.MethodDelegate<Action<Vector3, float>>(
      AccessTools.Method(index, "ForceRescanAt", new[] { typeof(Vector3), typeof(float) }));
    invalidateCounts = AccessTools.MethodDelegate<Action>(AccessTools.Method(index, "InvalidateCounts"));
    var bridge = assembly.GetType("StoreAndCraft.EpicLootBridge", true)!;
    foreach (var name in new[] { "GetNearbyItems", "CountNearbyItem" })
      harmony.Patch(AccessTools.Method(bridge, name), new HarmonyMethod(
        typeof(StoreAndCraftInventory), nameof(Refresh)));
  }

  static void Refresh()
  {
    var player = Player.m_localPlayer;
    // Ten bridge calls in one frame trigger a single rescan. With no local player nothing runs and
    // the frame is not recorded.
    if (!player || refreshedFrame == Time.frameCount)
      return;
    refreshedFrame = Time.frameCount;
    // This is non-null because Refresh is patched only after both delegates are bound.
    rescan!(player.transform.position, -1);
    invalidateCounts!();
  }
}
