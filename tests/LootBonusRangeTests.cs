/*
 * Checks that luck from nearby players counts only within Plugin.LootBonusRadius, for both
 * LootRoller.GetLuckFactor and LuckyLoot.BestNearbyValue. Each player publishes luck in its ZDO
 * under el-luk and stores a LuckyLoot value in EquipmentEffectCache; the radius is restored and
 * the ZDO extra data released afterwards.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects.Shards;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LootBonusRangeTests
    {
        [Fact]
        public void LuckFromNearbyPlayersCountsWithinTheConfiguredRadius()
        {
            _ = StartedPlugin.Plugin;
            float radius = Plugin.LootBonusRadius.Value;
            ZDOMan objects = ZDOMan.instance;
            GameObject near = new GameObject("RangeNearPlayer", typeof(ZNetView)), far = new GameObject("RangeFarPlayer", typeof(ZNetView));
            try
            {
                new ZDOMan(64);
                // Two lucky players, 50 m and 150 m from the kill; each has published a different luck.
                near.transform.position = new Vector3(50f, 0f, 0f);
                far.transform.position = new Vector3(0f, 0f, 150f);
                foreach ((GameObject gameObject, int luck) in new[] { (near, 10), (far, 20) })
                {
                    ZNetView view = gameObject.GetComponent<ZNetView>();
                    view.Awake();
                    Player player = gameObject.AddComponent<Player>();
                    player.m_nview = view;
                    view.GetZDO().Set("el-luk", luck);
                    // luck / 10 is integer division: 10 gives 1 and 20 gives 2, the values
                    // BestNearbyValue reports.
                    EquipmentEffectCache.Store(player, MagicEffectType.LuckyLoot, luck / 10);
                }
                Plugin.LootBonusRadius.Value = 100f;
                // At 100 m only the player 50 m away counts: luck 10 gives a factor of 0.1, and
                // the best LuckyLoot is 1.
                Assert.Equal(0.1f, LootRoller.GetLuckFactor(Vector3.zero), 4);
                Assert.Equal(1f, LuckyLoot.BestNearbyValue(Vector3.zero));
                Plugin.LootBonusRadius.Value = 200f;
                // At 200 m both count: 10 + 20 = 30 gives 0.3, while BestNearbyValue gives 2, the
                // larger value rather than a sum.
                Assert.Equal(0.3f, LootRoller.GetLuckFactor(Vector3.zero), 4);
                Assert.Equal(2f, LuckyLoot.BestNearbyValue(Vector3.zero));
            }
            finally
            {
                Plugin.LootBonusRadius.Value = radius;
                foreach (GameObject gameObject in new[] { near, far })
                {
                    // Each ZDO's extra data is released by id before its object is destroyed.
                    if (gameObject.GetComponent<ZNetView>().GetZDO() is ZDO zdo) ZDOExtraData.Release(zdo.m_uid);
                    Object.Destroy(gameObject);
                }
                ZDOMan.instance = objects;
            }
        }
    }
}
