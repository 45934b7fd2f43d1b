/*
 * Checks that a dropped item whose ZDO carries elpf_recall_player and elpf_recall_until values can
 * be seen as pickable and picked up only by the player with that ID. An item stamped with 0 can be
 * taken by anyone. Picker builds a networked player with an ID and a 4x2 inventory, and Spear
 * builds an ItemDrop and writes both values. Every GameObject made is tracked so finally can
 * destroy the ones still alive.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RecallPriorityTests
    {
        [Fact]
        public void AReservedRecallWeaponCanBePickedUpOnlyByItsThrower()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZDOMan objects, ZNetScene scenes, Player local) = (ZNet.instance, ZDOMan.instance, ZNetScene.instance, Player.m_localPlayer);
            GameObject world = new GameObject("RecallPriorityWorld");
            // Collects everything the test creates for cleanup.
            List<GameObject> made = new List<GameObject> { world };
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                Player Picker(long id)
                {
                    GameObject body = new GameObject("Picker" + id, typeof(ZNetView));
                    made.Add(body);
                    Player player = body.AddComponent<Player>();
                    (player.m_playerID, player.m_inventory) = (id, new Inventory("Inventory", null, 4, 2));
                    return player;
                }
                Player thrower = Player.m_localPlayer = Picker(4242L), stranger = Picker(77L);
                GameObject Spear(long reservedFor)
                {
                    GameObject spear = new GameObject("SpearFlint", typeof(ZNetView));
                    made.Add(spear);
                    spear.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_spear_flint";
                    // The thrower's client stamped the landed spear's networked data.
                    ZDO data = spear.GetComponent<ZNetView>().GetZDO();
                    data.Set("elpf_recall_player".GetStableHashCode(), reservedFor);
                    // Written as long.MaxValue, the largest value the field can hold.
                    data.Set("elpf_recall_until".GetStableHashCode(), long.MaxValue);
                    return spear;
                }
                // Another player can neither see it as pickable nor take it; the thrower can.
                GameObject reserved = Spear(4242L);
                // The local player is switched to whoever is asking before each CanPickup check.
                Player.m_localPlayer = stranger;
                Assert.False(reserved.GetComponent<ItemDrop>().CanPickup());
                Assert.False(stranger.Pickup(reserved));
                Player.m_localPlayer = thrower;
                Assert.True(reserved.GetComponent<ItemDrop>().CanPickup());
                Assert.True(thrower.Pickup(reserved, false));
                Assert.Single(thrower.GetInventory().GetAllItems());
                // A spear nobody reserved goes to whoever reaches it.
                Assert.True(stranger.Pickup(Spear(0L), false));
                Assert.Single(stranger.GetInventory().GetAllItems());
            }
            finally
            {
                foreach (GameObject gone in made)
                    if (gone) Object.Destroy(gone);
                (ZNet.instance, ZDOMan.instance, ZNetScene.instance, Player.m_localPlayer) = (net, objects, scenes, local);
            }
        }
    }
}
