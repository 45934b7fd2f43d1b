using System.Linq;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TameMatingRangeTests
    {
        private static GameObject Wolf(string name, Vector3 position)
        {
            GameObject body = new GameObject(name);
            body.transform.position = position;
            Character wolf = body.AddComponent<Character>();
            (wolf.m_name, wolf.m_tamed) = (name, true);
            body.AddComponent<Tameable>();
            body.AddComponent<Procreation>();
            return body;
        }

        private static int Count(string name) => Character.GetAllCharacters().Count(character => character.m_name == name);

        [Fact]
        public void TameCreaturesFindPartnersTwiceAsFarOnce()
        {
            // Reading the plugin forces it to start, so the Awake patch sets the range.
            _ = StartedPlugin.Plugin;
            (ZoneSystem zones, WorldGenerator generator) = (ZoneSystem.instance, WorldGenerator.instance);
            GameObject world = new GameObject("MatingWorld");
            ZoneSystem.instance = world.AddComponent<ZoneSystem>();
            WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.Meadows };
            GameObject mother = Wolf("MatingWolf", Vector3.zero), father = Wolf("MatingWolf", new Vector3(5f, 0f, 0f));
            GameObject loner = Wolf("LoneWolf", new Vector3(100f, 0f, 0f)), stranger = Wolf("LoneWolf", new Vector3(107f, 0f, 0f));
            try
            {
                Procreation breeding = mother.GetComponent<Procreation>();
                breeding.Awake();
                // With a 6 m range the father at 5 m is inside it and the stranger at 7 m is
                // outside.
                Assert.Equal(6f, breeding.m_partnerCheckRange);
                breeding.Procreate();
                // Mother, father and one offspring make 3.
                Assert.Equal(3, Count("MatingWolf"));
                loner.GetComponent<Procreation>().Procreate();
                // No partner in range, so the count stays at 2.
                Assert.Equal(2, Count("LoneWolf"));
            }
            finally
            {
                (ZoneSystem.instance, WorldGenerator.instance) = (zones, generator);
                Object.Destroy(world);
                // Offspring share the name, so they are found and destroyed too; ToList takes a
                // snapshot before anything is destroyed.
                foreach (Character each in Character.GetAllCharacters().Where(character => character.m_name is "MatingWolf" or "LoneWolf").ToList())
                    Object.Destroy(each.gameObject);
            }
        }
    }
}
