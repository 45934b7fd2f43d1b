/*
 * Checks that the tooltip of a two-handed tool ends with a chop or mining damage row after its
 * last damage line. The row shows the total and a yellow range that depends on the local player's
 * skill. A weapon with neither damage gets no such row. A temporary local player with its own
 * Skills component is installed and the earlier one is put back afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ToolDamageTooltipTests
    {
        /// <summary>
        /// Builds a two-handed item with zero block power for the given skill and slash, chop and
        /// pickaxe damage.
        /// </summary>
        private static ItemDrop.ItemData Tool(Skills.SkillType skill, float slash, float chop, float pickaxe)
        {
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            (item.m_shared.m_itemType, item.m_shared.m_skillType, item.m_shared.m_blockPower) = (ItemDrop.ItemData.ItemType.TwoHandedWeapon, skill, 0f);
            (item.m_shared.m_damages.m_slash, item.m_shared.m_damages.m_chop, item.m_shared.m_damages.m_pickaxe) = (slash, chop, pickaxe);
            return item;
        }

        [Fact]
        public void ChopAndMiningDamageFollowTheLastDamageLineWithTheSkillsRange()
        {
            // Reading the plugin first puts it in place before any tooltip is built.
            _ = StartedPlugin.Plugin;
            // Saved so the finally block can restore whoever was the local player before.
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("ToolPlayer");
            try
            {
                body.AddComponent<Skills>();
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                // Only Axes is raised to 50, so the axe's ranges (10-16 for 20 slash, 19-31 for 40
                // chop) are wider than the low ranges of the pickaxe and sword rows, whose skills
                // stay at their starting level.
                player.GetSkills().GetSkill(Skills.SkillType.Axes).m_level = 50f;
                Assert.EndsWith("\n$inventory_slash: <color=orange>20</color> <color=yellow>(10-16) </color>\nChop damage: <color=orange>40</color> <color=yellow>(19-31) </color>",
                    Tool(Skills.SkillType.Axes, 20f, 40f, 0f).GetTooltip());
                Assert.EndsWith("\n$inventory_blunt: <color=orange>10</color> <color=yellow>(1-4) </color>\nMining damage: <color=orange>30</color> <color=yellow>(3-12) </color>",
                    new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon, m_skillType = Skills.SkillType.Pickaxes, m_blockPower = 0f, m_damages = new HitData.DamageTypes { m_blunt = 10f, m_pickaxe = 30f } } }.GetTooltip());
                // A weapon that neither chops nor mines gets no rows.
                Assert.EndsWith("\n$inventory_slash: <color=orange>20</color> <color=yellow>(2-8) </color>", Tool(Skills.SkillType.Swords, 20f, 0f, 0f).GetTooltip());
            }
            finally
            {
                // The player is destroyed before the previous local player is restored.
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
