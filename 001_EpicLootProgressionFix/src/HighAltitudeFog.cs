/*
 * A postfix on EnvMan.SetEnv, installed only when a graphics device exists. Each call takes the
 * lower height above ground of camera and player, maps it to a target from 0 to 1, and eases
 * Clearing toward that target. It then moves RenderSettings.fogDensity toward the clear weather's
 * density, blended with the same day, night, morning and evening weights. Height and Clearing are
 * readable from outside.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EpicLootProgressionFix;

// Thins the fog toward the clear weather's density while the camera and the
// player are high above the ground or the sea.
internal static class HighAltitudeFog
{
    // Fog holds near the ground and in interiors.
    internal const float ClearFrom = 40f;
    /// <summary>
    /// InverseLerp maps 40 m to 0 and 200 m to 1, so 120 m gives 0.5.
    /// </summary>
    internal const float ClearAt = 200f;
    private const float Interval = 0.25f;
    private const float FadeSeconds = 1f;
    /// <summary>
    /// Positions above 3000 count as height 0.
    /// </summary>
    private const float Interior = 3000f;

    // The cleared density is taken from the clear weather.
    private static readonly Func<EnvMan, string, EnvSetup> weatherNamed =
        AccessTools.MethodDelegate<Func<EnvMan, string, EnvSetup>>(
            AccessTools.Method(typeof(EnvMan), "GetEnv", [typeof(string)]));

    private static EnvMan clearOwner;
    private static EnvSetup clear;
    private static float nextCheck;
    private static float lastTime;
    private static float target;

    internal static float Height { get; private set; }
    internal static float Clearing { get; private set; }

    internal static void Initialize(IntegrationPatches patches)
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
        {
            return;
        }

        patches.Patch(AccessTools.Method(typeof(EnvMan), "SetEnv"),
            postfix: new HarmonyMethod(typeof(HighAltitudeFog), nameof(Thin)));
    }

    private static void Thin(
        EnvMan __instance,
        float dayInt,
        float nightInt,
        float morningInt,
        float eveningInt)
    {
        Camera camera = Utils.GetMainCamera();
        if (!camera)
        {
            return;
        }

        // The frame delta, capped at one second.
        float now = Time.time;
        // The clamp stops a negative delta and caps a long pause at one second.
        float dt = Mathf.Clamp(now - lastTime, 0f, 1f);
        lastTime = now;

        // The height is read every Interval rather than every frame, and the
        // change is eased over FadeSeconds.
        float time = Time.time;
        // The second test reschedules when time has gone back by more than an Interval.
        if (time >= nextCheck || time < nextCheck - Interval)
        {
            nextCheck = time + Interval;

            Player player = Player.m_localPlayer;
            Height = HeightAboveGround(camera.transform.position);
            if (player)
            {
                // Whichever is lower.
                Height = Mathf.Min(Height, HeightAboveGround(player.transform.position));
            }

            target = Mathf.InverseLerp(ClearFrom, ClearAt, Height);
        }

        // Moves at most dt per call, so a full swing from 0 to 1 takes one second.
        Clearing = Mathf.MoveTowards(Clearing, target, dt / FadeSeconds);
        // At zero clearing the game's fog is left unchanged.
        if (Clearing <= 0f)
        {
            return;
        }

        // GetEnv searches on every call, so the clear setup is kept until the
        // EnvMan changes.
        if (clearOwner != __instance)
        {
            clearOwner = __instance;
            clear = weatherNamed(__instance, "Clear");
        }

        if (clear == null)
        {
            return;
        }

        // Weighted like the game's blend; with dayInt 1 and the rest 0, this is the clear day
        // density.
        float cleared = clear.m_fogDensityDay * dayInt + clear.m_fogDensityNight * nightInt
            + clear.m_fogDensityMorning * morningInt + clear.m_fogDensityEvening * eveningInt;
        float current = RenderSettings.fogDensity;

        // The fog is only ever thinned, never thickened.
        if (cleared < current)
        {
            // For example, current 0.02, cleared 0.005 and Clearing 0.5 give 0.0125.
            float eased = Mathf.Lerp(current, cleared, Clearing);
            RenderSettings.fogDensity = eased;
        }
    }

    private static float HeightAboveGround(Vector3 position)
    {
        // Interiors are placed far above the world.
        if (position.y > Interior || !ZoneSystem.instance)
        {
            return 0f;
        }

        if (ZoneSystem.instance.GetSolidHeight(position, out float ground) is false)
        {
            // If no solid height is found, the generated terrain height is used, or the position's
            // own height, which gives 0.
            ground = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetHeight(position.x, position.z)
                : position.y;
        }

        // Measured from whatever is higher, the ground or the sea surface.
        return Mathf.Max(0f, position.y - Mathf.Max(ground, ZoneSystem.instance.m_waterLevel));
    }
}
