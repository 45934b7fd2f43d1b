/*
 * Makes the player's hover-creature lookup return a creature in placement mode, where the game's
 * own result is empty. It does so only when the player is alive and not using a doodad controller.
 * The creature comes from the game's private hover search, which is bound to a delegate once when
 * the class loads.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// In placement mode the game skips the creature under the cursor, so health bars and hover texts
// disappear. Run the hover scan here instead, at most once per frame and player.
[HarmonyPatch(typeof(Player), "GetHoverCreature")]
internal static class BuildToolHealthBars
{
    private delegate void HoverSearch(Player player, out GameObject hoveredObject, out Character hoveredCreature);
    private static readonly HoverSearch FindHoverObject =
        AccessTools.MethodDelegate<HoverSearch>(AccessTools.Method(typeof(Player), "FindHoverObject"));

    private static int searchedFrame = -1;
    private static Player searcher;
    private static Character found;

    private static void Postfix(Player __instance, ref Character __result)
    {
        if (__result || !__instance.InPlaceMode() || __instance.IsDead() ||
            __instance.GetDoodadController() != null)
        {
            return;
        }

        // The player is compared by reference, so a second player in the same frame forces a fresh
        // search; otherwise the cached creature from this frame is reused.
        if (searchedFrame != Time.frameCount || searcher != __instance)
        {
            // Only the creature is kept; the hovered object is discarded.
            FindHoverObject(__instance, out GameObject _, out found);
            searchedFrame = Time.frameCount;
            searcher = __instance;
        }

        __result = found;
    }
}
