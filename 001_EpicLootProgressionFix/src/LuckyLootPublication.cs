/*
 * When a magic item's data is set on an item the local player currently has equipped, reruns
 * EpicLoot's riches and luck update so the published luck, including LuckPrecision's exact value,
 * reflects the new data.
 */
using EpicLoot;
using HarmonyLib;
using EpicLoot.Multiplayer_Player_Patch;

namespace EpicLootProgressionFix
{
    // --- Publish equipped Mould measurements ---
    [HarmonyPatch(typeof(MagicItemComponent), nameof(MagicItemComponent.SetMagicItem))]
    internal static class LuckyLootPublication
    {
        private static void Postfix(MagicItemComponent __instance)
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData item = __instance.Item;
            // Both the item flag and the player's own check must agree before republishing.
            if (player != null && item != null && item.m_equipped && player.IsItemEquiped(item))
                WatchMultiplayerMagicEffects_Player_Patch.UpdateRichesAndLuck(player);
        }
    }
}
