using System.Collections.Generic;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BountyPlacementTests
    {
        [Fact]
        public void AcceptedBountiesAndTreasureMapsArePlacedClearOfTheOpenOnes()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer);
            Dictionary<Heightmap.Biome, WorldBiomeIndex.BiomeBucket> buckets = WorldBiomeIndex.Buckets;
            GameObject world = new GameObject("PlacementWorld");
            Player player = new GameObject("PlacementPlayer").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>().m_worldUID = 888;
                world.AddComponent<ZNetScene>();
                (player.m_playerID, Player.m_localPlayer) = (6160L, player);
                // Meadow cells: one beside the open bounty, two far from it.
                WorldBiomeIndex.Buckets = new() { [Heightmap.Biome.Meadows] = new WorldBiomeIndex.BiomeBucket { X = new[] { 150f, 1200f, 2400f }, Z = new[] { 0f, 0f, 0f }, Radius = new[] { 150f, 1200f, 2400f } } };
                player.GetAdventureSaveData().Bounties.Add(new BountyInfo { ID = "PlacementOpen", PlayerID = 6160L, State = BountyState.InProgress, Position = new Vector3(120f, 0f, 0f) });
                (bool Found, Vector3 Point)? result = null;
                BountyInfo bounty = new BountyInfo { ID = "PlacementNew", PlayerID = 6160L, Biome = Heightmap.Biome.Meadows, TargetName = "Troll" };
                player.StartCoroutine(new BountiesAdventureFeature().AcceptBounty(player, bounty, (found, point) => result = (found, point)));
                for (int frame = 0; frame < 200 && result == null; frame++) Frames.Step();
                Assert.True(result?.Found);
                // The cell beside the open bounty is passed over for the far one.
                Assert.InRange(Vector3.Distance(result.Value.Point, new Vector3(120f, 0f, 0f)), Plugin.BountySpacing.Value, float.MaxValue);
                Assert.Equal(BountyState.InProgress, bounty.State);
                // A treasure map bought next keeps clear of both bounties.
                (int Price, bool Found, Vector3 Point)? chest = null;
                player.StartCoroutine(new TreasureMapsAdventureFeature().SpawnTreasureChest(Heightmap.Biome.Meadows, player, 50, (price, found, point) => chest = (price, found, point)));
                for (int frame = 0; frame < 200 && chest == null; frame++) Frames.Step();
                Assert.Equal((50, true), (chest?.Price, chest?.Found));
                foreach (Vector3 open in new[] { new Vector3(120f, 0f, 0f), result.Value.Point })
                    Assert.InRange(Vector3.Distance(chest.Value.Point, open), Plugin.BountySpacing.Value, float.MaxValue);
            }
            finally
            {
                foreach (AdventureSpawnController spawner in Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None)) Object.Destroy(spawner.gameObject);
                player.GetAdventureSaveData().Bounties.Clear();
                player.GetAdventureSaveData().TreasureMaps.Clear();
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                WorldBiomeIndex.Buckets = buckets;
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Player.m_localPlayer) = (net, scene, objects, local);
            }
        }
    }
}
