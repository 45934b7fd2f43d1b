/*
 * Wraps EpicLoot's character-drop and ragdoll loot postfixes with hook methods found by name among
 * the owner type's non-public static methods. BeginDeath and EndDeath bracket the character-drop
 * postfix, while BeginCorpse and EndDeath bracket the ragdoll loot postfix. RememberCorpse is
 * attached only when the owner defines it, and any other missing hook throws
 * MissingMethodException.
 */
using System;
using System.Reflection;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

// Scope EpicLoot's character-drop and ragdoll loot patches with the owner's death and corpse hooks.
internal static class CreatureLootScope
{
    internal static void Patch(Harmony harmony, Type owner)
    {
        // Turns a required hook name into a HarmonyMethod, throwing when the owner lacks it.
        HarmonyMethod Hook(string name) =>
            new(Method(owner, name) ?? throw new MissingMethodException(owner.Name, name));

        harmony.Patch(AccessTools.Method(typeof(CharacterDrop_OnDeath_Patch), nameof(CharacterDrop_OnDeath_Patch.Postfix)),
            prefix: Hook("BeginDeath"), finalizer: Hook("EndDeath"));
        if (Method(owner, "RememberCorpse") is not null)
            harmony.Patch(AccessTools.Method(typeof(Ragdoll_Setup_Patch), nameof(Ragdoll_Setup_Patch.Postfix)), postfix: Hook("RememberCorpse"));
        harmony.Patch(AccessTools.Method(typeof(Ragdoll_SpawnLoot_Patch), nameof(Ragdoll_SpawnLoot_Patch.Postfix)),
            prefix: Hook("BeginCorpse"), finalizer: Hook("EndDeath"));
    }

    private static MethodInfo? Method(Type owner, string name) =>
        owner.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
}
