/*
 * Checks that the local player's carry weight grows by a quarter per Run level, with worn +Run
 * magic bonuses counted, while another player's counts only his plain level. Both runners are
 * built the same way, with Run at 20 and equipped boots granting +10 Run. Worked numbers: 30 ×
 * 0.25 = 7.5 and, at level 40, 50 × 0.25 = 12.5 on the local player. The other player gets 20 ×
 * 0.25 = 5. The finally block clears the local player's equipment cache and restores
 * Player.m_localPlayer.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EpicLootSkillLevelsTests
    {
        [Fact]
        public void WornRunBonusesRaiseTheLocalCarryWeight()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject mine = new GameObject("CarryRunner"), theirs = new GameObject("OtherRunner");
            // Builds a body with Run at level 20, an 8 by 4 inventory and equipped legs armour
            // carrying AddRunSkill 10.
            Player Runner(GameObject body)
            {
                Skills skills = body.AddComponent<Skills>();
                skills.m_skills.Add(new Skills.SkillDef { m_skill = Skills.SkillType.Run });
                skills.GetSkill(Skills.SkillType.Run).m_level = 20f;
                Player player = body.AddComponent<Player>();
                (skills.m_player, player.m_inventory) = (player, new Inventory("Inventory", null, 8, 4));
                ItemDrop.ItemData boots = new ItemDrop.ItemData { m_equipped = true, m_shared = { m_name = "$item_runboots", m_itemType = ItemDrop.ItemData.ItemType.Legs } };
                boots.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect("AddRunSkill", 10f) } });
                player.m_inventory.AddItem(boots);
                return player;
            }
            try
            {
                Player runner = Runner(mine), other = Runner(theirs);
                Player.m_localPlayer = runner;
                // The baseline without any Run bonus, so each assertion checks only the added
                // amount.
                float plain = runner.m_maxCarryWeight * Game.m_carryWeightRate;
                // Run 20 with boots of +10 Run: a quarter per level gives 30 x 0.25 on the local player.
                Assert.Equal(plain + 7.5f, runner.GetMaxCarryWeight());
                // The level is read afresh after the first call: 40 + 10 = 50 levels, × 0.25 =
                // 12.5.
                runner.GetSkills().GetSkill(Skills.SkillType.Run).m_level = 40f;
                Assert.Equal(plain + 12.5f, runner.GetMaxCarryWeight());
                // Another player's carry weight counts his plain level.
                Assert.Equal(plain + 5f, other.GetMaxCarryWeight());
            }
            finally
            {
                // The worn bonuses are cached for a second of game time; an equipment change drops them.
                EquipmentEffectCache.Reset(Player.m_localPlayer);
                Object.Destroy(mine);
                Object.Destroy(theirs);
                Player.m_localPlayer = local;
            }
        }
    }
}
