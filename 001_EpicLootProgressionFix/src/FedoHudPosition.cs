/*
 * Keeps FedoHud's player stats overlay on screen. Its position settings stay shared (the personal
 * file leaves them out), so a position saved on a larger screen can put the overlay outside a
 * smaller one. After each Refresh, the overlay's rectangle is moved back inside its canvas.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class FedoHudPosition
{
    private static FieldInfo deathText;

    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("fedo.hud", out var plugin))
        {
            return;
        }

        var overlay = plugin.Instance.GetType().Assembly.GetType("FedoHud.PlayerStatsOverlay");
        var refresh = AccessTools.Method(overlay, "Refresh", new[] { typeof(bool), typeof(bool), typeof(bool) });
        deathText = AccessTools.Field(overlay, "_deathText");
        if (refresh == null || deathText?.FieldType != typeof(TMP_Text))
        {
            throw new InvalidOperationException("FedoHud's player stats overlay changed.");
        }

        harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(FedoHudPosition), nameof(KeepOnScreen)));
    }

    private static void KeepOnScreen()
    {
        // The overlay is the death text's parent; the canvas is the overlay's parent.
        var text = (TMP_Text)deathText.GetValue(null);
        if (text == null || text.transform.parent is not RectTransform panel || panel.parent is not RectTransform canvas)
        {
            return;
        }

        var bounds = canvas.rect;
        var size = panel.rect.size;
        var position = panel.localPosition;
        var pivot = panel.pivot;
        position.x = Mathf.Clamp(position.x, bounds.xMin + size.x * pivot.x, Mathf.Max(bounds.xMin + size.x * pivot.x, bounds.xMax - size.x * (1 - pivot.x)));
        position.y = Mathf.Clamp(position.y, bounds.yMin + size.y * pivot.y, Mathf.Max(bounds.yMin + size.y * pivot.y, bounds.yMax - size.y * (1 - pivot.y)));
        panel.localPosition = position;
    }
}
