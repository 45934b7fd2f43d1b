/*
 * Checks EpicLootBridge's count of an item in chests near the local player. Only chests within
 * reach count. A chest placed later counts after the next frame step. Moving the player changes
 * which chests count. The finally writes the saved session id back into ZDOMan's private field
 * through Traverse, restores the globals, and then forces NearbyIndex to rescan and drop its
 * cached counts, so nothing from these chests carries over.
 */
using HarmonyLib;
using StoreAndCraft;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class StoreAndCraftInventoryTests
    {
        [Fact]
        public void TheNearbyCountFollowsTheChestsOncePerFrame()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, long session, Player local) = (ZDOMan.instance, ZDOMan.GetSessionID(), Player.m_localPlayer);
            Player player = new GameObject("CrafterNearChests").AddComponent<Player>();
            GameObject near = null, far = null, late = null;
            // Chest places the object, adds a container, and puts a wood stack of the given size
            // into it; for example the near chest holds 5.
            Container Chest(GameObject chest, Vector3 at, int wood)
            {
                chest.transform.position = at;
                Container container = chest.AddComponent<Container>();
                container.GetInventory().AddItem(new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_name = "$item_wood", m_maxStackSize = 50 }, m_stack = wood });
                return container;
            }
            try
            {
                new ZDOMan(64);
                Player.m_localPlayer = player;
                (near, far) = (new GameObject("NearChest", typeof(ZNetView)), new GameObject("FarChest", typeof(ZNetView)));
                // The near chest is 3 m from the player at the origin and the far one is 80 m
                // away, so only the 5 near logs count.
                Chest(near, new Vector3(3f, 0f, 0f), 5);
                Chest(far, new Vector3(80f, 0f, 0f), 7);
                // Only the chest within reach of the player counts.
                Assert.Equal(5, EpicLootBridge.CountNearbyItem("$item_wood"));
                Assert.Equal(0, EpicLootBridge.CountNearbyItem("$item_stone"));
                // A chest placed nearby counts from the next frame on.
                late = new GameObject("LateChest", typeof(ZNetView));
                Chest(late, new Vector3(0f, 0f, 4f), 3);
                Frames.Step();
                // From the next frame the late chest 4 m away adds its 3, so 5 + 3 = 8 across two
                // chests.
                Assert.Equal(8, EpicLootBridge.CountNearbyItem("$item_wood"));
                Assert.Equal(2, EpicLootBridge.GetNearbyItems().Count);
                // Walking up to the far chest counts it instead.
                Frames.Step();
                player.transform.position = new Vector3(78f, 0f, 0f);
                // At x = 78 the far chest is 2 m off and its 7 count, while the near chest (75 m)
                // and the late chest drop out.
                Assert.Equal(7, EpicLootBridge.CountNearbyItem("$item_wood"));
            }
            finally
            {
                // Each object is checked before destroying, since setup may have failed before
                // near, far or late was assigned.
                foreach (GameObject gone in new[] { near, far, late, player.gameObject })
                    if (gone) Object.Destroy(gone);
                Traverse.Create(typeof(ZDOMan)).Field("s_sessionID").SetValue(session);
                (ZDOMan.instance, Player.m_localPlayer) = (objects, local);
                Frames.Step();
                NearbyIndex.ForceRescanAt(Vector3.zero, -1f);
                NearbyIndex.InvalidateCounts();
            }
        }
    }
}
