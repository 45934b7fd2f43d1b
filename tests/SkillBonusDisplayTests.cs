/*
 * Checks that the skills screen writes a gear bonus onto each skill's row and hides the bonus text
 * on rows that have none. The row prefab is built with the two children the screen looks up,
 * bonustext and levelbar_total. The bonus is put straight into EquipmentEffectCache under
 * "AddSwordsSkill", and the finally block resets that cache for the player.
 */
using EpicLoot;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SkillBonusDisplayTests
    {
        [Fact]
        public void SkillsScreenShowsTheBonusFromGearOnEachRow()
        {
            _ = StartedPlugin.Plugin;
            GameObject row = new GameObject("row"), screen = new GameObject("screen");
            Player player = new GameObject("SkillPlayer").AddComponent<Player>();
            try
            {
                // The row prefab needs both named children before Setup clones it, since each
                // row's text is found by name afterwards.
                RuneIcons.Child<TextMeshProUGUI>(row, "bonustext");
                RuneIcons.Child<GuiBar>(row, "levelbar_total");
                SkillsDialog dialog = screen.AddComponent<SkillsDialog>();
                dialog.m_elementPrefab = row;
                dialog.m_listRoot = RuneIcons.Child<RectTransform>(screen, "list");
                Skills skills = player.m_skills = player.gameObject.AddComponent<Skills>();
                skills.m_player = player;
                // Swords is read before Bows, so Swords is expected as the first row and Bows as
                // the second.
                skills.GetSkill(Skills.SkillType.Swords).m_level = 35.9f;
                skills.GetSkill(Skills.SkillType.Bows).m_level = 20f;
                EquipmentEffectCache.Store(player, "AddSwordsSkill", 2f);

                dialog.Setup(player);

                TMP_Text swords = dialog.m_listRoot.GetChild(0).Find("bonustext").GetComponent<TMP_Text>();
                TMP_Text bows = dialog.m_listRoot.GetChild(1).Find("bonustext").GetComponent<TMP_Text>();
                // The expected text is +3, while 2 was stored against a level of 35.9; keep these
                // three numbers together when changing any of them.
                Assert.Equal(("+3", true), (swords.text, swords.gameObject.activeSelf));
                // Bows has no cached bonus, so its bonus text must be inactive rather than showing
                // +0.
                Assert.False(bows.gameObject.activeSelf);
            }
            finally
            {
                EquipmentEffectCache.Reset(player);
                Object.Destroy(row);
                Object.Destroy(screen);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
