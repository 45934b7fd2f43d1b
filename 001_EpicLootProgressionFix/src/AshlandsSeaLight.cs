/*
 * Every 0.25 seconds after each environment update, it measures the red of the sun light that
 * reaches downward plus the red of the ambient light, and turns any shortfall below 1.07 into a
 * brightness factor between 1 and 5. That factor is written into the five Ashlands colour
 * properties of each water volume's surface material and of a distant water material found by
 * searching loaded materials. The baselines are keyed by material name, the last factor written is
 * kept per material, and non-water materials are remembered so they are never examined again.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EpicLootProgressionFix;

// Brightens the Ashlands water colours when the red of the sun and ambient light falls below a clear
// level. Each material's native colours are recorded once and the record is scaled, so repeated
// writes never compound.
internal static class AshlandsSeaLight
{
    private const float ClearLight = 1.07f;
    private const float Gain = 4.5f;
    private const float Strongest = 5f;
    private const float Step = 0.05f;
    private const float Interval = 0.25f;
    private const float SearchInterval = 10f;
    private static readonly int[] Colours =
    {
        Shader.PropertyToID("_AshlandsColorTop"), Shader.PropertyToID("_AshlandsColorBottom"),
        Shader.PropertyToID("_AshlandsColorBottomShallow"), Shader.PropertyToID("_AshlandsSurfaceColor"),
        Shader.PropertyToID("_AshlandsFoamColor")
    };
    private static readonly int SunColour = Shader.PropertyToID("_SunColor");
    private static readonly int Distant = Shader.PropertyToID("_IsLod");
    /// <summary>
    /// Names have the instance suffix stripped, so a material and its runtime copies share one
    /// baseline.
    /// </summary>
    private static readonly Dictionary<string, Color[]> native = new();
    private static readonly Dictionary<UnityEngine.Material, float> written = new();
    /// <summary>
    /// Materials that failed the water test, skipped on every later write.
    /// </summary>
    private static readonly HashSet<UnityEngine.Material> other = new();
    private static UnityEngine.Material distant;
    private static float nextCheck;
    private static float nextSearch;

    internal static float Light { get; private set; }
    internal static float Strength { get; private set; } = 1f;

    internal static void Initialize(IntegrationPatches patches)
    {
        // With no graphics device there is nothing to render, so the patch is never installed.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        patches.Patch(AccessTools.Method(typeof(EnvMan), nameof(EnvMan.SetEnv)),
            postfix: new HarmonyMethod(typeof(AshlandsSeaLight), nameof(Follow)));
    }

    private static void Follow(EnvMan __instance)
    {
        if (Time.time < nextCheck) return;
        nextCheck = Time.time + Interval;
        // Negating the sun direction's y makes a downward-shining sun positive; a sun below the
        // horizon adds nothing.
        Light = Shader.GetGlobalColor(SunColour).r * Mathf.Max(0f, -__instance.GetSunDirection().y) +
            RenderSettings.ambientLight.r;
        // Example: Light 0.5 gives 1 + 4.5 × 0.57 = 3.565, which rounds to 71 steps, so 3.55. Any
        // Light of 1.07 or more gives 1, and below about 0.18 the factor is held at 5. Rounding to
        // steps of 0.05 keeps small flickers from forcing a rewrite.
        Strength = Mathf.Round(Mathf.Clamp(1f + Gain * (ClearLight - Light), 1f, Strongest) / Step) * Step;

        // Water volumes usually share one surface material; write each run of it once.
        UnityEngine.Material previous = null;
        foreach (var volume in WaterVolume.Instances)
        {
            if (!volume.m_waterSurface) continue;
            var material = volume.m_waterSurface.sharedMaterial;
            // Only back-to-back repeats are skipped here; a material that reappears later is
            // stopped by the strength check in Write.
            if (!ReferenceEquals(material, previous))
            {
                previous = material;
                Write(material);
            }
        }

        // The distant water material is not reachable from a volume; look for it now and then.
        if (!distant && Time.time >= nextSearch)
        {
            nextSearch = Time.time + SearchInterval;
            foreach (var material in Resources.FindObjectsOfTypeAll<UnityEngine.Material>())
            {
                // If several materials match, the last one found is kept.
                if (material.shader && material.shader.name == "Custom/Water" && material.GetFloat(Distant) > 0.5f)
                    distant = material;
            }
            // Pruning only happens on a search pass, so it runs while the distant material is
            // missing.
            if (written.Count > 1024) Forget();
        }
        Write(distant);
    }

    private static void Write(UnityEngine.Material material)
    {
        if (!material || other.Contains(material)) return;
        // A material already holding this strength is left alone.
        if (written.TryGetValue(material, out var current) && current == Strength) return;
        var name = material.name.Replace(" (Instance)", "");
        if (!native.TryGetValue(name, out var baseline))
        {
            // A white top colour is taken to mean the material has no Ashlands colours of its own,
            // so it joins the skip set.
            if (!material.shader || material.shader.name != "Custom/Water" ||
                material.GetColor(Colours[0]) == Color.white) { other.Add(material); return; }
            native[name] = baseline = new Color[Colours.Length];
            for (var i = 0; i < Colours.Length; i++) baseline[i] = material.GetColor(Colours[i]);
        }
        for (var i = 0; i < Colours.Length; i++)
        {
            var colour = baseline[i];
            // Scaling the stored baseline rather than the current colour keeps repeated writes
            // from multiplying; alpha stays unchanged.
            material.SetColor(Colours[i], new Color(colour.r * Strength, colour.g * Strength,
                colour.b * Strength, colour.a));
        }
        written[material] = Strength;
    }

    // Drops destroyed materials from the caches.
    private static void Forget()
    {
        // Keys are gathered first because removing entries while enumerating the dictionary would
        // throw.
        var destroyed = new List<UnityEngine.Material>();
        foreach (var material in written.Keys)
            if (!material) destroyed.Add(material);
        foreach (var material in destroyed) written.Remove(material);
        other.RemoveWhere(material => !material);
    }
}
