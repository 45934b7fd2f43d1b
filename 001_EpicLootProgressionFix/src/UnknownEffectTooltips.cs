/*
 * Replaces the tooltip output for magic effects whose type is missing from the effect definitions.
 * The single prefix serves both target methods and picks the result from the original method's
 * name. The detail block becomes empty, and the effect line shows the raw type and value. Known
 * effects run the original formatting unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix
{
  [HarmonyPatch]
  internal static class UnknownEffectTooltips
  {
    private static IEnumerable<MethodBase> TargetMethods()
    {
      yield return AccessTools.Method(typeof(MagicItem), nameof(MagicItem.GetEffectText),
        new[] { typeof(MagicItemEffect), typeof(ItemRarity), typeof(bool),
                typeof(string), typeof(MagicItemEffectDefinition.ValueDef) });
      yield return AccessTools.Method(typeof(MagicItem), nameof(MagicItem.GetEffectDetailBlock));
    }

    private static bool Prefix(MagicItemEffect effect, MethodBase __originalMethod, ref string __result)
    {
      if (MagicItemEffectDefinitions.AllDefinitions.ContainsKey(effect.EffectType)) return true;
      // Returning false skips the original method, so the lookup it would do for the missing
      // definition never runs.
      __result = __originalMethod.Name == nameof(MagicItem.GetEffectDetailBlock)
        ? ""
        : $"Unknown effect {effect.EffectType} ({EffectTooltips.Number(effect.EffectValue)})";
      return false;
    }
  }
}
