using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class InterruptedDeathsTests
    {
        [Fact]
        public void AnOwnedCharacterLeftDeadIsRemoved()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects) = (ZNet.instance, ZNetScene.instance, ZDOMan.instance);
            GameObject world = new GameObject("DeathWorld");
            Character dead = null, wounded = null, foreign = null;
            try
            {
                new ZDOMan(64);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                Character Spawn(string name, float health)
                {
                    Character character = new GameObject(name, typeof(ZNetView)).AddComponent<Character>();
                    (character.m_nview, character.m_health) = (character.GetComponent<ZNetView>(), health);
                    return character;
                }
                (dead, wounded, foreign) = (Spawn("Boar", 0f), Spawn("Neck", 5f), Spawn("Deer", 0f));
                foreign.m_nview.GetZDO().SetOwner(77L);
                dead.OnDeath();
                wounded.OnDeath();
                foreign.OnDeath();
                Assert.True(dead == null);
                Assert.True(wounded != null && foreign != null);
            }
            finally
            {
                foreach (Character character in new[] { dead, wounded, foreign })
                    if (character) Object.Destroy(character.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance) = (net, scene, objects);
            }
        }
    }
}
