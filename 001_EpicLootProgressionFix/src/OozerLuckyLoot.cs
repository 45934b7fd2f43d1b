/*
 * Removes the nearby-luck bonus from one elite prefab's drops when a player named in the exclusion
 * setting is near the death spot. The GenerateDropList prefix flags that prefab's death, and the
 * finalizer clears the flag. While the flag is set and a listed player is in range,
 * BestNearbyValue returns 0 instead of running.
 */
using System.Linq;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class OozerLuckyLoot
{
    private static bool dyingOozer;

    private static bool ListedNearby(Vector3 position)
    {
        // Names are comma-separated, trimmed and compared ignoring case, and an empty setting
        // excludes no one.
        var names = Plugin.OozerLuckyLootExclusions.Value.Split(',')
            .Select(entry => entry.Trim()).Where(entry => entry.Length > 0).ToList();
        if (names.Count == 0) return false;
        var players = new System.Collections.Generic.List<Player>();
        // Players are gathered within the same radius setting used for the loot bonus.
        Player.GetPlayersInRange(position, Plugin.LootBonusRadius.Value, players);
        return players.Any(player =>
            names.Contains(player.GetPlayerName(), System.StringComparer.OrdinalIgnoreCase));
    }

    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static class Death
    {
        private static void Prefix(CharacterDrop __instance) =>
            dyingOozer = Utils.GetPrefabName(__instance.gameObject) == "BlobElite";

        private static void Finalizer() => dyingOozer = false;
    }

    [HarmonyPatch(typeof(LuckyLoot), nameof(LuckyLoot.BestNearbyValue))]
    private static class NearbyChance
    {
        private static bool Prefix(Vector3 position, ref float __result)
        {
            // Other deaths, and deaths with no listed player nearby, get the normal nearby value.
            if (!dyingOozer || !ListedNearby(position)) return true;
            __result = 0f;
            return false;
        }
    }
}
