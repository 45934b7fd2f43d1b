/*
 * Supplies a component lookup that returns nothing for an inactive root and drops components on
 * the root itself. It then routes location spawning and dungeon room placement through it.
 * ActiveChildren does the single lookup and EnabledChildren filters its result in place. The
 * transpiler redirects the game's generic helper calls to EnabledChildren, and a prefix replaces
 * RandomSpawn preparation with the active-only lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class PrefabComponentQueries
{
    /// <summary>
    /// An inactive root gives an empty array; otherwise this is the default
    /// GetComponentsInChildren, which leaves out inactive children.
    /// </summary>
    internal static T[] ActiveChildren<T>(GameObject root) where T : Component =>
        root.activeSelf ? root.GetComponentsInChildren<T>() : Array.Empty<T>();

    internal static T[] EnabledChildren<T>(GameObject root) where T : Component
    {
        // Components on root are dropped by compacting the array in place, keeping order; for
        // example, 5 found with 1 on root gives a 4-element array.
        var components = ActiveChildren<T>(root);
        var count = 0;
        foreach (var component in components)
        {
            if (component.gameObject != root)
            {
                components[count++] = component;
            }
        }

        if (count != components.Length)
        {
            Array.Resize(ref components, count);
        }

        return components;
    }

    [HarmonyPatch]
    private static class LocationAndRoom
    {
        /// <summary>
        /// Location spawning and the five-argument room placement overload share the same
        /// transpiler.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<MethodBase>
            TargetMethods()
        {
            yield return AccessTools.Method(typeof(ZoneSystem),
                nameof(ZoneSystem.SpawnLocation));
            yield return AccessTools.Method(typeof(DungeonGenerator),
                "PlaceRoom", new[]
                {
                    typeof(DungeonDB.RoomData),
                    typeof(Vector3),
                    typeof(Quaternion),
                    typeof(RoomConnection),
                    typeof(ZoneSystem.SpawnMode)
                });
        }

        private static System.Collections.Generic.IEnumerable<CodeInstruction>
            Transpiler(
                System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var matches = 0;
            foreach (var instruction in code)
            {
                if (instruction.operand is MethodInfo method &&
                    method.DeclaringType == typeof(Utils) &&
                    method.Name == "GetEnabledComponentsInChildren" &&
                    method.IsGenericMethod)
                {
                    // The replacement keeps the original type argument, so each call site still
                    // asks for the same component type.
                    instruction.operand = AccessTools.Method(
                            typeof(PrefabComponentQueries), "EnabledChildren")
                        .MakeGenericMethod(method.GetGenericArguments());
                    matches++;
                }
            }

            // The transpiler runs once per patched method, and each must contain exactly three
            // such calls or patching fails.
            if (matches != 3)
            {
                throw new InvalidOperationException("The game's location or room " +
                                                    "component queries changed.");
            }

            return code;
        }
    }

    [HarmonyPatch(typeof(RandomSpawn), "Prepare")]
    private static class RandomSpawnPreparation
    {
        private static bool Prefix(RandomSpawn __instance, ref ZNetView ___m_nview,
            ref List<ZNetView> ___m_childNetViews)
        {
            // Returning false skips the game's Prepare, so only these two fields are set.
            ___m_nview = __instance.GetComponent<ZNetView>();
            // The active-only lookup also includes a ZNetView on the root object itself.
            ___m_childNetViews =
                new List<ZNetView>(ActiveChildren<ZNetView>(__instance.gameObject));
            return false;
        }
    }
}
