using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EquipmentTimingTests
    {
        private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type) =>
            new ItemDrop.ItemData { m_shared = { m_itemType = type, m_equipDuration = 1.5f, m_maxStackSize = 1 } };

        [Fact]
        public void WornGearEquipsSoonerAndSurvivesAJump()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("EquipTimingPlayer").AddComponent<Player>();
            try
            {
                ItemDrop.ItemData helmet = Item(ItemDrop.ItemData.ItemType.Helmet), sword = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon);
                player.QueueEquipAction(helmet);
                player.QueueEquipAction(sword);
                Assert.Equal((0.8f, 1.5f), (player.m_actionQueue[0].m_duration, player.m_actionQueue[1].m_duration));
                player.m_running = true;
                Assert.False(player.CheckRun(Vector3.forward, 0.1f));
                player.OnJump();
                Assert.Equal(2, player.m_actionQueue.Count);
                player.UpdateActionQueue(0.8f);
                Assert.Equal((true, 0.15f), (player.IsItemEquiped(helmet), player.m_actionQueuePause));
                // A toggle pressed mid-attack waits for the attack to end.
                ItemDrop.ItemData ring = Item(ItemDrop.ItemData.ItemType.Trinket);
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                player.m_inventory.AddItem(ring);
                player.m_currentAttack = new Attack();
                Assert.True(player.ToggleEquipped(ring));
                Assert.False(player.IsItemEquiped(ring));
                player.m_currentAttack.Stop();
                player.UpdateActionQueue(0.01f);
                Assert.True(player.IsItemEquiped(ring));
            }
            finally
            {
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
