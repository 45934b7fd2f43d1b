/*
 * Harmony hooks feed the spawn-protection overlay from several sources. A crafting station refresh
 * reports its effect-area collider. Terrain rebuilds, tile destruction and level-of-detail
 * switches report the affected heightmap. While the local player holds the overlay shortcut, the
 * radial menu is suppressed.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Redraws the overlay when a crafting station refreshes its extensions.
[HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetExtensions))]
internal static class SpawnProtectionStationRadius
{
    // This marks a real update before the original method can change the timer.
    private static void Prefix(float ___m_updateExtensionTimer, out bool __state) => __state = ___m_updateExtensionTimer >= 2f;

    // The overlay follows the station's effect area after a refresh.
    private static void Postfix(CraftingStation __instance, bool __state)
    {
        // Only calls whose timer had reached 2 seconds before the original ran notify the overlay;
        // other calls leave it alone.
        if (__state) SpawnProtectionOverlay.ColliderChanged(__instance.m_effectAreaCollider);
    }
}

// The terrain patches catch vanilla mesh updates.
[HarmonyPatch(typeof(Heightmap), "RebuildCollisionMesh")]
internal static class SpawnProtectionTerrainChanges
{
    private static void Postfix(Heightmap __instance) => SpawnProtectionOverlay.TerrainChanged(__instance);
}

// Removal clears the tile when Unity destroys it.
[HarmonyPatch(typeof(Heightmap), "OnDestroy")]
internal static class SpawnProtectionTerrainRemoval
{
    /// <summary>
    /// The extra true argument sets this call apart from the rebuild and role hooks, which pass
    /// only the tile.
    /// </summary>
    private static void Postfix(Heightmap __instance) => SpawnProtectionOverlay.TerrainChanged(__instance, true);
}

// Switching a tile's level of detail changes its role.
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.IsDistantLod), MethodType.Setter)]
internal static class SpawnProtectionTerrainRole
{
    private static void Postfix(Heightmap __instance) => SpawnProtectionOverlay.TerrainChanged(__instance);
}

// The overlay shortcut keeps the radial menu from opening.
[HarmonyPatch(typeof(Player), "CheckKeyboardRadialPressed")]
internal static class SpawnProtectionShortcut
{
    private static bool Prefix(Player __instance, ref bool __result)
    {
        // Other players, and a local player without the shortcut held, fall through to the
        // original check.
        if (__instance != Player.m_localPlayer || !SpawnProtectionOverlay.ShortcutHeld(__instance)) return true;
        // Reporting not-pressed and skipping the original keeps the radial menu shut while the
        // shortcut is held.
        __result = false;
        return false;
    }
}
