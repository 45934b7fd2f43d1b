/*
 * Checks that opening treasure chests writes receipts to a JSON file named by world id and player
 * id. A chest credits the opener's id as owner only when its ZDO creator is that opener, and
 * otherwise credits 0. Network singletons are created fresh for the test and restored afterwards,
 * and the receipt file is deleted.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using EpicLoot.Adventure;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class TreasureDiscoveriesTests
    {
        [Fact]
        public void AFoundTreasureChestIsCreditedToTheCharacterThatOwnsIt()
        {
            _ = StartedPlugin.Plugin;
            (ZNet, ZNetScene, ZDOMan, ZRoutedRpc, Player) previous = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            GameObject world = new GameObject("TreasureWorld"), body = new GameObject("TreasurePlayer");
            // A tick count as world id gives a file name that earlier runs are unlikely to have
            // left behind.
            long worldId = DateTime.UtcNow.Ticks;
            // The receipt path is "<world id>-<player id>.treasure.json" under item-activity-state
            // in the BepInEx root, here with player 42.
            string receipts = Path.Combine(Paths.BepInExRootPath, "item-activity-state", worldId + "-42.treasure.json");
            try
            {
                // Constructing these replaces the static instances that ZNetView needs to get a
                // ZDO; the finally block puts the saved ones back.
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNet>().m_worldUID = worldId;
                world.AddComponent<ZNetScene>();
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                player.m_playerID = 42;
                // Cleared so the two map entries added below are the only ones.
                player.GetAdventureSaveData().TreasureMaps.Clear();
                // Its own chest in the meadows; another character's chest in the swamp.
                foreach ((Heightmap.Biome biome, long creator) in new[] { (Heightmap.Biome.Meadows, 42L), (Heightmap.Biome.Swamp, 99L) })
                {
                    // Both map entries name player 42 as their owner, so only the chest's creator
                    // differs between the two cases.
                    player.GetAdventureSaveData().TreasureMaps.Add(new TreasureMapChestInfo { PlayerID = 42, Interval = 0, Biome = biome });
                    GameObject chest = new GameObject("TreasureChest" + biome);
                    chest.transform.SetParent(world.transform);
                    chest.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
                    chest.AddComponent<TreasureMapChest>().Setup(42, biome, 0);
                    // Opening the container is what records the discovery.
                    chest.AddComponent<Container>().Interact(player, false, false);
                }
                // "$..Treasure" collects every Treasure object at any depth of the receipt file.
                JToken[] found = JToken.Parse(File.ReadAllText(receipts)).SelectTokens("$..Treasure").ToArray();
                // The swamp chest's creator 99 is not the opener, so its owner is 0. The results
                // are sorted so the order in which records were written does not matter.
                Assert.Equal(new[] { "Meadows:42", "Swamp:0" }, found.Select(treasure => treasure["Biome"] + ":" + treasure["Owner"]).OrderBy(text => text));
            }
            finally
            {
                Player.m_localPlayer?.GetAdventureSaveData().TreasureMaps.Clear();
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = previous;
                Object.Destroy(world);
                Object.Destroy(body);
                // Deleted so later runs start without this receipt file.
                if (File.Exists(receipts)) File.Delete(receipts);
            }
        }
    }
}
