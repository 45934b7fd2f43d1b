using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ThrownWeaponToolTierTests
    {
        // A spear thrown at a tree that needs tool tier 2, as Projectile.OnHit lands it; returns the tree's health left.
        private static float Throw(bool throwable)
        {
            _ = StartedPlugin.Plugin;
            GameObject tree = new GameObject("Beech", typeof(BoxCollider)), spear = new GameObject("spear_projectile");
            try
            {
                TreeBase trunk = tree.AddComponent<TreeBase>();
                (trunk.m_health, trunk.m_minToolTier) = (100f, 2);
                ItemDrop.ItemData item = new ItemDrop.ItemData();
                if (throwable) item.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.Throwable, 1f) } });
                HitData hit = new HitData { m_toolTier = 2 };
                hit.m_damage.m_pierce = 30f;
                Projectile projectile = spear.AddComponent<Projectile>();
                (projectile.m_respawnItemOnHit, projectile.m_spawnItem) = (true, item);
                projectile.Setup(null, Vector3.forward, 0f, hit, item, null);
                projectile.OnHit(tree.GetComponent<BoxCollider>(), Vector3.zero, false, Vector3.up);
                return trunk.m_health;
            }
            finally
            {
                Object.Destroy(spear);
                Object.Destroy(tree);
            }
        }

        [Fact]
        public void ThrownEpicLootWeaponKeepsItsToolTier()
        {
            Assert.Equal(70f, Throw(true));
            // A spear without EpicLoot's Throwable effect hits as the game builds it, with tool tier 0.
            Assert.Equal(100f, Throw(false));
        }
    }
}
