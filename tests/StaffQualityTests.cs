using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StaffQualityTests
    {
        [Fact]
        public void IceShardsStaffGainsDamageWithQuality()
        {
            _ = StartedPlugin.Plugin;
            GameObject ice = new GameObject("StaffIceShards"), fire = new GameObject("StaffFireball");
            try
            {
                float Frost(GameObject prefab, int quality)
                {
                    ItemDrop.ItemData staff = new ItemDrop.ItemData { m_dropPrefab = prefab };
                    staff.m_shared.m_damages.m_frost = 10f;
                    return staff.GetDamage(quality, 0f).m_frost;
                }
                // Each quality level past the first adds a sixth: quality 4 deals half as much again.
                Assert.Equal(15f, Frost(ice, 4), 3);
                Assert.Equal(10f, Frost(ice, 1), 3);
                // Other staffs keep the game's damage.
                Assert.Equal(10f, Frost(fire, 4), 3);
            }
            finally
            {
                Object.Destroy(ice);
                Object.Destroy(fire);
            }
        }
    }
}
