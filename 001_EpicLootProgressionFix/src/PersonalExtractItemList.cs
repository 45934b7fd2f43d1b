/*
 * Filters the item lists the enchanting UI builds for rune extraction and rune-set extraction. It
 * drops null entries and every item that PersonalRunes.CanExtract rejects, so a forbidden item
 * never reaches the list the player picks from.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Removes the entries of the rune extraction lists whose item
    /// PersonalRunes does not allow to be extracted.
    /// </summary>
    [HarmonyPatch]
    internal static class PersonalExtractItemList
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return new[]
            {
                "GetRuneExtractItems",
                "GetRuneSetExtractItems"
            }.Select(name => AccessTools.Method(typeof(EnchantingUIController), name));
        }

        private static void Postfix(List<EpicLoot_UnityLib.InventoryItemListElement> __result)
        {
            // RemoveAll edits the returned list in place, so the caller sees the shortened list; a
            // null result is left as it is.
            __result?.RemoveAll(entry => entry == null ||
                !PersonalRunes.CanExtract(entry.GetItem()));
        }
    }
}
