/*
 * Checks that AudioMan.RegisterLoopingSound ignores a second registration of the same sound,
 * keeping one entry per sound in registration order; the private m_loopingSfx list is read through
 * Traverse.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class LoopingSoundLimitTests
    {
        [Fact]
        public void ALoopingSoundIsRegisteredOnce()
        {
            _ = StartedPlugin.Plugin;
            GameObject audio = new GameObject("Audio"), wind = new GameObject("Wind"), rain = new GameObject("Rain");
            try
            {
                AudioMan manager = audio.AddComponent<AudioMan>();
                ZSFX windSound = wind.AddComponent<ZSFX>(), rainSound = rain.AddComponent<ZSFX>();
                manager.RegisterLoopingSound(windSound);
                // Registering wind twice must still leave a single wind entry ahead of rain.
                manager.RegisterLoopingSound(windSound);
                manager.RegisterLoopingSound(rainSound);
                Assert.Equal(new[] { windSound, rainSound }, Traverse.Create(manager).Field<List<ZSFX>>("m_loopingSfx").Value);
            }
            finally
            {
                foreach (GameObject each in new[] { audio, wind, rain }) Object.Destroy(each);
            }
        }
    }
}
