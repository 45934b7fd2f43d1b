/*
 * Captures the text passed to the other plugin's OnRefused handler and appends it to the start
 * screen's connection error when the player was kicked. Record stores the string. Show is patched
 * to run last, after other postfixes, and uses the stored reason once. It turns off auto-sizing
 * and grows the panel and the text box so the extra lines fit, then moves the button down.
 */
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

internal static class JalsalinRefusalReason
{
    private const float PanelWidth = 600f;
    private const float FontSize = 18f;
    private static string reason;

    internal static void Initialize(Harmony harmony)
    {
        if (!PluginIds.TryGet("renbevia.valheim.jalsalin", out PluginInfo plugin))
            return;
        System.Reflection.MethodInfo refused = AccessTools.Method(
            plugin.Instance.GetType().Assembly.GetType("Jalsalin.Doorman", true), "OnRefused",
            new[] { typeof(ZRpc), typeof(string) });
        if (refused == null)
            throw new System.MissingMemberException("Jalsalin's refusal message changed.");
        harmony.Patch(refused, postfix: new HarmonyMethod(typeof(JalsalinRefusalReason), nameof(Record)));
        harmony.Patch(AccessTools.Method(typeof(FejdStartup), "ShowConnectError"),
            postfix: new HarmonyMethod(typeof(JalsalinRefusalReason), nameof(Show)) { priority = Priority.Last });
    }
    private static void Record(string why) => reason = why;
    private static void Show(ZNet.ConnectionStatus statusOverride, TMP_Text ___m_connectionFailedError)
    {
        // A None override means the live connection status is used instead.
        ZNet.ConnectionStatus status = statusOverride == ZNet.ConnectionStatus.None
            ? ZNet.GetConnectionStatus() : statusOverride;
        if (status != ZNet.ConnectionStatus.ErrorKicked || string.IsNullOrEmpty(reason))
            return;
        TMP_Text error = ___m_connectionFailedError;
        error.text = error.text.TrimEnd() + "\n\n" + reason;
        // Cleared so that a later, unrelated kick does not show the same reason.
        reason = null;
        RectTransform text = error.rectTransform;
        RectTransform panel = (RectTransform)text.parent;
        RectTransform buttons = (RectTransform)panel.GetComponentInChildren<Button>(true).transform;
        // Widens the panel to at least 600; for example, a sizeDelta.x of 400 adds 200, while 700
        // adds 0.
        float width = Mathf.Max(0f, PanelWidth - panel.sizeDelta.x);
        error.enableAutoSizing = false;
        error.fontSize = FontSize;
        // The added height is the text's preferred height at the widened width minus its current
        // height, clamped at zero so the box never shrinks.
        float height = Mathf.Max(0f, error.GetPreferredValues(error.text, text.rect.width + width, 0f).y
            - text.rect.height);
        panel.sizeDelta += new Vector2(width, height);
        text.sizeDelta += new Vector2(0f, height);
        buttons.anchoredPosition -= new Vector2(0f, height / 2f);
    }
}
