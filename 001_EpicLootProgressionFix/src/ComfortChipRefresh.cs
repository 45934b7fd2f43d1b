/*
 * Stops the comfort plugin's build-menu badges from being redrawn when nothing has changed. A
 * prefix on Refresh(Hud, snapshot) skips the original method when both arguments match those last
 * recorded. A postfix on RefreshBuildUi records the Hud and snapshot. HideAll and
 * BuildUi.UpdatePieceButtons clear the recorded snapshot, so the next Refresh draws again.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Redraw menu badges only when their snapshot changes.
/// </summary>
internal static class ComfortChipRefresh
{
    /// <summary>
    /// The state shared by the prefix and postfixes, holding the arguments recorded at the last
    /// RefreshBuildUi.
    /// </summary>
    private static object? drawnSnapshot;
    private static Hud? drawnHud;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet(PluginIds.ComfortMe, out PluginInfo? comfortMe))
        {
            return;
        }
        var author = comfortMe.Instance.GetType().Assembly;
        var badge = author.GetType("ComfortMe.BuildHudBadge");
        System.Type? snapshot = author.GetType("ComfortMe.ComfortSnapshot");
        var refresh = badge == null || snapshot == null
            ? null
            : AccessTools.Method(badge, "Refresh", [typeof(Hud), snapshot]);
        var setup = badge == null ? null : AccessTools.Method(badge, "RefreshBuildUi");
        var hide = badge == null ? null : AccessTools.Method(badge, "HideAll", [typeof(Hud)]);
        if (refresh == null || setup == null || hide == null)
        {
            throw new System.InvalidOperationException("ComfortMe's build menu badges changed.");
        }
        harmony.Patch(refresh, prefix: new HarmonyMethod(
            typeof(ComfortChipRefresh), nameof(SnapshotChanged)));
        harmony.Patch(setup, postfix: new HarmonyMethod(
            typeof(ComfortChipRefresh), nameof(Drawn)));
        harmony.Patch(hide, postfix: new HarmonyMethod(
            typeof(ComfortChipRefresh), nameof(Forget)));
        harmony.Patch(AccessTools.Method(typeof(BuildUi), nameof(BuildUi.UpdatePieceButtons)),
            prefix: new HarmonyMethod(typeof(ComfortChipRefresh), nameof(Forget)));
        log.LogInfo(
            "ComfortMe's build menu badges are redrawn only when comfort around the player changes.");
    }

    /// <summary>
    /// Skip redrawing unchanged badges every frame.
    /// </summary>
    private static bool SnapshotChanged(Hud __0, object __1)
    {
        // The comparison is by reference, so a new snapshot object with equal contents still
        // redraws; a null snapshot always runs the original.
        return __1 == null || __1 != drawnSnapshot || __0 != drawnHud;
    }

    /// <summary>
    /// Harmony binds __0 and __1 by position to RefreshBuildUi's first two arguments.
    /// </summary>
    private static void Drawn(Hud __0, object __1)
    {
        drawnHud = __0;
        drawnSnapshot = __1;
    }

    private static void Forget()
    {
        // Clearing only the snapshot is enough, because null differs from any non-null snapshot
        // and the prefix runs the original for it.
        drawnSnapshot = null;
    }
}
