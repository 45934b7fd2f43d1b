/*
 * Re-checks the selected item just before RuneUI runs any of its four extract or etch actions.
 * Extractions go through PersonalRunes.CanExtract. Etchings need Plugin.Ready and
 * FavoriteProtection.InInventory to accept the item. A rejected action is aborted through RuneUI's
 * AbortMainAction, the player gets a centre-screen message, and the original method is skipped
 * with a false result.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Checks the item again right before a rune extraction or etching runs.
    /// If it may no longer be used, the main action is aborted and the
    /// player is told why.
    /// </summary>
    [HarmonyPatch]
    internal static class RecheckRuneSelection
    {
        /// <summary>
        /// Bound once as an open delegate, so the RuneUI instance is passed as the first argument
        /// and no reflection runs per abort.
        /// </summary>
        private static readonly System.Action<RuneUI, string, bool, ItemDrop.ItemData> Abort =
            AccessTools.MethodDelegate<System.Action<RuneUI, string, bool, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(RuneUI), "AbortMainAction"));

        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            return new[]
            {
                "ExtractSelectedEnchantment",
                "ExtractSelectedSet",
                "EtchSelectedRune",
                "EtchSelectedSetRune"
            }.Select(name => AccessTools.Method(typeof(RuneUI), name));
        }

        private static bool Prefix(RuneUI __instance,
            System.Reflection.MethodBase __originalMethod,
            ItemDrop.ItemData item, ref bool __result)
        {
            // The two extract methods start with "Extract" and the two etch methods with "Etch",
            // so the method name alone picks which check applies.
            bool extraction = __originalMethod.Name.StartsWith("Extract",
                System.StringComparison.Ordinal);
            if (extraction ? PersonalRunes.CanExtract(item) :
                Plugin.Ready && FavoriteProtection.InInventory(item))
                return true;

            Abort(__instance, "the item left the inventory or is protected",
                false, item);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "Rune action cancelled: the item is no longer in your inventory, or extraction is protected.",
                0, null);
            // Returning false from the prefix skips the original action, so __result must be set
            // here; false is what the caller receives.
            __result = false;
            return false;
        }
    }
}
