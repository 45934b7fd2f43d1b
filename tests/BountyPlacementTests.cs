/*
 * Checks where the bounty and treasure map features place new points. A meadow world and a biome
 * index of five cells are set up. One cell lies near an open bounty and three lie near another
 * player's chest. Accepting a new bounty must land at least the bounty spacing away from both. A
 * swamp treasure map is then asked for in a meadow world and in a swamp world. The meadow world
 * should refuse it, and the swamp world should give a point in the swamp band. Each coroutine runs
 * for up to 200 frames, until its callback fires.
 */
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
            (ZNet net, ZNetScene scene, ZDOMan objects, WorldGenerator generator, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, WorldGenerator.instance, Player.m_localPlayer);
            // The static biome index is swapped out below, so the original buckets are kept to put
            // back.
            Dictionary<Heightmap.Biome, WorldBiomeIndex.BiomeBucket> buckets = WorldBiomeIndex.Buckets;
            GameObject world = new GameObject("PlacementWorld");
            Player player = new GameObject("PlacementPlayer").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>().m_worldUID = 888;
                world.AddComponent<ZNetScene>();
                // The generator starts with a single biome, which the loop further down switches
                // between meadow and swamp.
                WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.Meadows };
                (player.m_playerID, Player.m_localPlayer) = (6160L, player);
                // Meadow cells: one beside the open bounty, three beside another player's chest, one far from both.
                float[] radii = { 150f, 1100f, 1200f, 1300f, 2400f };
                // Each cell lies on the x axis at its radius, so Z is all zero; for example, the
                // 150 cell is 30 from the open bounty at 120, and the 1100 and 1300 cells are 100
                // from the chest at 1200.
                WorldBiomeIndex.Buckets = new() { [Heightmap.Biome.Meadows] = new WorldBiomeIndex.BiomeBucket { X = radii, Z = new float[radii.Length], Radius = radii } };
                // An open bounty of the same player, which the new bounty must keep clear of.
                player.GetAdventureSaveData().Bounties.Add(new BountyInfo { ID = "PlacementOpen", PlayerID = 6160L, State = BountyState.InProgress, Position = new Vector3(120f, 0f, 0f) });
                // The other player's map, kept in their own save data, leaves its chest in the world.
                Assert.True(new TreasureMapsAdventureFeature().CreateTreasureSpawner(Heightmap.Biome.Meadows, new Vector3(1200f, 0f, 0f), new AdventureSaveData()));
                // One frame lets the spawner come into the world before placement looks for it.
                Frames.Step();
                (bool Found, Vector3 Point)? result = null;
                BountyInfo bounty = new BountyInfo { ID = "PlacementNew", PlayerID = 6160L, Biome = Heightmap.Biome.Meadows, TargetName = "Troll" };
                // AcceptBounty is a coroutine, and its callback records whether a point was found
                // and where.
                player.StartCoroutine(new BountiesAdventureFeature().AcceptBounty(player, bounty, (found, point) => result = (found, point)));
                // The loop stops when the callback fires or after 200 frames, whichever comes
                // first.
                for (int frame = 0; frame < 200 && result == null; frame++) Frames.Step();
                Assert.True(result?.Found);
                // The cells beside the open bounty and the chest are passed over for the far one.
                foreach (Vector3 open in new[] { new Vector3(120f, 0f, 0f), new Vector3(1200f, 0f, 0f) })
                    Assert.InRange(Vector3.Distance(result.Value.Point, open), Plugin.BountySpacing.Value, float.MaxValue);
                // A successful placement leaves the new bounty in progress.
                Assert.Equal(BountyState.InProgress, bounty.State);
                // A swamp map has no index cells, so EpicLoot's own search looks through the swamp's band: a meadow world has none
                // and the sale is refused; a swamp world gives a point in that band.
                foreach (Heightmap.Biome land in new[] { Heightmap.Biome.Meadows, Heightmap.Biome.Swamp })
                {
                    WorldGenerator.instance.m_biome = land;
                    (int Price, bool Found, Vector3 Point)? chest = null;
                    // A price of 50 is offered, and a refused sale is expected to report price 0
                    // and no point found.
                    player.StartCoroutine(new TreasureMapsAdventureFeature().SpawnTreasureChest(Heightmap.Biome.Swamp, player, 50, (price, found, point) => chest = (price, found, point)));
                    for (int frame = 0; frame < 200 && chest == null; frame++) Frames.Step();
                    Assert.Equal(land == Heightmap.Biome.Swamp ? (50, true) : (0, false), (chest?.Price, chest?.Found));
                    // The distance from the world's centre in the x–z plane must lie between 1999
                    // and 6001 on success; for a refusal the lower bound is 0.
                    Assert.InRange(new Vector2(chest.Value.Point.x, chest.Value.Point.z).magnitude, land == Heightmap.Biome.Swamp ? 1999f : 0f, 6001f);
                }
            }
            finally
            {
                // Spawners and chests made by the features aren't tracked by the test, so they are
                // found by type and destroyed.
                foreach (AdventureSpawnController spawner in Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None)) Object.Destroy(spawner.gameObject);
                foreach (TreasureMapChest chest in Object.FindObjectsByType<TreasureMapChest>(FindObjectsSortMode.None)) Object.Destroy(chest.gameObject);
                player.GetAdventureSaveData().Bounties.Clear();
                player.GetAdventureSaveData().TreasureMaps.Clear();
                Object.Destroy(player.gameObject);
                Object.Destroy(world);
                WorldBiomeIndex.Buckets = buckets;
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, WorldGenerator.instance, Player.m_localPlayer) = (net, scene, objects, generator, local);
            }
        }
    }
}
