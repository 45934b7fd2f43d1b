/*
 * Makes FedoHud's death counter show the death statistic of the current player profile. Initialize
 * finds the overlay's three-bool Refresh method and its static _deathText field by reflection, and
 * caches that field and PlayerProfile.GetStat. It then patches Refresh with a transpiler that
 * calls RefreshDeaths in place of RefreshDeath. When FedoHud is absent, nothing is patched.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;

namespace EpicLootProgressionFix;

internal static class FedoHudDeaths
{
    private static FieldInfo deathText;
    private static MethodInfo deaths;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("fedo.hud", out var plugin))
        {
            return;
        }

        var overlay = plugin.Instance.GetType().Assembly.GetType("FedoHud.PlayerStatsOverlay");
        var refresh = AccessTools.Method(overlay, "Refresh", new[] { typeof(bool), typeof(bool), typeof(bool) });
        deathText = AccessTools.Field(overlay, "_deathText");

        // It throws before any patch is applied if either member is missing or the field is not a
        // TMP_Text.
        if (refresh == null || deathText?.FieldType != typeof(TMP_Text))
        {
            throw new InvalidOperationException("FedoHud's player stats overlay changed.");
        }

        deaths = AccessTools.Method(
            typeof(PlayerProfile),
            "GetStat",
            new[] { typeof(PlayerStatType), typeof(DifficultyRequirement) })
            ?? throw new MissingMethodException("PlayerProfile's statistics reader changed.");

        harmony.Patch(refresh, transpiler: new HarmonyMethod(typeof(FedoHudDeaths), nameof(CurrentDeaths)));
    }

    private static System.Collections.Generic.IEnumerable<CodeInstruction> CurrentDeaths(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        // Calls are matched by method name only, so a call to any method named RefreshDeath inside
        // Refresh is redirected, whatever type declares it.
        return Transpilers.CallInstead(
            instructions,
            instruction => instruction.operand is MethodInfo method && method.Name == "RefreshDeath",
            AccessTools.Method(typeof(FedoHudDeaths), nameof(RefreshDeaths)),
            1,
            "FedoHud's death counter refresh changed.");
    }

    private static void RefreshDeaths()
    {
        // With no game or no profile, the text is blanked. GetStat returns a boxed float that is
        // unboxed and then truncated, so 3.0 shows as "3". The field is static, which is why
        // GetValue gets a null target.
        var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        ((TMP_Text)deathText.GetValue(null)).text =
            profile == null ? "" : ((int)(float)deaths.Invoke(profile, new object[] { PlayerStatType.Deaths, default(DifficultyRequirement) })).ToString();
    }
}
