/*
 * Checks that a weapon's tooltip gets an orange attack-cost line naming its stamina cost, placed
 * between the weight line and the block armor line, and that an item with an empty attack
 * animation gets no such line. A local player with full health is set up first, and the previous
 * local player is restored afterwards.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MagicItemTooltipsTests
    {
        [Fact]
        public void WeaponTooltipsListTheirAttackCosts()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            GameObject body = new GameObject("TooltipPlayer");
            try
            {
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                (player.m_health, player.m_maxHealth) = (100f, 100f);
                ItemDrop.ItemData Weapon(string animation, float stamina, float blockPower)
                {
                    ItemDrop.ItemData item = new ItemDrop.ItemData();
                    (item.m_shared.m_description, item.m_shared.m_blockPower) = ("$item_sword_desc", blockPower);
                    (item.m_shared.m_attack.m_attackAnimation, item.m_shared.m_attack.m_attackStamina) = (animation, stamina);
                    return item;
                }
                // A sword's cost row goes before its block armor line.
                string sword = ItemDrop.ItemData.GetTooltip(Weapon("swing_longsword", 12f, 20f), 1, false, 0f, -1, false);
                // The pattern is anchored at the start and fixes the order: description, weight,
                // cost line, then block armor, with 12 stamina shown without decimals.
                Assert.Matches(@"^\$item_sword_desc\n\$item_weight: [^\n]*\n<color=orange>Attack cost: 12 stamina</color>\n\$item_blockarmor: ", sword);
                // An item without an attack animation keeps the game's tooltip.
                string plain = ItemDrop.ItemData.GetTooltip(Weapon("", 12f, 20f), 1, false, 0f, -1, false);
                Assert.DoesNotContain("Attack cost", plain);
            }
            finally
            {
                Object.Destroy(body);
                Player.m_localPlayer = local;
            }
        }
    }
}
