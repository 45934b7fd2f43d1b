/*
 * Checks that ammo conservation decides, shot by shot, whether an arrow leaves the quiver. A bow
 * attack draws from a twenty-arrow stack in a fresh local player's inventory. The effect value is
 * stored in the equipment effect cache before each shot, and the stack size is read after it. The
 * real local player is saved first and put back in the finally block.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class AmmoConservationPerArrowTests
    {
        [Fact]
        public void ConservedArrowsStayInTheQuiver()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = new GameObject("QuiverPlayer").AddComponent<Player>();
            try
            {
                (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
                ItemDrop.ItemData arrows = new ItemDrop.ItemData { m_stack = 20 };
                (arrows.m_shared.m_ammoType, arrows.m_shared.m_itemType, arrows.m_shared.m_maxStackSize) = ("arrow", ItemDrop.ItemData.ItemType.Ammo, 100);
                player.m_inventory.GetAllItems().Add(arrows);
                ItemDrop.ItemData bow = new ItemDrop.ItemData();
                bow.m_shared.m_ammoType = "arrow";
                Attack shot = new Attack { m_character = player, m_weapon = bow };
                // Stores the conservation value first so that UseAmmo reads it for this shot, then
                // returns the arrows left. At 100 the stack stays at 20; at 0 it falls to 19.
                int Shoot(float conservation)
                {
                    EquipmentEffectCache.Store(player, MagicEffectType.AmmoConservation, conservation);
                    Assert.True(shot.UseAmmo(out ItemDrop.ItemData used));
                    Assert.Same(arrows, used);
                    return arrows.m_stack;
                }
                Assert.Equal(20, Shoot(100f));
                Assert.Equal(19, Shoot(0f));
            }
            finally
            {
                Object.Destroy(player.gameObject);
                Player.m_localPlayer = local;
            }
        }
    }
}
