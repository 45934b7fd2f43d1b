/*
 * Turns off auto-equip for every pickup by a Player; other humanoids keep the caller's choice.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

// Live-restore protections are explicit and should not equip invisibly.
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
internal static class LootPickupEquipment
{
    private static void Prefix(Humanoid __instance, ref bool autoequip)
    {
        if (__instance is Player) autoequip = false;
    }
}
