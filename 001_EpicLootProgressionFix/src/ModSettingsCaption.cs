/*
 * Sets the caption of StarLevelSystem's quick-config buttons to the translation of a fixed token.
 * Initialize returns unless that plugin is loaded, then resolves the broker type and its button
 * fields. It patches both the broker's button creation and Jotunn's translation registration, so
 * the caption refreshes when a button appears or translations arrive. It then looks for an
 * existing broker object and refreshes right away, covering buttons made before the patches.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

internal static class ModSettingsCaption
{
    private const string Token = "modquickconfig_button";
    private static readonly Func<Localization, string, string> Translate = AccessTools.MethodDelegate<Func<Localization, string, string>>(
        AccessTools.Method(typeof(Localization), nameof(Localization.Translate)));
    private static Component broker;
    private static FieldInfo mainButton;
    private static FieldInfo pauseButton;

    internal static void Initialize(Harmony harmony)
    {
        // A missing plugin returns quietly, but a missing broker type throws, because GetType is
        // called with throwOnError set to true.
        if (!PluginIds.TryGet("MidnightsFX.StarLevelSystem", out var dependency)) return;
        var type = dependency.Instance.GetType().Assembly.GetType("StarLevelSystem.common.QuickConfigBroker", true);
        mainButton = AccessTools.Field(type, "mainMenuButton");
        pauseButton = AccessTools.Field(type, "pauseButton");
        var ensure = AccessTools.Method(type, "EnsureCornerButton");
        var addTranslations = AccessTools.Method(typeof(LocalizationManager), "AddTranslations");
        if (mainButton == null || pauseButton == null || ensure == null || addTranslations == null)
            throw new InvalidOperationException("StarLevelSystem's settings button or Jotunn translation registration moved.");
        harmony.Patch(ensure, postfix: new HarmonyMethod(typeof(ModSettingsCaption), nameof(Created)));
        harmony.Patch(addTranslations, postfix: new HarmonyMethod(typeof(ModSettingsCaption), nameof(TranslationsReady)));
        broker = GameObject.Find("ModQuickConfigLauncher")?.GetComponent(type);
        TranslationsReady(Localization.instance);
    }

    private static void Created(Component __instance, GameObject __result)
    {
        // Remembering the broker lets later translation updates reach both of its buttons.
        broker = __instance;
        Refresh(__result, Localization.instance);
    }

    private static void TranslationsReady(Localization localization)
    {
        // There is nothing to refresh until a broker has been found or created.
        if (broker == null) return;
        Refresh((GameObject)mainButton.GetValue(broker), localization);
        Refresh((GameObject)pauseButton.GetValue(broker), localization);
    }

    private static void Refresh(GameObject button, Localization localization)
    {
        if (button == null) return;
        string label = Translate(localization, Token);
        // The bracketed token is treated as untranslated, and the current caption is kept.
        if (label == "[" + Token + "]") return;
        // Passing true also searches inactive children, so a hidden button still gets its caption.
        var text = button.GetComponentInChildren<Text>(true);
        if (text != null) text.text = label;
    }
}
