/*
 * Speeds up wind transitions while the local ship's wind control is active, by scaling the frame
 * time EnvMan.UpdateWindTransition receives: at Speed 5, a 0.02 s frame counts as 0.1 s.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class ModerWindShift
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(EnvMan), "UpdateWindTransition"), new HarmonyMethod(typeof(ModerWindShift), nameof(Faster)));
    }

    private static void Faster(ref float dt)
    {
        Ship ship = Ship.GetLocalShip();
        if (ship && ship.IsWindControllActive()) dt *= Speed;
    }

    private const float Speed = 5f;
}
