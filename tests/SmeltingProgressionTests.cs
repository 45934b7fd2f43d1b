/*
 * Checks that a smelter refuses gold ore until the "defeated_queen" global key is set, while still
 * allowing iron scrap. It also checks that adding ore from the whole inventory tells the player
 * why nothing went in. Conversions, items and the inventory are built by hand, and the message is
 * found in the MessageHud's private message log. ZoneSystem, ZDOMan, the local player and
 * MessageHud are restored in finally.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SmeltingProgressionTests
    {
        [Fact]
        public void BloodgoldWaitsForTheQueenAndThePlayerIsToldWhy()
        {
            _ = StartedPlugin.Plugin;
            (ZoneSystem zones, ZDOMan objects, Player local, MessageHud hud) = (ZoneSystem.instance, ZDOMan.instance, Player.m_localPlayer, MessageHud.instance);
            GameObject world = new GameObject("SmeltWorld"), furnace = new GameObject("SmeltFurnace"), body = new GameObject("SmeltPlayer");
            GameObject tissue = new GameObject("GoldOre"), gold = new GameObject("Gold"), scrap = new GameObject("IronScrap"), iron = new GameObject("Iron");
            try
            {
                // The smelter's ZNetView needs a ZDOMan in place before it is created.
                new ZDOMan(64);
                world.AddComponent<ZoneSystem>();
                MessageHud messages = world.AddComponent<MessageHud>();
                furnace.AddComponent<ZNetView>();
                Smelter smelter = furnace.AddComponent<Smelter>();
                // Gives the prefab an ItemDrop whose shared name is the prefab name with a leading
                // "$".
                ItemDrop Item(GameObject prefab)
                {
                    ItemDrop drop = prefab.AddComponent<ItemDrop>();
                    drop.m_itemData.m_shared.m_name = "$" + prefab.name;
                    return drop;
                }
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(tissue), m_to = Item(gold) });
                smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(scrap), m_to = Item(iron) });
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_inventory = new Inventory("Inventory", null, 8, 4);
                // A clone goes into the inventory, so the prefab's own item data stays apart from
                // the inventory's copy.
                player.m_inventory.AddItem(tissue.GetComponent<ItemDrop>().m_itemData.Clone());
                Assert.False(smelter.IsItemAllowed("GoldOre"));
                Assert.True(smelter.IsItemAllowed("IronScrap"));
                // Adding from the whole inventory finds only the locked ore, and says why nothing went in.
                Assert.False(smelter.OnAddOre(null, player, null));
                Assert.Contains("Bloodgold can't be smelted yet", Traverse.Create(messages).Field<List<string>>("m_messageLog").Value);
                // Once the key is set, the same ore is allowed without rebuilding the smelter.
                ZoneSystem.instance.SetGlobalKey("defeated_queen");
                Assert.True(smelter.IsItemAllowed("GoldOre"));
            }
            finally
            {
                foreach (GameObject gone in new[] { world, furnace, body, tissue, gold, scrap, iron })
                    Object.Destroy(gone);
                (ZoneSystem.instance, ZDOMan.instance, Player.m_localPlayer, MessageHud.instance) = (zones, objects, local, hud);
            }
        }
    }
}
