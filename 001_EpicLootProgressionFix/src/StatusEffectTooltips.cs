/*
 * The attack, equip and set status-effect tooltip methods of item data are all replaced by one
 * prefix that always skips the original. The prefix picks the effect that fits the called method
 * and gets a cached clone from Preview. It levels that clone for the item's quality and skill and
 * builds the text from it, so this code never sets the level on the shared effect asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Status effect tooltips are built from a short-lived copy of the effect, so
// setting its level for the tooltip leaves the original untouched.
[HarmonyPatch]
internal static class StatusEffectTooltips
{
  /// <summary>
  /// The dictionary is keyed by source effect, and the float is the unscaled time at which the copy
  /// expires. That time is fixed when the copy is made and is not extended by reuse, so one copy
  /// serves for at most 2 s.
  /// </summary>
  static readonly Dictionary<StatusEffect, (StatusEffect Preview, float LastRead)> Previews = new();
  const float PreviewLifetime = 2;

  static StatusEffect Preview(StatusEffect source)
  {
    if (Previews.TryGetValue(source, out var existing))
    {
      if (existing.Preview && Time.unscaledTime < existing.LastRead)
        return existing.Preview;
      if (existing.Preview)
        UnityEngine.Object.Destroy(existing.Preview);
    }
    var copy = UnityEngine.Object.Instantiate(source);
    // Instantiate gives clones a "(Clone)" suffix, so the source name is restored.
    copy.name = source.name;
    Previews[source] = (copy, Time.unscaledTime + PreviewLifetime);
    return copy;
  }

  static IEnumerable<MethodBase> TargetMethods()
  {
    yield return AccessTools.Method(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetStatusEffectTooltip));
    yield return AccessTools.Method(typeof(ItemDrop.ItemData), "GetEquipStatusEffectTooltip");
    yield return AccessTools.Method(typeof(ItemDrop.ItemData), "GetSetStatusEffectTooltip");
  }

  static bool Prefix(ItemDrop.ItemData __instance, int quality, float skillLevel,
    MethodBase __originalMethod, ref string __result)
  {
    var shared = __instance.m_shared;
    bool showChance = __originalMethod.Name == nameof(ItemDrop.ItemData.GetStatusEffectTooltip) &&
      shared.m_attackStatusEffect;
    // GetStatusEffectTooltip prefers the attack effect, then consume, then equip; the equip and
    // set variants read their own field.
    StatusEffect effect = __originalMethod.Name == "GetSetStatusEffectTooltip" ? shared.m_setStatusEffect :
      __originalMethod.Name != nameof(ItemDrop.ItemData.GetStatusEffectTooltip) ? shared.m_equipStatusEffect :
      shared.m_attackStatusEffect ? shared.m_attackStatusEffect :
      shared.m_consumeStatusEffect ? shared.m_consumeStatusEffect : shared.m_equipStatusEffect;
    __result = "";
    if (!effect)
      return false;
    var preview = Preview(effect);
    var hands = HandOverride.Active;
    try
    {
      // For the item under WeaponTooltipRange, the level comes from the local player's actual
      // skill rather than the value passed in.
      if (WeaponTooltipRange.Item == __instance && Player.m_localPlayer)
      {
        WeaponTooltip.AsIfEquipped(__instance);
        skillLevel = Player.m_localPlayer.GetSkillLevel(shared.m_skillType);
      }
      preview.SetLevel(quality, skillLevel);
      // A chance of 0.25 shows as 25%, and a chance of 1 or more shows no line.
      if (showChance && shared.m_attackStatusEffectChance < 1)
        __result = $"$item_chancetoapplyse <color=orange>{shared.m_attackStatusEffectChance * 100}%</color>\n";
      if (__originalMethod.Name == nameof(ItemDrop.ItemData.GetStatusEffectTooltip))
        __result += $"<color=orange>{preview.m_name}</color>\n";
      var cost = preview.GetTooltipString();
      if (preview is SE_Shield)
      {
        // With m_ttl 12.4 this matches "<color=orange>12</color>" after the label and inserts "
        // s"; if the tooltip formats it differently, Replace changes nothing.
        var ttl = "$se_shield_ttl <color=orange>" + preview.m_ttl.ToString("0");
        cost = cost.Replace(ttl + "</color>", ttl + " s</color>");
      }
      __result += cost;
    }
    finally
    {
      HandOverride.Active = hands;
    }
    return false;
  }
}
