/*
 * Checks that a 100% Bountiful Harvest on the local player's gear adds exactly one berry to that
 * player's pick of a two-berry bush, and nothing to another character's pick. Pick builds a fresh
 * networked bush and interacts with it, and Berries counts spawned berry clones across the scene.
 * Clones are not cleared between picks, so the counts add up: 2 + 1 = 3 after the local pick, then
 * 3 + 2 = 5. Cleanup destroys clones and bushes, then restores the networking globals and the
 * local player.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.MagicItemEffects.Shards;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class BountifulHarvestTests
    {
        [Fact]
        public void LocalPlayersPickGetsTheBonusOnceInThePickRequest()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            GameObject world = new GameObject("HarvestWorld"), berries = new GameObject("HarvestBerries");
            Player player = new GameObject("HarvestPlayer").AddComponent<Player>();
            Player stranger = new GameObject("HarvestStranger").AddComponent<Player>();
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                Player.m_localPlayer = player;
                // A 100% Bountiful Harvest on the local player's gear.
                EquipmentEffectCache.Store(player, MagicEffectType.BountifulHarvest, 100f);
                Pickable Pick(Humanoid character)
                {
                    // The ZNetView is added first so it is already present when the Pickable
                    // wakes.
                    Pickable bush = new GameObject("HarvestBush").AddComponent<ZNetView>().gameObject.AddComponent<Pickable>();
                    (bush.m_itemPrefab, bush.m_amount) = (berries, 2);
                    bush.Interact(character, false, false);
                    return bush;
                }
                int Berries() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "HarvestBerries(Clone)");
                // EpicLoot's own postfix on Interact adds nothing more than the one bonus berry.
                Pick(player);
                Assert.Equal(3, Berries());
                // Another character's pick gets no bonus from the local player's gear.
                Pick(stranger);
                Assert.Equal(5, Berries());
            }
            finally
            {
                // Bushes and berry clones are found by name because the test holds no references
                // to them.
                foreach (Transform item in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                    if (item.name is "HarvestBerries(Clone)" or "HarvestBush") Object.Destroy(item.gameObject);
                foreach (GameObject gameObject in new[] { player.gameObject, stranger.gameObject, world, berries })
                    Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, scene, objects, routes, local);
            }
        }
    }
}
