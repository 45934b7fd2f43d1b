using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // --- Leave picked-up loot unequipped while retaining native inventory handling ---
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
    internal static class LootPickupEquipment
    {
        private static void Prefix(Humanoid __instance, ref bool autoequip)
        {
            if (__instance is Player) autoequip = false;
        }
    }
}
