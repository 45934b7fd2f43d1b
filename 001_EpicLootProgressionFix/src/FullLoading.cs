/*
 * Keeps the simulation distance on fixed presets: dedicated servers always use Required, and
 * clients use their graphics setting. Patches on ZNet supply that desired distance and normalize
 * what is applied. They also refresh creature ownership publication afterwards, start the server
 * handshake after ZNet.Start, and normalize values clients send to the server.
 */
using System;
using HarmonyLib;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class FullLoading
{
    internal static SimulationDistance Required =>
        SimulationPresets.Distance(4);
    internal static SimulationDistance DesiredDistance
    {
        get
        {
            var instance = ZNet.instance;
            if (instance != null && instance.IsDedicated())
                return Required;
            // Clients pass their graphics setting, or 4 when no manager exists, through Distance
            // and AfterProjectiles.
            return SimulationPresets.AfterProjectiles(SimulationPresets.Distance(
                GraphicsSettingsManager.Instance == null
                    ? 4
                    : GraphicsSettingsManager.Instance.CurrentPlayerSettingsRaw.m_simulationDistance));
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetDesiredSimulationDistance))]
    private static class Desired
    {
        /// <summary>
        /// Skips the native method and always returns DesiredDistance.
        /// </summary>
        private static bool Prefix(ref SimulationDistance __result)
        {
            __result = DesiredDistance;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ApplySimulationDistance))]
    private static class Applied
    {
        /// <summary>
        /// Dedicated servers always apply Required; others apply the normalized requested value.
        /// </summary>
        private static void Prefix(ZNet __instance, ref SimulationDistance simulationDistance) =>
            simulationDistance = __instance.IsDedicated()
                ? Required : SimulationPresets.Normalize(simulationDistance);

        private static void Postfix() => CreatureOwnership.RefreshPublication();
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
    private static class Started
    {
        private static void Postfix(ZNet __instance) =>
            __instance.SimulationDistanceServerHandshake();
    }

    [HarmonyPatch(typeof(ZNet), "RPC_RequestValidSimulationDistance")]
    private static class Requested
    {
        /// <summary>
        /// On the server, the incoming package is replaced with the normalized value before the
        /// native handler reads it. SetPos(0) rewinds it so reading starts at the beginning.
        /// </summary>
        private static void Prefix(ZNet __instance, ref ZPackage pkg)
        {
            if (!__instance.IsServer())
                return;
            var value = SimulationPresets.Normalize(SimulationDistance.Deserialize(ref pkg));
            pkg = new ZPackage();
            value.Serialize(ref pkg);
            pkg.SetPos(0);
        }
    }
}
