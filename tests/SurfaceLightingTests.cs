/*
 * Checks that a fire built as a piece gets a SurfaceLighting component, stays lit without using a
 * slot in LightLod's light limit, and fades with camera distance. Fire positions a fireplace on
 * the x axis, adds an optional Piece, a ZNetView and a child Light with LightLod and LightFlicker,
 * then calls Fireplace.Start by hand. The camera starts at the origin, with the built fire 10 m
 * away and the wild fire 20 m away. The light limit and ZDOMan are saved first and restored in the
 * finally block.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SurfaceLightingTests
    {
        [Fact]
        public void ABuiltFireFadesWithCameraDistanceAndTakesNoPlaceInTheLightLimit()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            // The limit is a static shared by all lights, so it is saved and put back in finally.
            int limit = LightLod.m_lightLimit;
            GameObject eye = new GameObject("LightingCamera"), built = new GameObject("piece_firepit"), wild = new GameObject("fire_pit_haldor");
            try
            {
                new ZDOMan(64);
                eye.AddComponent<Camera>();
                Light Fire(GameObject fire, float x, bool piece)
                {
                    fire.transform.position = new Vector3(x, 0f, 0f);
                    // The Piece component is the one difference between the two fires, and the
                    // built fire alone gets SurfaceLighting.
                    if (piece) fire.AddComponent<Piece>();
                    fire.AddComponent<ZNetView>();
                    GameObject glow = new GameObject("Light");
                    glow.transform.SetParent(fire.transform);
                    glow.transform.position = fire.transform.position;
                    Light light = glow.AddComponent<Light>();
                    glow.AddComponent<LightLod>();
                    glow.AddComponent<LightFlicker>();
                    // Start is called by hand because no frame has run to call it.
                    fire.AddComponent<Fireplace>().Start();
                    return light;
                }
                Light own = Fire(built, 10f, true), other = Fire(wild, 20f, false);
                Assert.NotNull(own.GetComponent<SurfaceLighting>());
                Assert.Null(other.GetComponent<SurfaceLighting>());
                // With room for one light, the built fire takes none of it: the wild fire behind it stays lit.
                LightLod.m_lightLimit = 1;
                LightLod.UpdateLights(1f);
                // Two steps of over a second each give the lights' timed updates a chance to run.
                Frames.Step(1.1f);
                Frames.Step(1.1f);
                Assert.True(other.enabled);
                // At 10 m the built fire burns at full intensity 1.
                Assert.Equal((true, 1f), (own.enabled, own.intensity));
                // 200 m away the built fire shines at half strength, flicker included; at 300 m it is off.
                eye.transform.position = new Vector3(-190f, 0f, 0f);
                LightLod.UpdateLights(0.1f);
                Assert.Equal(0.5f, own.intensity, 3);
                // CustomUpdate is private, so it is invoked through Traverse to apply one flicker
                // to both lights.
                foreach (Light light in new[] { own, other }) Traverse.Create(light.GetComponent<LightFlicker>()).Method("CustomUpdate").GetValue();
                // After the flicker the built fire keeps half of the intensity the wild fire
                // flickers to.
                Assert.Equal(other.intensity * 0.5f, own.intensity, 3);
                // At x = -290 the built fire is 300 m away.
                eye.transform.position = new Vector3(-290f, 0f, 0f);
                LightLod.UpdateLights(0.1f);
                Assert.False(own.enabled);
            }
            finally
            {
                foreach (GameObject gone in new[] { eye, built, wild }) Object.Destroy(gone);
                LightLod.m_lightLimit = limit;
                ZDOMan.instance = objects;
            }
        }
    }
}
