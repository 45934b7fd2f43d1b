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
            GameObject near = new GameObject("RangeNearPlayer"), far = new GameObject("RangeFarPlayer");
            try
            {
                // Two lucky players, 50 m and 150 m from the kill; each carries a different luck.
                near.transform.position = new Vector3(50f, 0f, 0f);
                far.transform.position = new Vector3(0f, 0f, 150f);
                Player nearPlayer = near.AddComponent<Player>(), farPlayer = far.AddComponent<Player>();
                EquipmentEffectCache.Store(nearPlayer, MagicEffectType.Luck, 10f);
                EquipmentEffectCache.Store(farPlayer, MagicEffectType.Luck, 20f);
                EquipmentEffectCache.Store(nearPlayer, MagicEffectType.LuckyLoot, 1f);
                EquipmentEffectCache.Store(farPlayer, MagicEffectType.LuckyLoot, 2f);
                Plugin.LootBonusRadius.Value = 100f;
                Assert.Equal(0.1f, LootRoller.GetLuckFactor(Vector3.zero), 4);
                Assert.Equal(1f, LuckyLoot.BestNearbyValue(Vector3.zero));
                Plugin.LootBonusRadius.Value = 200f;
                Assert.Equal(0.3f, LootRoller.GetLuckFactor(Vector3.zero), 4);
                Assert.Equal(2f, LuckyLoot.BestNearbyValue(Vector3.zero));
            }
            finally
            {
                Plugin.LootBonusRadius.Value = radius;
                Object.Destroy(near);
                Object.Destroy(far);
            }
        }
    }
}
