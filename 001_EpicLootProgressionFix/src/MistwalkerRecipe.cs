/*
 * Swaps Wisp for dragon tear in the SwordMistwalker recipe. The postfix runs after both
 * ObjectDB.Awake and CopyOtherDB, so whichever path fills the recipe list gets the change. A
 * replaced requirement no longer names Wisp, so a second run changes nothing. A missing DragonTear
 * prefab stops with an exception instead of leaving the recipe as it was.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class MistwalkerRecipe
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ObjectDB), "Awake");
        yield return AccessTools.Method(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB));
    }

    private static void Postfix(ObjectDB __instance)
    {
        foreach (Recipe recipe in __instance.m_recipes)
        {
            if (recipe.m_item == null || recipe.m_item.gameObject.name != "SwordMistwalker")
            {
                continue;
            }

            ItemDrop drop = __instance.GetItemPrefab("DragonTear")?.GetComponent<ItemDrop>();
            if (drop == null)
            {
                throw new InvalidOperationException("Mistwalker's recipe requires the native dragon tear.");
            }

            // Every crafting requirement that asks for a Wisp asks for a dragon tear instead.
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                // Upgrade-only requirements are left alone, and each requirement keeps its amount;
                // only the item it points at changes.
                if (!requirement.m_upgraderResource && requirement.m_resItem != null &&
                    requirement.m_resItem.gameObject.name == "Wisp")
                {
                    requirement.m_resItem = drop;
                }
            }
        }
    }
}
