/*
 * A last-priority postfix on the six-argument GetTooltip runs WithSeconds over the finished text,
 * so durations added by other postfixes get the suffix too.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Adds a seconds suffix to status effect durations in item tooltips without
// changing the values or the tooltip layout.
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
  typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float),
  typeof(int), typeof(bool))]
internal static class StatusEffectDurationUnits
{
  /// <summary>
  /// "$se_ttl: &lt;color=orange&gt;10&lt;/color&gt;" becomes "$se_ttl: &lt;color=orange&gt;10
  /// s&lt;/color&gt;"; a label without a coloured number after it is left alone.
  /// </summary>
  static readonly Regex Duration = new(@"(\$se_ttl:\s*<color=[^>]+>[0-9.,]+)(</color>)",
    RegexOptions.Compiled);

  internal static string WithSeconds(string text) => Duration.Replace(text, "$1 s$2");

  [HarmonyPriority(Priority.Last)]
  static void Postfix(ref string __result)
  {
    if (!string.IsNullOrEmpty(__result))
      __result = WithSeconds(__result);
  }
}
