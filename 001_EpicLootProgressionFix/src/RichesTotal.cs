using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Publish the local player's total Riches value on its ZDO, at most once per second, so every peer can read it.
    [HarmonyPatch(typeof(Player), "Update")]
    internal static class RichesTotal
    {
        private static float nextCheck;

        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < nextCheck)
                return;
            nextCheck = Time.time + 1f;
            var view = GameFields.CharacterView(__instance);
            if (view == null || !view.IsValid())
                return;
            var total = PlayerExtensions.GetTotalActiveMagicEffectValue(__instance, MagicEffectType.Riches);
            var zdo = view.GetZDO();
            if (zdo.GetFloat(RichesRoll.TotalKey, 0f) != total)
                zdo.Set(RichesRoll.TotalKey, total);
        }
    }
}
