/*
 * Checks when the el-helraise RPC and a poison kill spawn an EL_HelThrall. Both tests build an
 * inactive world, register the thrall prefab, then activate it, and count live objects named
 * EL_HelThrall(Clone). The counts are running totals: clones are not removed between calls, so a
 * second result of 1 means the second case raised nothing. The finally blocks destroy the clones
 * and every created object and restore the saved singletons.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class HelsHarvestRaisesTests
    {
        [Fact]
        public void ThrallsRiseFromShallowsButNotFromDeepWater()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ZoneSystem zones) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ZoneSystem.instance);
            GameObject world = new GameObject("HelWorld"), thrall = new GameObject("EL_HelThrall"), ground = new GameObject("HelGround");
            GameObject sea = new GameObject("HelSea");
            Player player = null;
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.SetActive(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>().m_prefabs.Add(thrall);
                world.AddComponent<ZoneSystem>();
                world.SetActive(true);
                (ground.AddComponent<BoxCollider>().size, ground.transform.position) = (new Vector3(20f, 1f, 20f), new Vector3(0f, 9.5f, 0f));
                // The ground box set just above is 1 m tall and centred at y 9.5, so its top is at
                // y 10, half a metre below the raise point at y 10.5.
                WaterVolume water = sea.AddComponent<WaterVolume>();
                player = new GameObject("HelPlayer", typeof(ZNetView)).AddComponent<Player>();
                // Raised moves the water surface to the given height, asks the player's view to
                // raise at y 10.5, and returns the running total of thrall clones.
                int Raised(float surface)
                {
                    water.transform.position = new Vector3(0f, surface, 0f);
                    player.m_nview.InvokeRPC("el-helraise", new Vector3(0f, 10.5f, 0f), 0f, 1);
                    return Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(found => found.name == "EL_HelThrall(Clone)");
                }
                // Water at most a metre over the ground lets the thrall rise; deeper water keeps it down.
                Assert.Equal(1, Raised(10.3f));
                // At 12 the water stands 2 m over the ground, and the total staying at 1 shows no
                // second thrall.
                Assert.Equal(1, Raised(12f));
            }
            finally
            {
                foreach (Transform found in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(found => found.name == "EL_HelThrall(Clone)"))
                    Object.Destroy(found.gameObject);
                foreach (GameObject gameObject in new[] { world, thrall, ground, sea }) Object.Destroy(gameObject);
                if (player) Object.Destroy(player.gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ZoneSystem.instance) = (net, scene, objects, routes, zones);
            }
        }

        [Fact]
        public void ACreatureKilledByAPlayersPoisonRisesForThatPlayer()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ObjectDB db) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance);
            GameObject world = new GameObject("HelKillWorld"), thrall = new GameObject("EL_HelThrall");
            Player player = null;
            // Each boar body is collected here for the finally block, since Raised leaves them in
            // place.
            System.Collections.Generic.List<GameObject> made = new System.Collections.Generic.List<GameObject>();
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.SetActive(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>().m_prefabs.Add(thrall);
                world.AddComponent<ObjectDB>();
                world.SetActive(true);
                // The poison effect is registered under the name "Poison" with a 10-second
                // lifetime so that a hit's poison damage can apply it.
                SE_Poison poison = ScriptableObject.CreateInstance<SE_Poison>();
                (poison.name, poison.m_ttl) = ("Poison", 10f);
                ObjectDB.instance.m_StatusEffects.Add(poison);
                player = new GameObject("HelKiller", typeof(ZNetView)).AddComponent<Player>();
                player.m_playerID = 5151L;
                // The el-hel flag is set on the player's ZDO before either kill.
                player.m_nview.GetZDO().Set("el-hel".GetStableHashCode(), true);
                // Raised builds a boar with 12 health, hits it with either 10 poison or 20 slash
                // credited to the player, runs status updates and a frame step, and returns the
                // running total of thrall clones.
                int Raised(bool byPoison)
                {
                    GameObject body = new GameObject("HelBoar", typeof(ZNetView));
                    made.Add(body);
                    body.transform.position = new Vector3(640f, 0f, 0f);
                    Character boar = body.AddComponent<Character>();
                    boar.SetHealth(12f);
                    HitData hit = new HitData { m_damage = { m_poison = byPoison ? 10f : 0f, m_slash = byPoison ? 0f : 20f } };
                    hit.SetAttacker(player);
                    boar.Damage(hit);
                    // Three one-second updates give the poison effect time to act before the
                    // boar's death is asserted.
                    for (int tick = 0; tick < 3; tick++) boar.GetSEMan().Update(1f);
                    Frames.Step();
                    Assert.True(boar.IsDead());
                    return Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(found => found.name == "EL_HelThrall(Clone)");
                }
                // Dying of the player's poison raises a thrall for that player.
                Assert.Equal(1, Raised(true));
                // A blow that names the player is not this job's to raise.
                Assert.Equal(1, Raised(false));
            }
            finally
            {
                foreach (Transform found in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(found => found.name == "EL_HelThrall(Clone)"))
                    Object.Destroy(found.gameObject);
                foreach (GameObject gameObject in made) Object.Destroy(gameObject);
                foreach (GameObject gameObject in new[] { world, thrall }) Object.Destroy(gameObject);
                if (player) Object.Destroy(player.gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ObjectDB.instance) = (net, scene, objects, routes, db);
            }
        }
    }
}
