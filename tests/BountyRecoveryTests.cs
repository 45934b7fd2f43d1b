/*
 * Checks that, when the player spawns, the host restores a spawner for an active bounty whose
 * target is gone. A bounty whose marked target still exists is left alone. A world with a troll
 * prefab, ZNet, ZNetScene and Game is built inactive, then woken. Two active bounties go into the
 * player's save. After spawning, frames are stepped until the player's custom data records the
 * world id. The singletons and the bounty system instance are restored afterwards.
 */
using System.Linq;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BountyRecoveryTests
    {
        [Fact]
        public void HostRestoresASpawnerForAnOpenBountyWithNothingLeftInTheWorld()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, Game game, Player local) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Game.instance, Player.m_localPlayer);
            // The bounty system's static instance is replaced with a fresh one below, so the old
            // one is kept.
            BountyManagmentSystem bounties = BountyManagmentSystem.Instance;
            GameObject prefabs = new GameObject("RecoveryPrefabs"), world = new GameObject("RecoveryWorld");
            prefabs.SetActive(false);
            world.SetActive(false);
            Player player = new GameObject("RecoveryPlayer").AddComponent<Player>();
            // troll is made inside the try block, so it starts null and the cleanup skips it if it
            // was never made.
            GameObject troll = null;
            try
            {
                new ZDOMan(64);
                // World uid 777 is the value the recovery marker is expected to hold afterwards.
                world.AddComponent<ZNet>().m_worldUID = 777;
                GameObject trollPrefab = new GameObject("RecoveryTroll");
                trollPrefab.transform.SetParent(prefabs.transform);
                trollPrefab.AddComponent<Character>();
                // The prefab's parent is inactive, so the registered troll prefab never runs as a
                // live creature.
                world.AddComponent<ZNetScene>().m_prefabs.Add(trollPrefab);
                world.AddComponent<Game>();
                world.SetActive(true);
                BountyManagmentSystem.Instance = new BountyManagmentSystem();
                (player.m_playerID, Player.m_localPlayer) = (5150L, player);
                BountyInfo Bounty(string id, Vector3 position) => new BountyInfo { ID = id, PlayerID = 5150L, State = BountyState.Active, Position = position, TargetName = "Troll" };
                player.GetAdventureSaveData().Bounties.AddRange(new[] { Bounty("RecoveryLost", new Vector3(10f, 0f, 10f)), Bounty("RecoveryAlive", new Vector3(-10f, 0f, 0f)) });
                // The second bounty's target still stands in the world.
                troll = new GameObject("RecoveryTroll");
                // The living troll's ZDO carries the second bounty's id under the bounty key,
                // which is how it counts as still standing.
                troll.AddComponent<ZNetView>().GetZDO().Set(BountyCreature.IdKey, "RecoveryAlive");
                Game.instance.SpawnPlayer(Vector3.zero);
                // At most three frames are stepped, and the loop ends as soon as the recovery key
                // appears in the custom data.
                for (int frame = 0; frame < 3 && !player.m_customData.ContainsKey("valheim.epiclootprogressionfix.bounty-recovery"); frame++) Frames.Step();
                AdventureSpawnController[] spawners = Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None);
                // Exactly one spawner is expected, at the lost bounty's position.
                Assert.Equal(new[] { new Vector3(10f, 0f, 10f) }, spawners.Select(spawner => spawner.transform.position));
                // The marker holds the world uid as a string.
                Assert.Equal("777", player.m_customData["valheim.epiclootprogressionfix.bounty-recovery"]);
            }
            finally
            {
                foreach (AdventureSpawnController spawner in Object.FindObjectsByType<AdventureSpawnController>(FindObjectsSortMode.None)) Object.Destroy(spawner.gameObject);
                player.GetAdventureSaveData().Bounties.Clear();
                // Unity's bool check skips troll while it is still null.
                foreach (GameObject gameObject in new[] { troll, player.gameObject, world, prefabs }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, Game.instance, Player.m_localPlayer) = (net, scene, objects, game, local);
                BountyManagmentSystem.Instance = bounties;
            }
        }
    }
}
