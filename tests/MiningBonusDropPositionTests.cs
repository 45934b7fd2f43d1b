/*
 * Checks that extra drops from the mining-drop magic effect land at the pickaxe's strike point
 * rather than at the rock. Strike hits a MineRock at (0, 1, 0) moving along +x, finds the spawned
 * bonus drops by name, and records their positions. It then destroys the drops, so the next strike
 * starts with none.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MiningBonusDropPositionTests
    {
        private static Vector3[] Strike(MineRock rock, Player player, float pickaxe)
        {
            HitData hit = new HitData { m_point = new Vector3(0, 1, 0), m_dir = Vector3.right };
            hit.m_damage.m_pickaxe = pickaxe;
            hit.m_damage.m_blunt = 1f;
            hit.SetAttacker(player);
            rock.Damage(hit);
            // Bonus drops are matched by a name equal to the effect type string, which leaves out
            // any other ItemDrop in the scene.
            ItemDrop[] drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(drop => drop.name == MagicEffectType.IncreaseMiningDrop).ToArray();
            Vector3[] positions = drops.Select(drop => drop.transform.position).ToArray();
            foreach (ItemDrop drop in drops)
                Object.Destroy(drop.gameObject);
            return positions;
        }

        [Fact]
        public void BonusMiningDropsFallWhereThePickaxeStruck()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("MiningPlayer").AddComponent<Player>();
            MineRock rock = new GameObject("MiningRock").AddComponent<MineRock>();
            rock.transform.position = new Vector3(5, 0, 5);
            try
            {
                EquipmentEffectCache.Store(player, MagicEffectType.IncreaseMiningDrop, 2f);
                // With effect value 2 there are two drops, and from a strike at (0, 1, 0) along +x
                // each lands at (0 − 0.5, 1 + 0.2, 0).
                Assert.Equal(new[] { new Vector3(-0.5f, 1.2f, 0), new Vector3(-0.5f, 1.2f, 0) }, Strike(rock, player, 10f));
                // A hit with no pickaxe damage records no strike point: the drop stays at the rock.
                EquipmentEffectCache.Store(player, MagicEffectType.IncreaseMiningDrop, 1f);
                // With value 1 there is one drop, placed at the rock's own position (5, 0, 5).
                Assert.Equal(new[] { new Vector3(5, 0, 5) }, Strike(rock, player, 0f));
            }
            finally
            {
                Object.Destroy(player.gameObject);
                Object.Destroy(rock.gameObject);
            }
        }
    }
}
