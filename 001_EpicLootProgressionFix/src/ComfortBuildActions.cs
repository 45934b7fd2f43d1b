/*
 * When the comfort add-on is loaded, keeps repair and remove tools inside its Comfort build
 * category. Initialize finds the category filter's Fill method by reflection and installs
 * KeepActions as its postfix. KeepActions then appends any available repair or remove piece that
 * Fill left out, without duplicating or removing entries.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    static class ComfortBuildActions
    {
        /// <summary>
        /// Returns quietly when the add-on is absent. An add-on that is present but has no matching
        /// Fill raises an error instead of being skipped.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet(PluginIds.ComfortMe, out var plugin))
                return;
            var type = plugin.Instance.GetType().Assembly.GetType("ComfortMe.ComfortUsageTag");
            var fill = type == null
                ? null
                : AccessTools.Method(type, "Fill", new[] { typeof(PieceTable), typeof(IList<Piece>) });
            if (fill == null)
                throw new System.InvalidOperationException("ComfortMe's Comfort category filter moved.");
            harmony.Patch(fill, null, new HarmonyMethod(typeof(ComfortBuildActions), nameof(KeepActions)));
        }

        // ComfortMe's category contains every qualifying piece unless its optional name tag
        // accepts or rejects that piece. Its base tag runs first, and this suffix only restores
        // neutral repair/remove controls it omitted, leaving final comfort tagging untouched.
        static void KeepActions(PieceTable table, System.Collections.Generic.IList<Piece> resultOut)
        {
            if (!table || table.m_availablePieces == null || resultOut == null)
                return;
            foreach (var action in table.m_availablePieces)
            {
                if (!action || (!action.m_repairPiece && !action.m_removePiece))
                    continue;
                // The Contains check stops a tool that the filter already selected from appearing
                // twice.
                if (!resultOut.Contains(action))
                    resultOut.Add(action);
            }
        }
    }
}
