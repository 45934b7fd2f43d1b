/*
 * When EpicLoot.HasAuga is false, replaces EpicLoot's skills dialog postfix. Each skill row then
 * shows a bonus and a total bar taken from the effective factor. Damage skills use
 * SkillDamageRange.DamageFactor, and other skills use the plain skill factor.
 */
using System.Collections.Generic;
using System.Globalization;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(DisplayExtraSkillLevels_SkillsDialog_Setup_Patch), nameof(DisplayExtraSkillLevels_SkillsDialog_Setup_Patch.Postfix))]
internal static class SkillBonusDisplay
{
    private static readonly AccessTools.FieldRef<SkillsDialog, List<GameObject>> Elements =
        AccessTools.FieldRefAccess<SkillsDialog, List<GameObject>>("m_elements");

    // Without Auga, the overlay shows the rounded effective level against the whole skill level.
    private static bool Prefix(SkillsDialog __0, Player __1)
    {
        if (EpicLoot.EpicLoot.HasAuga)
        {
            return true;
        }

        Skills skills = __1.GetSkills();
        List<Skills.Skill> skillList = skills.GetSkillList();
        List<GameObject> elements = Elements(__0);
        // Assumes row i of m_elements belongs to skill i of the skill list.
        for (int index = 0; index < skillList.Count; index++)
        {
            Skills.Skill skill = skillList[index];
            Transform element = elements[index].transform;
            // For example, a factor of 0.52 gives a total of 52. A level of 45.7 floors to 45, so
            // the bonus is +7.
            int total = Mathf.RoundToInt(EffectiveFactor(skills, skill.m_info.m_skill) * 100f);
            // Compare the rounded total with the displayed whole level.
            int bonus = total - Mathf.FloorToInt(skill.m_level);
            TMP_Text text = Utils.FindChild(element, "bonustext").GetComponent<TMP_Text>();
            text.gameObject.SetActive(bonus != 0);
            // Produces "+7" or "-3". Zero is hidden by the line above.
            text.text = bonus.ToString("+0;-0;0", CultureInfo.InvariantCulture);
            // The bar takes the total as a fraction, 52 becoming 0.52.
            Utils.FindChild(element, "levelbar_total").GetComponent<GuiBar>().SetValue(total / 100f);
        }
        return false;
    }

    private static float EffectiveFactor(Skills skills, Skills.SkillType skill) =>
        SkillDamageRange.DamageSkills.Contains(skill)
            ? SkillDamageRange.DamageFactor(skills, skill) : skills.GetSkillFactor(skill);
}
