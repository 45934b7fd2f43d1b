/*
 * Before a trader lists its available items, clears the global-key requirement from the spice
 * entries, and only on the BogWitch trader. The change stays on those entries, so later calls have
 * nothing left to clear.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Trader), "GetAvailableItems")]
internal static class FeastSpiceAvailability
{
    /// <summary>
    /// Ordinal comparison means prefab names must match exactly, including case.
    /// </summary>
    internal static readonly System.Collections.Generic.HashSet<string> Spices =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal)
        {
            "SpiceForests", "SpiceOceans", "SpiceMountains", "SpicePlains",
            "SpiceMistlands", "SpiceAshlands", "SpiceDeepNorth"
        };

    private static void Prefix(Trader __instance)
    {
        if (Utils.GetPrefabName(__instance.gameObject) != "BogWitch")
        {
            return;
        }

        foreach (var item in __instance.m_items)
        {
            if (item.m_prefab && Spices.Contains(item.m_prefab.name))
            {
                item.m_requiredGlobalKey = "";
            }
        }
    }
}
