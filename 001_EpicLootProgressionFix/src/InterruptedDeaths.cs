/*
 * A Harmony finalizer on Character.OnDeath runs whether the method finished or threw, and destroys
 * the character through the network scene when it is still dead, at zero health, and owned here.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Removes a dead character whose death handling stopped before the world
/// destroyed it, so it does not linger at zero health.
///
/// The finalizer only observes Character.OnDeath: it passes any exception on
/// unchanged, and only the owner of the character's network view removes it.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class InterruptedDeaths
{
    private static Exception Finalizer(Character __instance, Exception __exception)
    {
        var view = __instance ? GameFields.CharacterView(__instance) : null;
        // A living character or one with health above zero is left alone, and so is one this side
        // does not own.
        if (!view || !view.IsValid() || !view.IsOwner() ||
            !__instance.IsDead() || __instance.GetHealth() > 0f)
            return __exception;

        Debug.LogWarning(
            $"[EpicLoot Progression Fix] Removed {Utils.GetPrefabName(__instance.gameObject)} " +
            $"at {__instance.transform.position}: its death stopped before it left the world" +
            (__exception == null ? "." :
                $" ({__exception.GetType().Name}: {__exception.Message}).")
        );
        ZNetScene.instance.Destroy(__instance.gameObject);
        return __exception;
    }
}
