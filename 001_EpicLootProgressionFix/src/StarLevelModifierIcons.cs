/*
 * When StarLevelSystem is loaded, swaps the star visual of its EitrDrain creature modifier by
 * reflection: it fetches the modifier from the static ModifierDefinitions dictionary, writes a new
 * visual name and reruns the modifier's loader.
 */
using System;
using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class StarLevelModifierIcons
{
    internal static void Initialize(ManualLogSource logger)
    {
        if (!StarLevelSystem.Installed) return;
        Assembly assembly = StarLevelSystem.Assembly;
        Type modifiers = assembly.GetType("StarLevelSystem.Data.CreatureModifiersData");
        object modifier = ((IDictionary)AccessTools.Field(modifiers, "ModifierDefinitions").GetValue(null))["EitrDrain"];
        PropertyInfo icon = AccessTools.Property(modifier.GetType(), "StarVisual");
        MethodInfo load = AccessTools.Method(modifier.GetType(), "LoadAndSetGameObjects");
        // Throws instead of patching partway if the property is absent, read-only or not a string,
        // or if the loader is missing.
        if (icon?.PropertyType != typeof(string) || !icon.CanWrite || load is null)
            throw new InvalidOperationException("StarLevelSystem's modifier icon loading changed.");
        icon.SetValue(modifier, "eitreater");
        load.Invoke(modifier, null);
        logger.LogInfo("Eitr-draining creatures use StarLevelSystem's bundled Eitr icon.");
    }
}
