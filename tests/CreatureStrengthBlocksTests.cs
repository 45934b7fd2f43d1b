using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureStrengthBlocksTests
    {
        private static float Block(Player player, Character attacker)
        {
            HitData hit = new HitData { m_damage = { m_slash = 60f } };
            hit.SetAttacker(attacker);
            player.BlockAttack(hit, attacker);
            return hit.GetTotalDamage();
        }

        [Fact]
        public void BlocksGrowWithTheAttackersStars()
        {
            _ = StartedPlugin.Plugin;
            (Game game, float growth) = (Game.instance, Plugin.CreatureBlockGrowth.Value);
            GameObject world = new GameObject("BlockWorld");
            Player player = new GameObject("Blocker").AddComponent<Player>();
            Character troll = new GameObject("Troll").AddComponent<Character>();
            try
            {
                world.AddComponent<Game>();
                Plugin.CreatureBlockGrowth.Value = 1f;
                ItemDrop.ItemData shield = new ItemDrop.ItemData();
                (shield.m_shared.m_itemType, shield.m_shared.m_blockPower) = (ItemDrop.ItemData.ItemType.Shield, 20f);
                (player.m_leftItem, player.m_blocking) = (shield, true);
                // A two-star troll doubles the 20 block armor: 60 slash falls to 30, not 40.
                troll.m_level = 3;
                Assert.Equal(30f, Block(player, troll), 3);
                troll.m_level = 1;
                Assert.Equal(40f, Block(player, troll), 3);
            }
            finally
            {
                Plugin.CreatureBlockGrowth.Value = growth;
                Object.Destroy(player.gameObject);
                Object.Destroy(troll.gameObject);
                Object.Destroy(world);
                Game.instance = game;
            }
        }
    }
}
