/*
 * Replaces the radius passed to the game's comfort piece search with the configured ComfortReach,
 * leaving the search itself unchanged.
 */
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(Piece), "GetAllComfortPiecesInRadius")]
    static class ComfortRadius
    {
        // Keep the broadphase and every Valheim improvement alive; only the configured distance changes.
        static void Prefix(ref float radius) => radius = Plugin.ComfortReach.Value;
    }
}
