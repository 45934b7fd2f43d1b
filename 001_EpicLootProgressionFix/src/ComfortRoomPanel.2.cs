/*
 * Narrows the comfort plugin's HudUi.HoldingPlaceTool check so its room panel appears only while
 * the local player's build table is the hammer's. Initialize requires a static, parameterless
 * method that returns bool, and throws otherwise. It sets up the m_buildPieces field ref before
 * patching, so the postfix never runs without it.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Show the group totals only while the hammer is out.
/// </summary>
internal static class ComfortRoomPanel
{
    private static AccessTools.FieldRef<Player, PieceTable> placeModePieces = null!;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("evdano.comfortme", out PluginInfo? comfortMe))
        {
            return;
        }
        var author = comfortMe.Instance.GetType().Assembly;
        var hudUi = author.GetType("ComfortMe.HudUi");
        var method = hudUi == null
            ? null : AccessTools.Method(hudUi, "HoldingPlaceTool", System.Type.EmptyTypes);
        if (method == null || !method.IsStatic || method.ReturnType != typeof(bool))
        {
            throw new System.InvalidOperationException("ComfortMe's build tool check moved.");
        }
        placeModePieces = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
        harmony.Patch(method, postfix: new HarmonyMethod(
            typeof(ComfortRoomPanel), nameof(OnlyWithHammer)));
        log.LogInfo("ComfortMe's This room panel shows only with the hammer.");
    }

    /// <summary>
    /// The postfix can only turn true into false; a false result from the original is never
    /// changed.
    /// </summary>
    private static void OnlyWithHammer(ref bool __result)
    {
        if (!__result)
        {
            return;
        }
        Player local = Player.m_localPlayer;
        // With no local player or no build table, the result becomes false; any table whose name
        // is not PieceTables.Hammer also gives false.
        PieceTable table = local != null ? placeModePieces(local) : null;
        __result = table != null && table.name == PieceTables.Hammer;
    }
}
