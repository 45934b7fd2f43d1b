/*
 * Skips SpawnOnDamaged.Start for objects whose prefab name is piece_birdnest; every other object
 * runs it normally.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(SpawnOnDamaged), nameof(SpawnOnDamaged.Start))]
internal static class BirdNestPoison
{
    private static bool Prefix(SpawnOnDamaged __instance)
    {
        return Utils.GetPrefabName(__instance.gameObject) != "piece_birdnest";
    }
}
