/*
 * Supplies English fallbacks for labels the mod and spirit summons use when the active language
 * lacks them, and adjusts summon text. Initialize patches localization setup so blanks are filled
 * last, after Jötunn, and also fills the current instance at once. The Tameable patches swap the
 * frightened status for an alerted label, block the alternate interaction on player summons and
 * remove the rename row from their hover text. At Awake, fylgja spirits get a suffix token
 * appended to their name.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Labels for alerted summons, riding and fylgja spirits; summons can't be renamed.
    static class SummonNames
    {
        private const string Alerted = "epiclootprogressionfix_summon_alerted";
        internal const string Ride = "epiclootprogressionfix_summon_ride";
        private const string FylgjaSpirit = "epiclootprogressionfix_fylgja_spirit";
        private static readonly Dictionary<string, string> Fallbacks = new() {
            ["spiritcaller_bjorn"] = "Spirit Bear", ["spiritcaller_moose"] = "Spirit Moose",
            ["spiritcaller_wolf"] = "Spirit Wolf", ["spiritcaller_boar"] = "Spirit Boar",
            [Alerted] = "Alerted", [Ride] = "Ride", [FylgjaSpirit] = "spirit" };
        private static readonly AccessTools.FieldRef<Localization, Dictionary<string, string>> Words = AccessTools.FieldRefAccess<Localization, Dictionary<string, string>>("m_translations");
        private static readonly AccessTools.FieldRef<Localization, LRUCache<string>> Cache = AccessTools.FieldRefAccess<Localization, LRUCache<string>>("m_cache");
        private static readonly AccessTools.FieldRef<Localization> Current = AccessTools.StaticFieldRefAccess<Localization>(AccessTools.Field(typeof(Localization), "m_instance"));

        internal static void Initialize(IntegrationPatches harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Localization), nameof(Localization.SetupLanguage)), null,
                new HarmonyMethod(typeof(SummonNames), nameof(FillBlanks)) { priority = Priority.Last, after = new[] { "com.jotunn.jotunn" } });
            harmony.Patch(AccessTools.Method(typeof(Tameable), nameof(Tameable.GetStatusString)), null, new HarmonyMethod(typeof(SummonNames), nameof(AlertedSummon)));
            harmony.Patch(AccessTools.Method(typeof(Tameable), nameof(Tameable.Interact)), new HarmonyMethod(typeof(SummonNames), nameof(NoRenaming)));
            harmony.Patch(AccessTools.Method(typeof(Tameable), nameof(Tameable.GetHoverText)), null, new HarmonyMethod(typeof(SummonNames), nameof(NoRenameRow)));
            harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Awake)), null, new HarmonyMethod(typeof(SummonNames), nameof(SpiritName)));
            // A localization already set up gets its blanks filled now.
            if (Current() != null) FillBlanks(Current());
        }

        private static void FillBlanks(Localization __instance)
        {
            var translations = Words(__instance);
            bool supplied = false;
            foreach (var entry in Fallbacks)
                if (!translations.TryGetValue(entry.Key, out string text) || string.IsNullOrWhiteSpace(text)) { translations[entry.Key] = entry.Value; supplied = true; }
            // The cache is emptied only when something was supplied, so earlier lookups of these
            // keys aren't served stale.
            if (supplied) Cache(__instance).EvictAll();
        }

        private static void AlertedSummon(Character ___m_character, ref string __result)
        {
            // Applies to player summons and to tames that Companions.IsTame accepts.
            if (__result == "$hud_tamefrightened" && (SummonOwnership.IsPlayerSummon(___m_character) || Companions.IsTame(___m_character)))
                __result = $"${Alerted}";
        }

        private static void SpiritName(Character __instance)
        {
            // The suffix is appended as a token, so the displayed word follows the language.
            if (__instance is not Player && SummonOwnership.IsFylgjaSpirit(__instance))
                __instance.m_name += $" ${FylgjaSpirit}";
        }

        private static bool NoRenaming(Character ___m_character, bool alt, ref bool __result)
        {
            // Only the alternate interaction on a player summon is blocked; returning false skips
            // the native Interact and reports false.
            if (!alt || !SummonOwnership.IsPlayerSummon(___m_character)) return true;
            __result = false;
            return false;
        }

        private static void NoRenameRow(Character ___m_character, ref string __result)
        {
            // Checks only the last line, and removes it only when it holds the localized rename
            // text and the tame is a player summon.
            int row = __result.LastIndexOf('\n');
            if (row >= 0 && __result.Substring(row).Contains(Localization.instance.Localize("$hud_rename")) &&
                SummonOwnership.IsPlayerSummon(___m_character))
                __result = __result.Substring(0, row);
        }
    }
}
