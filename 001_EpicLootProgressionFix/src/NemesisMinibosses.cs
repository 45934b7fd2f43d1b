/*
 * Tells StarLevelSystem's Nemesis minibosses apart by the ZDO flag that mod sets on them, read by
 * name from its DataObjects. Without the mod nothing is a miniboss.
 */
using System;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class NemesisMinibosses
{
    private static string bossKey;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!StarLevelSystem.Installed) return;
        bossKey = AccessTools.Field(StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects"), "SLS_NEMESIS_BOSS")?.GetValue(null) as string
            ?? throw new InvalidOperationException("StarLevelSystem's Nemesis miniboss key changed.");
    }

    internal static bool Is(ZDO zdo) => bossKey != null && zdo != null && zdo.GetBool(bossKey);
}
