/*
 * When Auga is not present, replaces Epic Loot's postfix on the skills dialog. For each skill row
 * it sets the bonus text and the total bar from the skill factor. The prefix returns false, so
 * Epic Loot's own postfix does not run.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using TMPro;
using UnityEngine;
using static EpicLootProgressionFix.Plugin;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(EpicLoot.MagicItemEffects.DisplayExtraSkillLevels_SkillsDialog_Setup_Patch), nameof(EpicLoot.MagicItemEffects.DisplayExtraSkillLevels_SkillsDialog_Setup_Patch.Postfix))]
internal static class SkillBonusDisplay
{
  private static readonly AccessTools.FieldRef<SkillsDialog, List<GameObject>> Elements = AccessTools.FieldRefAccess<SkillsDialog, List<GameObject>>("m_elements");

  private static bool Prefix(SkillsDialog __0, Player __1)
  {
    // With Auga present, Epic Loot's postfix runs unchanged.
    if (EpicLoot.EpicLoot.HasAuga) return true;
    Skills skills = __1.GetSkills();
    List<Skills.Skill> list = skills.GetSkillList();
    List<GameObject> elements = Elements(__0);
    // Rows are matched to skills by index, so m_elements must follow GetSkillList order and hold
    // at least as many entries.
    for (int index = 0; index < list.Count; index++)
    {
      Skills.Skill skill = list[index];
      Transform scope = elements[index].transform;
      // A factor of 0.374 gives a total of 37. With a level of 35.9, which floors to 35, the bonus
      // is +2.
      int total = Mathf.RoundToInt(skills.GetSkillFactor(skill.m_info.m_skill) * 100);
      int bonus = total - Mathf.FloorToInt(skill.m_level);
      TMP_Text text = Utils.FindChild(scope, "bonustext").GetComponent<TMP_Text>();
      text.gameObject.SetActive(bonus != 0);
      // Positive values show as "+2" and negative values as "-3"; zero is formatted as "0" but the
      // text is hidden above.
      text.text = bonus.ToString("+0;-0;0", CultureInfo.InvariantCulture);
      // The bar is filled to total / 100, so a total of 37 fills 0.37.
      Utils.FindChild(scope, "levelbar_total").GetComponent<GuiBar>().SetValue(total / 100f);
    }
    return false;
  }
}
