/*
 * Moves the extra items from the mining-drop bonus to a stored strike point. The Harmony prefix
 * rewrites the drop position before TryDropExtraItems runs, and other drop effects keep theirs.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.IncreaseDrop), "TryDropExtraItems")]
internal static class MiningBonusDropPosition
{
    private static void Prefix(EpicLoot.MagicItemEffects.IncreaseDrop __instance, ref Vector3 objPosition)
    {
        // Mining bonus drops spawn at the recorded strike position when one is known.
        if (__instance is EpicLoot.MagicItemEffects.IncreaseMiningDrop &&
            MiningDropPosition.StrikePosition is { } position)
        {
            objPosition = position;
        }
    }
}
