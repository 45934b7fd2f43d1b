/*
 * Checks that a blocking player's shield power grows with the attacking creature's star level.
 * Block builds a 60-slash hit from the given attacker, clears the stagger flag and runs the block,
 * then returns the rounded damage left and whether the guard broke. The test puts fresh Game,
 * routed-RPC and DamageText instances in place and restores them, along with the growth setting,
 * in the finally block.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureStrengthBlocksTests
    {
        private static (float, bool) Block(Player player, Character attacker)
        {
            HitData hit = new HitData { m_damage = { m_slash = 60f } };
            hit.SetAttacker(attacker);
            // Staggering is reset before each block so the second call's result cannot carry over
            // from the first.
            player.m_staggering = false;
            player.BlockAttack(hit, attacker);
            // Rounding lets the test compare whole amounts such as 30 and 40 exactly.
            return (Mathf.Round(hit.GetTotalDamage()), player.IsStaggering());
        }

        [Fact]
        public void BlocksGrowWithTheAttackersStars()
        {
            _ = StartedPlugin.Plugin;
            (Game game, float growth, ZRoutedRpc rpc, DamageText text) = (Game.instance, Plugin.CreatureBlockGrowth.Value, ZRoutedRpc.instance, DamageText.instance);
            GameObject world = new GameObject("BlockWorld");
            Player player = new GameObject("Blocker").AddComponent<Player>();
            Character troll = new GameObject("Troll").AddComponent<Character>();
            try
            {
                // The new routed-RPC object becomes the instance that the finally block later
                // swaps back to the saved one.
                new ZRoutedRpc(false);
                world.AddComponent<Game>();
                world.AddComponent<DamageText>();
                // Growth is set to 1 so the star scaling matches the numbers in the comments
                // below; the saved value is put back afterward.
                Plugin.CreatureBlockGrowth.Value = 1f;
                ItemDrop.ItemData shield = new ItemDrop.ItemData();
                (shield.m_shared.m_itemType, shield.m_shared.m_blockPower) = (ItemDrop.ItemData.ItemType.Shield, 20f);
                (player.m_leftItem, player.m_blocking, player.m_maxHealth) = (shield, true, 40f);
                // A two-star troll doubles the 20 block armor, so 30 of the 60 slash is blocked:
                // past the 24 stagger limit (0.6 of 40 health), the guard breaks but keeps the block.
                troll.m_level = 3;
                Assert.Equal((30f, true), Block(player, troll));
                // A plain troll's 20 blocked stays under the limit: 60 falls to 40, the guard holds.
                troll.m_level = 1;
                Assert.Equal((40f, false), Block(player, troll));
            }
            finally
            {
                Plugin.CreatureBlockGrowth.Value = growth;
                Object.Destroy(player.gameObject);
                Object.Destroy(troll.gameObject);
                Object.Destroy(world);
                (Game.instance, ZRoutedRpc.instance, DamageText.instance) = (game, rpc, text);
            }
        }
    }
}
