/*
 * Removes one debug log call from BetterUI's level-progress update when that plugin is loaded.
 * Initialize finds the method by reflection and installs Transpiler. Transpiler deletes the span
 * from the load of BetterUI's log field through the LogDebug call. Any unexpected shape throws
 * instead of patching silently.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class BetterUiProgressLog
{
    internal static void Initialize(Harmony harmony)
    {
        // Without the BetterUI plugin there is nothing to change, so initialization simply
        // returns.
        if (!PluginIds.TryGet("MK_BetterUI", out var plugin))
        {
            return;
        }

        var method = AccessTools.Method(plugin.Instance.GetType().Assembly.GetType("BetterUI.Patches.XP"), "UpdateLevelProgressPercentage");
        if (method == null)
        {
            throw new System.InvalidOperationException("BetterUI's level progress changed.");
        }

        harmony.Patch(method, transpiler: new HarmonyMethod(typeof(BetterUiProgressLog), nameof(Transpiler)));
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase original)
    {
        var code = instructions.ToList();
        var logger = AccessTools.Field(original.DeclaringType.Assembly.GetType("BetterUI.Main"), "log");
        var logDebug = AccessTools.Method(typeof(ManualLogSource), nameof(ManualLogSource.LogDebug));
        var loadLogger = code.FindIndex(x => x.LoadsField(logger));
        var debugLog = code.FindIndex(x => x.Calls(logDebug));
        // The span is cut only when it is unambiguous: the only load of the logger field, the only
        // LogDebug call after it, and no branch label inside, since a jump into removed code would
        // lose its target.
        if (logger == null || loadLogger < 0 || debugLog <= loadLogger ||
            code.FindLastIndex(x => x.LoadsField(logger)) != loadLogger ||
            code.FindLastIndex(x => x.Calls(logDebug)) != debugLog ||
            code.Skip(loadLogger).Take(debugLog - loadLogger + 1).Any(x => x.labels.Count > 0))
        {
            throw new System.InvalidOperationException("BetterUI's level progress changed; expected one debug line.");
        }

        // Both ends are included: a load at 10 and a call at 14 remove 5 instructions.
        code.RemoveRange(loadLogger, debugLog - loadLogger + 1);
        return code;
    }
}
