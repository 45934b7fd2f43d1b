/*
 * Draws a health bar above each character registered through Add, by cloning the enemy HUD's base
 * element after the game updates its own HUDs. A bar is shown only while the native HUD entry for
 * that character exists and is active and the character's top point is in front of the camera. The
 * bar copies the native name text and the current health percentage. Characters that have been
 * destroyed lose their display, and they are removed from the dictionary after the loop ends,
 * because removing entries while it is being enumerated would throw.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
internal static class BossOverheadHealthBars
{
  /// <summary>
  /// Display and its parts are created lazily, the first time the character is visible.
  /// </summary>
  private sealed class Bar
  {
    internal GameObject Display;
    internal GuiBar HealthFast;
    internal GuiBar HealthSlow;
    internal TextMeshProUGUI Label;
  }

  private static readonly Dictionary<Character, Bar> Bars = new();
  /// <summary>
  /// Reused buffer of destroyed keys, emptied at the end of every update.
  /// </summary>
  private static readonly List<Character> Gone = new();
  /// <summary>
  /// Reads the private GameObject and name text from the nested HudData entries stored in m_huds.
  /// </summary>
  private static readonly AccessTools.FieldRef<object, GameObject> NativeDisplay =
    AccessTools.FieldRefAccess<GameObject>(
      AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_gui");
  private static readonly AccessTools.FieldRef<object, TextMeshProUGUI> NativeName =
    AccessTools.FieldRefAccess<TextMeshProUGUI>(
      AccessTools.Inner(typeof(EnemyHud), "HudData"), "m_name");

  internal static void Add(Character character)
  {
    // Null or destroyed characters and repeated registrations are ignored.
    if (character && !Bars.ContainsKey(character))
      Bars.Add(character, new Bar());
  }

  /// <summary>
  /// Last priority runs this after other postfixes on UpdateHuds, so the native HUD state it copies
  /// is final.
  /// </summary>
  [HarmonyPriority(Priority.Last)]
  private static void Postfix(EnemyHud __instance, System.Collections.IDictionary ___m_huds)
  {
    if (Bars.Count == 0)
      return;

    Camera camera = Utils.GetMainCamera();

    foreach (var pair in Bars)
    {
      Character target = pair.Key;
      Bar bar = pair.Value;

      if (!target)
      {
        if (bar.Display) UnityEngine.Object.Destroy(bar.Display);
        Gone.Add(target);
        continue;
      }

      // The non-generic IDictionary indexer returns null for a character that has no native HUD.
      object data = ___m_huds[target];
      GameObject nativeDisplay = data == null ? null : NativeDisplay(data);
      Vector3 point = camera && nativeDisplay && nativeDisplay.activeSelf
        ? Utils.WorldToScreenPointScaled(camera, target.GetTopPoint())
        : Vector3.zero;

      // A zero point also means there is no active native HUD, and a negative z means the point is
      // behind the camera; either way the bar is hidden.
      if (point.z <= 0f)
      {
        if (bar.Display) bar.Display.SetActive(false);
        continue;
      }

      if (!bar.Display)
        Create(__instance, bar);

      bar.Display.SetActive(true);
      bar.Display.transform.position = point;
      // Data is non-null here, because a visible point requires an active native display.
      bar.Label.text = NativeName(data).text;

      float health = target.GetHealthPercentage();
      bar.HealthFast.SetValue(health);
      // Fast and slow bars get the same value, so the clone shows no trailing damage segment.
      bar.HealthSlow.SetValue(health);
    }

    if (Gone.Count == 0)
      return;

    foreach (Character target in Gone)
      Bars.Remove(target);
    Gone.Clear();
  }

  private static void Create(EnemyHud hud, Bar bar)
  {
    bar.Display = UnityEngine.Object.Instantiate(hud.m_baseHud, hud.m_hudRoot.transform);
    bar.Display.name = "Boss overhead health";

    foreach (Transform part in bar.Display.transform)
      part.gameObject.SetActive(part.name == "Health" || part.name == "Name");

    bar.HealthFast = bar.Display.transform.Find("Health/health_fast").GetComponent<GuiBar>();
    bar.HealthSlow = bar.Display.transform.Find("Health/health_slow").GetComponent<GuiBar>();

    Transform friendly = bar.Display.transform.Find("Health/health_fast_friendly");
    // The friendly-colored fill is hidden, so the bar always uses the hostile fill.
    if (friendly) friendly.gameObject.SetActive(false);

    bar.Label = bar.Display.transform.Find("Name").GetComponent<TextMeshProUGUI>();
  }
}
