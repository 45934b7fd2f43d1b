/*
 * Harmony patches that pass game events on to SpawnProtectionOverlay: an effect area being
 * disabled, a crafting station refreshing its extensions, and a terrain heightmap rebuilding its
 * collision mesh, being destroyed or changing its distant-LOD role. The last patch blocks the
 * local player's keyboard radial check while SpawnProtectionOverlay.ShortcutHeld reports the
 * shortcut as held.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EffectArea), "OnDisable")]
internal static class SpawnProtectionAreaDisablement
{
  private static void Postfix(EffectArea __instance)
  {
    SpawnProtectionOverlay.AreaChanged(__instance);
  }
}

[HarmonyPatch(typeof(CraftingStation), "GetExtensions")]
internal static class SpawnProtectionStationRadius
{
  /// <summary>
  /// Reads the private timer before the original body runs, so the postfix sees its value from
  /// before the call; only a value of at least 2 seconds leads to the collider report.
  /// </summary>
  private static void Prefix(float ___m_updateExtensionTimer, out bool __state)
  {
    __state = ___m_updateExtensionTimer >= 2f;
  }

  private static void Postfix(CraftingStation __instance, bool __state)
  {
    if (__state)
      SpawnProtectionOverlay.ColliderChanged(__instance.m_effectAreaCollider);
  }
}

[HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
internal static class SpawnProtectionTerrainChanges
{
  private static void Postfix(Heightmap __instance)
  {
    // False marks an updated heightmap; only the OnDestroy patch passes true.
    SpawnProtectionOverlay.TerrainChanged(__instance, false);
  }
}

[HarmonyPatch(typeof(Heightmap), "OnDestroy")]
internal static class SpawnProtectionTerrainRemoval
{
  private static void Postfix(Heightmap __instance)
  {
    SpawnProtectionOverlay.TerrainChanged(__instance, true);
  }
}

[HarmonyPatch(typeof(Heightmap), "set_IsDistantLod")]
internal static class SpawnProtectionTerrainRole
{
  private static void Postfix(Heightmap __instance)
  {
    SpawnProtectionOverlay.TerrainChanged(__instance, false);
  }
}

[HarmonyPatch(typeof(Player), "CheckKeyboardRadialPressed")]
internal static class SpawnProtectionShortcut
{
  private static bool Prefix(Player __instance, ref bool __result)
  {
    // Only the local player is intercepted; returning false skips the original and reports the
    // radial key as not pressed.
    if (__instance != Player.m_localPlayer ||
        !SpawnProtectionOverlay.ShortcutHeld(__instance))
      return true;

    __result = false;
    return false;
  }
}
