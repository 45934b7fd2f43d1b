/*
 * Checks that run damage from a tamed animal leaves a player-placed crop alone, while a wild
 * animal's run damage still lands. A temporary ZDOMan, ZNet and ZNetScene are set up. The crop is
 * built with a creator, a Plant and a 100-health Destructible. The boar's run-damage Aoe is then
 * hit against the crop's collider, first tamed and then wild. The network singletons saved at the
 * start are put back in the finally block.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TamedCropTramplingTests
    {
        [Fact]
        public void ATamedAnimalsRunDamageSparesPlantedCropsButAWildOnesDoesNot()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("TrampleWorld"), boar = new GameObject("TrampleBoar"), crop = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                crop = new GameObject("TrampleCarrot", typeof(ZNetView));
                // The creator id marks the crop as placed by a player rather than growing wild.
                crop.AddComponent<Piece>().SetCreator(42L);
                crop.AddComponent<Plant>();
                Destructible health = crop.AddComponent<Destructible>();
                health.m_health = 100f;
                Collider stalk = crop.AddComponent<SphereCollider>();
                Character animal = boar.AddComponent<Character>();
                GameObject run = new GameObject("TrampleRunDamage");
                run.transform.SetParent(boar.transform);
                // The Aoe sits on a child of the boar and is registered as MovementDamage's
                // run-damage object, which ties the hit to the animal's running.
                boar.AddComponent<MovementDamage>().m_runDamageObject = run;
                Aoe aoe = run.AddComponent<Aoe>();
                aoe.m_owner = animal;
                aoe.m_damage.m_blunt = 10f;
                animal.m_tamed = true;
                // Tamed: OnHit reports no hit and the crop keeps all 100 health.
                Assert.False(aoe.OnHit(stalk, crop.transform.position));
                Assert.Equal(100f, health.m_health);
                animal.m_tamed = false;
                // Wild: the 10 blunt damage lands, so 100 - 10 = 90.
                Assert.True(aoe.OnHit(stalk, crop.transform.position));
                Assert.Equal(90f, health.m_health);
            }
            finally
            {
                // crop is still null if setup throws before it is created, hence the check before
                // destroying.
                foreach (GameObject gameObject in new[] { world, boar, crop }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
