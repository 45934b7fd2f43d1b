using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EquipmentTimingTests
    {
        private static ItemDrop.ItemData Item(ItemDrop.ItemData.ItemType type, float seconds) =>
            new ItemDrop.ItemData { m_shared = { m_itemType = type, m_equipDuration = seconds, m_maxStackSize = 1 } };

        [Fact]
        public void WornGearEquipsSoonerAndSurvivesAJumpAndADodge()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            Player player = Player.m_localPlayer = new GameObject("EquipTimingPlayer").AddComponent<Player>();
            try
            {
                ItemDrop.ItemData helmet = Item(ItemDrop.ItemData.ItemType.Helmet, 1.5f), sword = Item(ItemDrop.ItemData.ItemType.OneHandedWeapon, 1.5f),
                    ring = Item(ItemDrop.ItemData.ItemType.Trinket, 0f);
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                foreach (ItemDrop.ItemData item in new[] { helmet, sword, ring }) player.m_inventory.AddItem(item);
                // Pressed, the helmet's equip queues with its 1.5 s cut to 0.8 s, the sword's keeps
                // 1.5 s; while they wait the player can't sprint, and a jump keeps them.
                Assert.True(player.ToggleEquipped(helmet) && player.ToggleEquipped(sword));
                Assert.Equal((0.8f, 1.5f), (player.m_actionQueue[0].m_duration, player.m_actionQueue[1].m_duration));
                player.m_running = true;
                Assert.False(player.CheckRun(Vector3.forward, 0.1f));
                player.Jump();
                Assert.Equal((2, 90f), (player.m_actionQueue.Count, player.m_stamina));
                int frames = 0;
                for (; !player.IsItemEquiped(helmet) && frames < 100; frames++) Frames.Step();
                // It goes on after 0.8 s of 0.02 s frames (one more for the float's rounding), then
                // the queue pauses 0.15 s.
                Assert.InRange(frames, 40, 41);
                Assert.Equal(0.15f, player.m_actionQueuePause);
                // A dodge keeps the sword's equip waiting; the instant ring pressed mid-dodge is held,
                // then put on once the dodge is over.
                player.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, false, false, dodge: true);
                Frames.Step();
                Assert.True(player.ToggleEquipped(ring));
                Assert.Equal((1, false), (player.m_actionQueue.Count, player.IsItemEquiped(ring)));
                while (player.InDodge()) Frames.Step();
                Assert.Equal((true, false), (player.IsItemEquiped(ring), player.IsItemEquiped(sword)));
            }
            finally
            {
                Player.m_localPlayer = local;
                Object.Destroy(player.gameObject);
            }
        }
    }
}
