/*
 * Checks the tooltips on skills screen rows. A row shows its trained level and any enchantment
 * bonus, a fortified level where one exists, what the skill does at its total level, and for the
 * sailing plug-in's skill the values of its settings. The row tooltips take the inventory grid's
 * wider tooltip prefab. The static ObjectDB, ZNetScene and InventoryGui instances are pointed at
 * components on an inactive object and restored in finally. The finally block also resets the gear
 * cache and removes the Swords entry from the fortify plug-in's static table, so no level carries
 * over into other tests.
 */
using EpicLoot;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SkillTooltipsTests
    {
        /// <summary>The sailing plug-in's skill, numbered from its name as it adds it to the game.</summary>
        private static readonly Skills.SkillType SailingSkill = (Skills.SkillType)System.Math.Abs("Sailing".GetStableHashCode());

        [Fact]
        public void SkillRowsExplainTheLevelsBehindTheSkill()
        {
            _ = StartedPlugin.Plugin;
            (ObjectDB objects, ZNetScene scene, InventoryGui gui) = (ObjectDB.instance, ZNetScene.instance, InventoryGui.instance);
            GameObject world = new GameObject("SkillWorld"), row = new GameObject("row"), screen = new GameObject("screen");
            GameObject narrow = new GameObject("NarrowTooltip"), wide = new GameObject("WideTooltip"), cell = new GameObject("cell");
            Player player = new GameObject("SkillTooltipPlayer").AddComponent<Player>();
            // Components added to an inactive object don't get Awake until it is activated, and
            // this object is never activated, so only the fields set below are used.
            world.SetActive(false);
            try
            {
                narrow.AddComponent<TextMeshProUGUI>();
                wide.AddComponent<TextMeshProUGUI>();
                // The cell prefab carries the wide tooltip; the row prefab below carries the
                // narrow one, and the assertion on the jump row shows which one wins.
                cell.AddComponent<UITooltip>().m_tooltipPrefab = wide;
                // The world's databases and the inventory screen, as loaded; only their lists are read here.
                ObjectDB.instance = world.AddComponent<ObjectDB>();
                ZNetScene.instance = world.AddComponent<ZNetScene>();
                InventoryGui.instance = world.AddComponent<InventoryGui>();
                InventoryGui.instance.m_playerGrid = RuneIcons.Child<InventoryGrid>(world, "grid");
                InventoryGui.instance.m_playerGrid.m_elementPrefab = cell;
                RuneIcons.Child<TextMeshProUGUI>(row, "bonustext");
                RuneIcons.Child<GuiBar>(row, "levelbar_total");
                RuneIcons.Child<UITooltip>(row, "tooltip").m_tooltipPrefab = narrow;
                SkillsDialog dialog = screen.AddComponent<SkillsDialog>();
                dialog.m_elementPrefab = row;
                dialog.m_listRoot = RuneIcons.Child<RectTransform>(screen, "list");
                Skills skills = player.m_skills = player.gameObject.AddComponent<Skills>();
                skills.m_player = player;
                skills.GetSkill(Skills.SkillType.Jump).m_level = 20f;
                // Training swords to level 4 fortifies it to level 2 alongside.
                skills.RaiseSkill(Skills.SkillType.Swords, 10f);
                skills.GetSkill(Skills.SkillType.Swords).m_level = 10f;
                // Skills are read in the order Jump, Swords, Sailing, and the rows are fetched by
                // those same indexes 0, 1 and 2.
                skills.GetSkill(SailingSkill).m_level = 50f;
                EquipmentEffectCache.Store(player, "AddJumpSkill", 5f);

                dialog.Setup(player);
                UITooltip jump = dialog.m_listRoot.GetChild(0).GetComponentInChildren<UITooltip>();
                // After Setup the row's tooltip uses the grid cell's wide prefab in place of the
                // narrow one it was built with.
                Assert.Same(wide, jump.m_tooltipPrefab);
                // Hovering builds the tooltip text into m_text, which the lines below search.
                jump.OnHoverStart(jump.gameObject);
                Assert.Contains("Trained level: <color=orange>20</color>", jump.m_text);
                Assert.Contains("Enchantment level bonus: <color=orange>5</color>", jump.m_text);
                // The multiplier of 1.1 is checked at a total level of 25, the trained 20 plus the
                // bonus of 5.
                Assert.Contains("Jump strength from skill: <color=orange>1.1x</color>", jump.m_text);
                // Swords comes second in the player's list: its row gets its own text.
                UITooltip swords = dialog.m_listRoot.GetChild(1).GetComponentInChildren<UITooltip>();
                swords.OnHoverStart(swords.gameObject);
                Assert.Contains("Trained level: <color=orange>10</color>", swords.m_text);
                Assert.DoesNotContain("Enchantment level bonus", swords.m_text);
                Assert.Contains("Fortified level: <color=orange>2</color>", swords.m_text);
                // The fortified line appears only on the skill that was raised, not on Jump.
                Assert.DoesNotContain("Fortified level", jump.m_text);
                // The sailing plug-in's own skill, at level 50, gets its settings' rows.
                UITooltip sailing = dialog.m_listRoot.GetChild(2).GetComponentInChildren<UITooltip>();
                sailing.OnHoverStart(sailing.gameObject);
                Assert.Contains("New ship health when built: <color=orange>1.25x</color>", sailing.m_text);
                Assert.Contains("Exploration radius while attached to a ship: <color=orange>1.5x</color>", sailing.m_text);
            }
            finally
            {
                UITooltip.HideTooltip();
                EquipmentEffectCache.Reset(player);
                ((System.Collections.IDictionary)System.Type.GetType("FortifySkillsReborn.FortifySkillData, FortifySkillsReborn")
                    .GetField("s_FortifySkills").GetValue(null)).Remove(Skills.SkillType.Swords);
                foreach (GameObject made in new[] { world, row, screen, narrow, wide, cell, player.gameObject })
                    Object.Destroy(made);
                (ObjectDB.instance, ZNetScene.instance, InventoryGui.instance) = (objects, scene, gui);
            }
        }
    }
}
