/*
 * When the comfort plugin is loaded, a postfix is added to its ComfortUsageTag.Fill(PieceTable,
 * IList<Piece>). After Fill builds its filtered list, the postfix appends the table's repair and
 * remove pieces. If the type or method is missing, Initialize throws instead of leaving the list
 * unpatched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Keep building actions in comfort's hammer list when their tables are empty.
/// </summary>
internal static class ComfortBuildActions
{
    internal static void Initialize(Harmony harmony)
    {
        if (!PluginIds.TryGet("evdano.comfortme", out PluginInfo? comfortMe))
        {
            return;
        }
        Type? tag = comfortMe.Instance.GetType().Assembly.GetType("ComfortMe.ComfortUsageTag");
        MethodInfo? fill = tag == null
            ? null
            : AccessTools.Method(tag, "Fill", [typeof(PieceTable), typeof(IList<Piece>)]);
        if (fill == null)
        {
            throw new InvalidOperationException("ComfortMe's Comfort category filter moved.");
        }
        harmony.Patch(fill, postfix: new HarmonyMethod(
            typeof(ComfortBuildActions), nameof(KeepActions)));
    }

    /// <summary>
    /// Add the table's repair and remove actions back into the filtered list.
    /// </summary>
    private static void KeepActions(PieceTable table, IList<Piece> resultOut)
    {
        // Harmony binds these parameters by name to Fill's arguments, so the postfix edits the
        // same list Fill filled.
        if (!table || table.m_availablePieces == null || resultOut == null)
        {
            return;
        }
        foreach (Piece? piece in table.m_availablePieces)
        {
            // The Contains check avoids duplicates when Fill already kept an action, and missing
            // actions go on the end in table order.
            if (piece && (piece.m_repairPiece || piece.m_removePiece) && !resultOut.Contains(piece))
            {
                resultOut.Add(piece);
            }
        }
    }
}
