/*
 * Limits the comfort add-on's room panel to the hammer. Initialize locates the add-on's static
 * bool HoldingPlaceTool check, prepares a field reference to the player's current build piece
 * table, and adds OnlyWithHammer as a postfix. The postfix never turns false into true; it keeps
 * true only when the local player's active table is the hammer's.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using UnityEngine;

namespace EpicLootProgressionFix
{
    static class ComfortRoomPanel
    {
        static AccessTools.FieldRef<Player, PieceTable> placeModePieces;

        internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
        {
            if (!PluginIds.TryGet(PluginIds.ComfortMe, out var plugin))
                return;
            var type = plugin.Instance.GetType().Assembly.GetType("ComfortMe.HudUi");
            var method = type == null ? null : AccessTools.Method(type, "HoldingPlaceTool", Type.EmptyTypes);
            // The signature is checked because the postfix rewrites a bool result; any other shape
            // throws.
            if (method == null || !method.IsStatic || method.ReturnType != typeof(bool))
                throw new InvalidOperationException("ComfortMe's build tool check moved.");
            placeModePieces = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");
            harmony.Patch(method, null,
                new HarmonyMethod(typeof(ComfortRoomPanel), nameof(OnlyWithHammer)));
            log.LogInfo("ComfortMe's This room panel shows only with the hammer.");
        }

        static void OnlyWithHammer(ref bool __result)
        {
            if (!__result)
                return;
            var player = Player.m_localPlayer;
            var table = player != null
                ? placeModePieces(player)
                : null;
            // Any other tool's table, a missing table or a missing player hides the panel.
            __result = table != null && table.name == PieceTables.Hammer;
        }
    }
}
