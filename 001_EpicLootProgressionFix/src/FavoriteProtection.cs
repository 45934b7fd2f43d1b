/*
 * Keeps favorited items out of sacrifice, disenchanting, rune extraction and Salvage junk. The
 * personal favorites decide: an item in the player's own inventory counts through
 * PersistentFavorites, and an item in storage counts only while it carries a favorite marker that
 * is current. Without the personal favorites integration nothing is a favorite. CancelSelection
 * ends a table panel's action on an item that failed these checks, refreshes its list and tells
 * the player why.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using EpicLoot_UnityLib;

namespace EpicLootProgressionFix;

internal static class FavoriteProtection
{
    private static ManualLogSource logger;

    internal static void Initialize(ManualLogSource log)
    {
        logger = log;
        log.LogInfo("Favorited items are kept out of sacrifice, disenchanting, rune extraction and Salvage junk.");
    }

    private static bool Favorites => PluginIds.TryGet(PluginIds.QuickStack, out _) && OptionalIntegrations.Enabled(typeof(PersistentFavorites));

    internal static bool InInventory(ItemDrop.ItemData item) =>
        item != null && Player.m_localPlayer != null && Player.m_localPlayer.GetInventory().ContainsItem(item);

    internal static bool IsFavorite(Player player, ItemDrop.ItemData item) =>
        Favorites && player != null && player == Player.m_localPlayer && PersistentFavorites.IsFavoriteItem(item);

    internal static bool IsFavoriteInStorage(ItemDrop.ItemData item) =>
        Favorites && item.m_customData.Keys.Any(PersistentFavorites.IsMarker) && PersistentFavorites.IsFavoriteItem(item);

    internal static bool CanSacrifice(ItemDrop.ItemData item) => InInventory(item) && !IsFavorite(Player.m_localPlayer, item);

    internal static void CancelSelection(EnchantingTableUIPanelBase panel, Action refresh, string message)
    {
        panel.Cancel();
        panel.AvailableItems.DeselectAll();
        refresh();
        logger?.LogInfo(message);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
    }
}
