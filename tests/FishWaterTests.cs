/*
 * Checks that a fish keeps its wave bob only in water that follows the global wind. Two fish are
 * started off-scene, one in each water volume. After one simulated step, each fish's wave amount
 * and height change must match its volume's wind flag. The still pond has that flag cleared before
 * the first frame, so the same loop asserts both outcomes.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FishWaterTests
    {
        [Fact]
        public void FishInStillWaterKeepsItsHeightWhileSeaFishRideTheWaves()
        {
            // Reading the plugin property makes sure the plugin, with its patches, is started
            // before any game object is made.
            _ = StartedPlugin.Plugin;
            GameObject pond = new GameObject("FishPond"), sea = new GameObject("FishSea");
            GameObject[] fishes = new GameObject[2];
            try
            {
                WaterVolume still = pond.AddComponent<WaterVolume>(), waves = sea.AddComponent<WaterVolume>();
                still.m_useGlobalWind = false;
                Frames.Step(1f);
                int index = 0;
                foreach (WaterVolume water in new[] { still, waves })
                {
                    GameObject body = fishes[index++] = new GameObject("FishBody");
                    // The body stays inactive so adding Fish runs none of Unity's own Awake or
                    // Start; Start is called by hand once the water and wave values are set.
                    body.SetActive(false);
                    body.transform.position = new Vector3(5f, 20f, 0f);
                    Fish fish = body.AddComponent<Fish>();
                    (fish.m_waterVolume, fish.m_waterWave, fish.m_lastWave) = (water, 0.4f, 0.4f);
                    fish.Start();
                    Frames.Step(0.5f);
                    fish.CustomFixedUpdate(0.02f);
                    bool wind = water.m_useGlobalWind;
                    // With wind on, the wave stays nonzero and the body leaves its height of 20;
                    // with wind off, both must stay as set.
                    Assert.Equal(wind, fish.m_waterWave != 0f);
                    Assert.Equal(wind, body.transform.position.y != 20f);
                }
            }
            finally
            {
                // A fishes slot may still be null if the loop stopped early; the Unity boolean
                // check skips it.
                foreach (GameObject gone in new[] { pond, sea, fishes[0], fishes[1] })
                    if (gone) Object.Destroy(gone);
            }
        }
    }
}
