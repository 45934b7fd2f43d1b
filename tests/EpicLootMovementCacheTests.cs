/*
 * Checks how ModifyMovementSpeed.GetModifyMovementSpeedAmount combines a stored movement bonus
 * with a gear penalty term. The bonus is read on every call, while the penalty term is kept until
 * EquipmentEffectCache.Reset or ResetAll. Worked through: a 5 bonus plus the removed 0.1 penalty
 * gives 0.15. Once the armour is unequipped, a 10 bonus still gives 0.2 because the 0.1 stays
 * cached. After Reset the same bonus gives 0.1, and after re-equipping and ResetAll it gives 0.2
 * again.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EpicLootMovementCacheTests
    {
        [Fact]
        public void MovementAmountKeepsTheGearPenaltyTermUntilTheEquipmentCacheResets()
        {
            _ = StartedPlugin.Plugin;
            GameObject gameObject = new GameObject("MovementCachePlayer");
            try
            {
                Player player = gameObject.AddComponent<Player>();
                // A 4 by 1 inventory is enough for the single armour piece.
                player.m_inventory = new Inventory("Inventory", null, 4, 1);
                // Equipped magic armour with a 10% movement penalty that the armour removes.
                ItemDrop.ItemData armour = new ItemDrop.ItemData { m_equipped = true };
                armour.m_shared.m_movementModifier = -0.1f;
                armour.SaveMagicItem(new MagicItem { Effects = { new MagicItemEffect(MagicEffectType.RemoveSpeedPenalty, 1) } });
                // The armour goes straight into the item list, without AddItem.
                player.m_inventory.GetAllItems().Add(armour);
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyMovementSpeed, 5f);
                // The last argument compares to 4 decimal places, absorbing float error in 0.05 +
                // 0.1.
                Assert.Equal(0.15f, ModifyMovementSpeed.GetModifyMovementSpeedAmount(player), 4);
                // The bonus is read afresh; the penalty term stays cached while the gear is unchanged...
                armour.m_equipped = false;
                // The penalty was measured while the armour was worn, so 10 / 100 + 0.1 = 0.2 even
                // though it is now off.
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyMovementSpeed, 10f);
                Assert.Equal(0.2f, ModifyMovementSpeed.GetModifyMovementSpeedAmount(player), 4);
                // ...and is measured again once EpicLoot resets the player's equipment cache.
                EquipmentEffectCache.Reset(player);
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyMovementSpeed, 10f);
                // After Reset nothing is worn, so only the bonus counts: 10 / 100 = 0.1.
                Assert.Equal(0.1f, ModifyMovementSpeed.GetModifyMovementSpeedAmount(player), 4);
                armour.m_equipped = true;
                // ResetAll clears every player's cache, the path not covered by the per-player
                // Reset above.
                EquipmentEffectCache.ResetAll();
                EquipmentEffectCache.Store(player, MagicEffectType.ModifyMovementSpeed, 10f);
                Assert.Equal(0.2f, ModifyMovementSpeed.GetModifyMovementSpeedAmount(player), 4);
            }
            finally
            {
                Object.Destroy(gameObject);
            }
        }
    }
}
