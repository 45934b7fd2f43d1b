using System;
using EpicLoot_UnityLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // The local player at an enchanting table with conversion unlocked, in a world whose database
    // knows the dust and the essence, its conversion panel listing one recipe: 3 dust make 1 essence.
    public abstract class ConversionTable : IDisposable
    {
        private readonly (ZNet, Game, Player, EnchantingTableUI, ObjectDB) previous;
        private readonly GameObject world, prefabs;
        protected readonly GameObject dust, essence;
        protected readonly Player player;
        private readonly EnchantingTable table;
        protected readonly ConvertUI panel;
        protected readonly MultiSelectItemListElement row;

        protected ConversionTable()
        {
            _ = StartedPlugin.Plugin;
            previous = (ZNet.instance, Game.instance, Player.m_localPlayer, EnchantingTableUI.instance, ObjectDB.instance);
            (world, prefabs, dust, essence) = (new GameObject("ConversionWorld"), new GameObject("ConversionPrefabs"), new GameObject("ConversionDust"), new GameObject("ConversionEssence"));
            prefabs.SetActive(false);
            dust.transform.SetParent(prefabs.transform);
            essence.transform.SetParent(prefabs.transform);
            world.AddComponent<ZNet>();
            world.AddComponent<Game>();
            ObjectDB db = world.AddComponent<ObjectDB>();
            foreach (GameObject prefab in new[] { dust, essence })
            {
                prefab.AddComponent<ItemDrop>().m_itemData = Item(prefab, 1);
                db.m_items.Add(prefab);
            }
            db.Awake();
            player = new GameObject("ConversionPlayer").AddComponent<Player>();
            (player.m_inventory, Player.m_localPlayer) = (new Inventory("Inventory", null, 8, 4), player);
            EnchantingTable._levels[(ZDOID.None, EnchantingFeature.Convert)] = 1;
            table = new GameObject("ConversionTable").AddComponent<EnchantingTable>();
            world.AddComponent<EnchantingTableUI>().SourceTable = table;
            GameObject screen = new GameObject("ConvertUI");
            screen.SetActive(false);
            panel = screen.AddComponent<ConvertUI>();
            panel.AvailableItems = screen.AddComponent<MultiSelectItemList>();
            panel.AvailableItems.ListContainer = new GameObject("List").AddComponent<RectTransform>();
            panel.AvailableItems.ListContainer.SetParent(screen.transform);
            screen.SetActive(true);
            panel.AvailableItems.SetItems(new[] { new ConversionRecipeUnity { Product = new() { Item = Item(essence, 1) }, Cost = { new() { Item = Item(dust, 3) } } } });
            row = panel.GetComponentInChildren<MultiSelectItemListElement>();
            row.OnClicked();
        }

        public void Dispose()
        {
            EnchantingTable._levels.Remove((ZDOID.None, EnchantingFeature.Convert));
            foreach (GameObject gone in new[] { table.gameObject, panel.gameObject, player.gameObject, world, prefabs })
                Object.Destroy(gone);
            (ZNet.instance, Game.instance, Player.m_localPlayer, EnchantingTableUI.instance, ObjectDB.instance) = previous;
        }

        protected static ItemDrop.ItemData Item(GameObject prefab, int stack) =>
            new ItemDrop.ItemData { m_stack = stack, m_dropPrefab = prefab, m_shared = { m_name = "$item_" + prefab.name, m_maxStackSize = 50 } };

        protected int Count(GameObject prefab) => player.m_inventory.CountItems("$item_" + prefab.name);
    }

    public class ConversionPaymentTests : ConversionTable
    {
        [Fact]
        public void ConversionRunsOnlyAfterItsMaterialsAreReservedAndSaved()
        {
            // Two conversions: twice the cost, twice the product.
            player.m_inventory.AddItem(Item(dust, 10));
            row.SelectQuantity(2, true);
            panel.OnMainButtonClicked();
            Frames.Step(1f);
            // The countdown ended: the cost left the inventory and the character was saved, but nothing was converted yet.
            Assert.Equal((4, 0), (Count(dust), Count(essence)));
            Assert.NotNull(Game.instance.m_playerProfile.m_playerData);
            Frames.Step();
            Assert.Equal((4, 2), (Count(dust), Count(essence)));
            Assert.Empty(player.m_customData);
        }

        [Fact]
        public void MaterialsReservedAtLogoutComeBackAtTheNextLogin()
        {
            player.m_inventory.AddItem(Item(dust, 10));
            panel.OnMainButtonClicked();
            Frames.Step(1f);
            Assert.Equal(7, Count(dust));
            // Logging out keeps the reserved dust in the character's data; nothing is converted.
            Game.instance.Shutdown();
            Frames.Step();
            Assert.Equal((7, 0), (Count(dust), Count(essence)));
            Assert.Single(player.m_customData);
            // The same character loads again: the dust comes back and the record goes.
            Player again = new GameObject("ConversionPlayerAgain").AddComponent<Player>();
            try
            {
                (again.m_inventory, again.m_customData, Player.m_localPlayer) = (player.m_inventory, player.m_customData, again);
                Frames.Step();
                Frames.Step();
                Assert.Equal((10, 0), (Count(dust), Count(essence)));
                Assert.Empty(again.m_customData);
            }
            finally
            {
                Object.Destroy(again.gameObject);
            }
        }

        [Fact]
        public void ConversionThatCannotGoAheadTakesNothing()
        {
            // Two dust of the three it costs: nothing is converted and the two come back.
            player.m_inventory.AddItem(Item(dust, 2));
            panel.OnMainButtonClicked();
            Frames.Step(1f);
            Frames.Step();
            Assert.Equal((2, 0), (Count(dust), Count(essence)));

            // Paid, then the choice changes before it runs: the reserved dust comes back, nothing is converted
            // and no reservation is left to block the next payment.
            player.m_inventory.AddItem(Item(dust, 8));
            panel.OnMainButtonClicked();
            Frames.Step(1f);
            Assert.Equal(7, Count(dust));
            row.OnClicked();
            Frames.Step();
            Frames.Step();
            Assert.Equal((10, 0), (Count(dust), Count(essence)));
            Assert.Empty(player.m_customData);
        }
    }
}
