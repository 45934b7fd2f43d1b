using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ShamanShieldTests
    {
        private static float Hit(SE_Shield shield, float damage)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            shield.OnDamaged(hit, null);
            return hit.GetTotalDamage();
        }

        [Fact]
        public void ShamanShieldStopsTakingHitsOnceBrokenOtherShieldsKeepAbsorbing()
        {
            _ = StartedPlugin.Plugin;
            SE_Shield Shield(string name)
            {
                SE_Shield shield = ScriptableObject.CreateInstance<SE_Shield>();
                (shield.name, shield.m_totalAbsorbDamage) = (name, 100f);
                return shield;
            }
            SE_Shield shaman = Shield("GoblinShaman_shield"), staff = Shield("Staff_shield");
            // The first hit of 120 is absorbed and breaks the shaman's shield; the next gets through.
            Assert.Equal(0f, Hit(shaman, 120f));
            Assert.Equal(50f, Hit(shaman, 50f));
            Assert.Equal(120f, shaman.m_damage);
            // Another shield still takes the hit past its limit.
            Assert.Equal(0f, Hit(staff, 120f));
            Assert.Equal(0f, Hit(staff, 50f));
        }
    }
}
