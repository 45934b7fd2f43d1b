/*
 * Blocks a 400-blunt hit with a one-handed weapon of block power 40 and timed block bonus 2, with
 * Modify Block Power, Modify Parry and Duelist stored on the player. It does this once with a
 * block timer that gives no parry and once with one that does, and checks the damage left each
 * time. The expected values show the stored bonuses added into one factor before the block power
 * is scaled.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BlockAdditionsTests
    {
        /// <summary>
        /// Returns the blunt damage left on the hit after blocking; the assert makes a failed block
        /// fail the test instead of returning the full 400.
        /// </summary>
        private static float Block(Player player, float blockTimer)
        {
            player.m_blockTimer = blockTimer;
            HitData hit = new HitData { m_damage = { m_blunt = 400f } };
            Assert.True(player.BlockAttack(hit, null));
            return hit.m_damage.m_blunt;
        }

        [Fact]
        public void DuelistAndParryAddToTheBlockBonusBeforeScaling()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("BlockPlayer").AddComponent<Player>();
            try
            {
                player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_blockPower = 40f, m_timedBlockBonus = 2f } };
                // 200 health keeps the 60 blocked under the stagger limit.
                (player.m_blocking, player.m_maxHealth) = (true, 200f);
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyBlockPower, 20f);
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyParry, 30f);
                EquipmentEffectCache.Store(player, MagicEffectType.Duelist, 1000f);
                // (40 + 10) x 1.2 = 60 blocked; on a parry (40 + 10) x (1 + 0.2 + 0.3) = 75, doubled by the parry bonus.
                Assert.Equal(340f, Block(player, 9999f), 3);
                // Taking the doubled 150 from 400 leaves 250, just as taking the plain 60 from 400
                // left 340.
                Assert.Equal(250f, Block(player, 0.1f), 3);
            }
            finally
            {
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
