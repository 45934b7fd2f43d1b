using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    // A client at an upgrade station, its inventory window open, connected to a server. One process
    // plays both ends of the connection: the server's and the client's handlers register on one rpc.
    public class RefinementRollTests : IDisposable
    {
        private readonly (ZNet, Game, ObjectDB, ZDOMan, InventoryGui, Player, string) previous;
        private readonly GameObject world, sword, axe, idol;
        private readonly Player player;
        private readonly InventoryGui gui;
        private readonly string saves = Path.Combine(Path.GetTempPath(), "refinement-" + Guid.NewGuid().ToString("N"));
        private readonly long worldId = DateTime.UtcNow.Ticks;

        public RefinementRollTests()
        {
            _ = StartedPlugin.Plugin;
            previous = (ZNet.instance, Game.instance, ObjectDB.instance, ZDOMan.instance, InventoryGui.instance, Player.m_localPlayer, Utils.m_saveDataPath);
            Utils.m_saveDataPath = saves;
            (world, sword, axe, idol) = (new GameObject("RefineWorld"), Prefab("RefineSword"), Prefab("RefineAxe"), Prefab("RefineIdol"));
            idol.GetComponent<ItemDrop>().m_itemData.m_shared.m_upgradeChance = 1f;
            world.SetActive(false);
            ZNet net = world.AddComponent<ZNet>();
            net.m_worldUID = worldId;
            world.AddComponent<Game>().m_playerProfile = new PlayerProfile("refiner");
            world.AddComponent<ObjectDB>().m_items.Add(sword);
            world.AddComponent<Animator>();
            gui = world.AddComponent<InventoryGui>();
            world.SetActive(true);
            gui.Show(null);
            new ZDOMan(64);
            GameObject body = new GameObject("Player");
            ZNetView view = body.AddComponent<ZNetView>();
            player = body.AddComponent<Player>();
            (player.m_nview, player.m_inventory, Player.m_localPlayer) = (view, new Inventory("Inventory", null, 8, 4), player);
            player.m_currentStation = new GameObject("RefineStation").AddComponent<CraftingStation>();
            player.m_currentStation.m_upgrader = true;
            ZNetPeer server = new ZNetPeer(new ZSteamSocket("refiner-" + worldId), true) { m_uid = 7, m_characterID = view.GetZDO().m_uid };
            view.GetZDO().SetOwner(7);
            // The connection is opened once as the server sees it, then once as the client does.
            net.OnNewConnection(server);
            net.m_isServer = false;
            net.OnNewConnection(server);
        }

        public void Dispose()
        {
            foreach (GameObject gone in new[] { world, sword, axe, idol, player.gameObject, player.m_currentStation.gameObject })
                Object.Destroy(gone);
            (ZNet.instance, Game.instance, ObjectDB.instance, ZDOMan.instance, InventoryGui.instance, Player.m_localPlayer, Utils.m_saveDataPath) = previous;
            if (Directory.Exists(saves))
                Directory.Delete(saves, true);
            // The character ServerCharacters kept for this connection.
            string kept = Path.Combine(BepInEx.Paths.ConfigPath, "ServerCharacters", "refiner-" + worldId + "_.fch");
            if (File.Exists(kept))
                File.Delete(kept);
        }

        private static GameObject Prefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$" + name;
            return prefab;
        }

        // Upgrades a quality 1 item of this prefab until the crafting timer ends.
        private ItemDrop.ItemData Refine(GameObject prefab)
        {
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            player.m_inventory.AddItem(item);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.m_item = prefab.GetComponent<ItemDrop>();
            recipe.m_resources = new[] { new Piece.Requirement { m_resItem = idol.GetComponent<ItemDrop>(), m_amount = 1, m_upgraderResource = true } };
            Traverse.Create(gui).Field("m_selectedRecipe").SetValue(new InventoryGui.RecipeDataPair(recipe, item));
            gui.OnCraftPressed();
            gui.UpdateRecipe(player, gui.m_craftDuration);
            return item;
        }

        private string Journal => Path.Combine(saves, "Legacy", "refinement-rolls", worldId + ".jsonl");

        [Fact]
        public void TheServersJournaledRollRefinesTheItemAndTheReceiptSettlesIt()
        {
            ItemDrop.ItemData old = Refine(sword);
            // The server journaled its roll, the game took it, and the saved receipt was confirmed on the character.
            JObject[] lines = File.ReadAllLines(Journal).Select(JObject.Parse).ToArray();
            Assert.Equal(new[] { "issued", "applied" }, lines.Select(line => (string)line["Event"]));
            Assert.Equal((string)lines[0]["Id"], (string)lines[1]["Id"]);
            string receipt = $"valheim.epiclootprogressionfix.refined.{worldId}.RefineSword.2";
            // With ServerCharacters the server confirms the receipt from the character as saved.
            Assert.Equal(lines[0]["Id"] + "|1", EnchantmentMigration.SavedCharacterValue(Game.instance.m_playerProfile, receipt));
            Assert.DoesNotContain(receipt, player.m_customData.Keys);
            Assert.NotNull(Game.instance.m_playerProfile.m_playerData);
            Assert.False(player.m_inventory.ContainsItem(old));
            Assert.Equal(2, player.m_inventory.GetItem("$RefineSword").m_quality);
        }

        [Fact]
        public void ARefusedRequestRefinesNothing()
        {
            // The server knows no such item and answers without a roll: the item stays as it was and nothing is journaled.
            ItemDrop.ItemData item = Refine(axe);
            Assert.True(player.m_inventory.ContainsItem(item));
            Assert.Equal(1, item.m_quality);
            Assert.False(File.Exists(Journal));
        }
    }
}
