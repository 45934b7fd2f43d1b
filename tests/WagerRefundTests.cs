using EpicLoot;
using EpicLoot.General;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class WagerRefundTests
    {
        // Strikes a fresh target of the given health for 30 slash; returns the coins left.
        private static int Strike(Player player, float health)
        {
            Character target = new GameObject("WagerTarget").AddComponent<Character>();
            try
            {
                target.m_health = target.m_maxHealth = health;
                HitData hit = new HitData { m_damage = { m_slash = 30f } };
                hit.SetAttacker(player);
                target.Damage(hit);
                return CoinPurse.GetTotalCoins(player);
            }
            finally { Object.Destroy(target.gameObject); }
        }

        [Fact]
        public void AStakeIsRefundedOnlyWhenItsHitKills()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, Player local) = (ZNet.instance, ZDOMan.instance, Player.m_localPlayer);
            GameObject world = new GameObject("WagerWorld");
            new ZDOMan(64);
            world.AddComponent<ZNet>();
            Player player = Player.m_localPlayer = new GameObject("WagerPlayer", typeof(ZNetView)).AddComponent<Player>();
            try
            {
                EquipmentEffectCache.Store(player, MagicEffectType.Wager, 5f);
                CoinPurse.Refund(player, 20);
                // A killing hit gets its five coins back; a hit the target survives loses them.
                Assert.Equal(20, Strike(player, 20f));
                Assert.Equal(15, Strike(player, 100f));
                // With too few coins nothing is staked, and so nothing is refunded.
                CoinPurse.Spend(player, 12);
                Assert.Equal(3, Strike(player, 20f));
            }
            finally
            {
                ZDOExtraData.Release(player.GetComponent<ZNetView>().GetZDO().m_uid);
                (ZNet.instance, ZDOMan.instance, Player.m_localPlayer) = (net, objects, local);
                Object.Destroy(world);
                Object.Destroy(player.gameObject);
            }
        }
    }
}
