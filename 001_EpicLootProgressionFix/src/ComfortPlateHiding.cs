/*
 * Tracks which build-menu buttons the other add-on has raised by hooking its SetLift, and lets its
 * HideAll run only while at least one button stays raised. Initialize installs both hooks, which
 * then share the static lifted set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class ComfortPlateHiding
{
    private static readonly HashSet<BuildUiPieceButton> lifted = new();
    /// <summary>
    /// Lets the very first HideAll call through whatever the set holds.
    /// </summary>
    private static bool known = false;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("hardwire99.comfortme", out var info)) return;
        var plates = info.Instance.GetType().Assembly.GetType(
            "ComfortMe.GroupHoverHighlight");
        var lift = plates == null ? null : AccessTools.Method(plates, "SetLift",
            new[] { typeof(BuildUiPieceButton), typeof(bool) });
        var hideAll = plates == null ? null :
            AccessTools.Method(plates, "HideAll", Type.EmptyTypes);
        if (lift == null || hideAll == null)
            throw new InvalidOperationException("ComfortMe's group plates changed.");

        harmony.Patch(lift, postfix: new HarmonyMethod(typeof(ComfortPlateHiding),
            nameof(Lifted)));
        harmony.Patch(hideAll, prefix: new HarmonyMethod(typeof(ComfortPlateHiding),
            nameof(AnyLifted)));
        log.LogInfo("ComfortMe hides its build menu plates only while one is lifted.");
    }

    /// <summary>
    /// Harmony fills __0 and __1 by position with SetLift's button and flag.
    /// </summary>
    private static void Lifted(BuildUiPieceButton __0, bool __1)
    {
        if (__1) lifted.Add(__0);
        else lifted.Remove(__0);
    }

    private static bool AnyLifted()
    {
        if (!known)
        {
            known = true;
            return true;
        }
        // Destroyed Unity buttons test false, so stale entries cannot keep HideAll enabled.
        lifted.RemoveWhere(button => !button);
        // Returning false makes Harmony skip HideAll.
        return lifted.Count > 0;
    }
}
