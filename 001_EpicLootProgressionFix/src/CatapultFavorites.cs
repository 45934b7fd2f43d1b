/*
 * Stops the local player loading a favourited item into a catapult, showing a centre message and a
 * block message instead.
 */
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Catapult), nameof(Catapult.OnLoadPointUse))]
static class CatapultFavorites
{
    private static bool Prefix(Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        if (item != null && user is Player player && player == Player.m_localPlayer &&
          FavoriteProtection.IsFavorite(player, item))
        {
            player.Message(MessageHud.MessageType.Center,
              "Favorited items can't be loaded into the catapult.");
            player.UseIemBlockkMessage();
            // Returning false skips the original load, and the result reports failure.
            __result = false;
            return false;
        }

        return true;
    }
}
