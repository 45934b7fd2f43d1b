/*
 * Checks that the ashlandsocean tutorial is held back until the local player has been in Ashlands
 * water. The world generator is replaced by one whose m_biome is AshLands, and FixedUpdate runs
 * with the liquid level first unset, then raised.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PersonalBoilingWatersTests
    {
        [Fact]
        public void AshlandsOceanTutorialWaitsForThePlayersOwnEncounter()
        {
            _ = StartedPlugin.Plugin;
            (WorldGenerator generator, Player local) = (WorldGenerator.instance, Player.m_localPlayer);
            GameObject body = new GameObject("OceanPlayer");
            try
            {
                WorldGenerator.instance = new WorldGenerator { m_biome = Heightmap.Biome.AshLands };
                Player player = Player.m_localPlayer = body.AddComponent<Player>();
                // On the shore the warning stays hidden.
                player.FixedUpdate();
                player.ShowTutorial("ashlandsocean");
                Assert.False(player.HaveSeenTutorial("ashlandsocean"));
                // Other tutorials show as before.
                player.ShowTutorial("ashlands");
                Assert.True(player.HaveSeenTutorial("ashlands"));
                // Once in the Ashlands water, it shows.
                player.m_liquidLevel = 1f;
                player.FixedUpdate();
                // The level is lowered again before the tutorial call, so what lets it show is the
                // earlier FixedUpdate in the water, not being in water at that moment.
                player.m_liquidLevel = -10000f;
                player.ShowTutorial("ashlandsocean");
                Assert.True(player.HaveSeenTutorial("ashlandsocean"));
            }
            finally
            {
                Object.Destroy(body);
                (WorldGenerator.instance, Player.m_localPlayer) = (generator, local);
            }
        }
    }
}
