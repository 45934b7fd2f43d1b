/*
 * Harmony postfix on AddSkillLevel's SkillIncrease: for Bows and Crossbows skills it adds the
 * player's summed IncreaseRangedSkills magic effect value, truncated to int, to the returned
 * bonus.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  [HarmonyPatch(typeof(AddSkillLevel_Skills_GetSkillFactor_Patch), "SkillIncrease")]
  internal static class RangedSkills
  {
    private static void Postfix(Player player, Skills.SkillType skillType, ref int __result)
    {
      if (player != null && (skillType == Skills.SkillType.Bows || skillType == Skills.SkillType.Crossbows))
        __result += (int)player.GetTotalActiveMagicEffectValue(MagicEffectType.IncreaseRangedSkills);
    }
  }
}
