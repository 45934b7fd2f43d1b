/*
 * Keeps the faction and name of special enemies across reloads and passes them to the offspring
 * spawned when such an enemy splits. Initialize finds the other assembly's types by full name,
 * throws if any target is missing, and installs four patches. The spawner's faction store goes
 * through SetFaction, which also saves the faction to the ZDO, and an Awake postfix restores it. A
 * death prefix records the dying parent's identity in dying. The split coroutine is wrapped so
 * that inherited holds that identity only while each step runs, which is when the children's Awake
 * applies it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class NemesisFactions
{
    /// <summary>
    /// A stable hash gives the same ZDO key in every session.
    /// </summary>
    private static readonly int Saved =
        "EpicLootProgressionFix.Faction".GetStableHashCode();

    private static string nameKey;

    private static (Character.Faction faction, string name)? dying;
    private static (Character.Faction faction, string name)? inherited;

    internal static void Initialize(IntegrationPatches harmony)
    {
        // Single throws when no type, or more than one, has the name.
        System.Type Named(string name) => StarLevelSystem.Assembly.GetTypes()
            .Single(type => type.FullName == name);

        if (!StarLevelSystem.Installed)
        {
            return;
        }

        nameKey = AccessTools.Field(
                Named("StarLevelSystem.common.DataObjects"), "SLS_NAME")
            ?.GetValue(null) as string;
        MethodInfo spawn = AccessTools.Method(
            Named("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnControl"),
            "SpawnNemesisSpawn");
        System.Type splitter = Named("StarLevelSystem.Modifiers.Splitter+CharacterOnDeath");
        MethodInfo dies = AccessTools.Method(splitter, "Prefix");
        MethodInfo splits = AccessTools.Method(splitter, "SpawnSplitsAsync");
        if (nameKey is null || spawn is null || dies is null || splits is null)
        {
            throw new System.InvalidOperationException(
                "StarLevelSystem's Nemesis spawning or splitting changed.");
        }

        System.Type self = typeof(NemesisFactions);
        harmony.Patch(spawn,
            transpiler: new(self, nameof(SaveSpawnFaction)));
        harmony.Patch(
            AccessTools.Method(typeof(Character), nameof(Character.Awake)),
            postfix: new(self, nameof(Restore)));
        harmony.Patch(dies,
            prefix: new(self, nameof(DeathStarts)),
            finalizer: new(self, nameof(DeathEnds)));
        harmony.Patch(splits,
            postfix: new(self, nameof(CarryIdentity)));
    }

    private static IEnumerable<CodeInstruction> SaveSpawnFaction(
        IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo faction = AccessTools.Field(typeof(Character), nameof(Character.m_faction));
        int matches = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            // Replaces the stfld with a call to SetFaction(Character, Faction). It takes the same
            // two stack values in the same order, and the moved labels keep branches to the store
            // landing on the call.
            if (instruction.StoresField(faction))
            {
                yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(NemesisFactions), nameof(SetFaction)))
                    .MoveLabelsFrom(instruction);
                matches++;
            }
            else
            {
                yield return instruction;
            }
        }

        // The check runs only once Harmony has read the whole sequence. It throws unless exactly
        // one store was replaced.
        if (matches != 1)
        {
            throw new System.InvalidOperationException(
                "StarLevelSystem's Nemesis faction assignment changed.");
        }
    }

    private static void SetFaction(Character character, Character.Faction faction)
    {
        character.m_faction = faction;
        var view = character.GetComponent<ZNetView>()?.GetZDO();
        // Only the owner writes the ZDO, and m_faction is set either way.
        if (view is not null && view.IsOwner())
        {
            view.Set(Saved, (int)faction);
        }
    }

    private static void Restore(Character __instance)
    {
        var view = __instance.GetComponent<ZNetView>()?.GetZDO();
        if (view is null)
        {
            return;
        }

        // Inside a wrapped split step, the child takes the parent's faction and, if it is
        // non-empty, the parent's name. The return skips the saved-faction restore.
        if (inherited is { } identity && identity.name is not null && view.IsOwner())
        {
            if (__instance.m_faction != identity.faction)
            {
                SetFaction(__instance, identity.faction);
            }

            if (!string.IsNullOrEmpty(identity.name))
            {
                view.Set(nameKey, identity.name);
            }
            return;
        }

        // The -1 default means nothing was saved, so the prefab's faction stays.
        int saved = view.GetInt(Saved, -1);
        if (saved >= 0)
        {
            __instance.m_faction = (Character.Faction)saved;
        }
    }

    private static void DeathStarts(Character __0)
    {
        var view = __0 ? __0.GetComponent<ZNetView>()?.GetZDO() : null;
        // The name defaults to "", so any parent with a ZDO gives a non-null name, which is what
        // CarryIdentity requires.
        dying = view is null ? null : (__0.m_faction, view.GetString(nameKey, ""));
    }

    private static System.Exception DeathEnds(System.Exception __exception)
    {
        // Runs even when the prefix throws, and returns the exception unchanged so it still
        // propagates.
        dying = null;
        return __exception;
    }

    private static void CarryIdentity(ref IEnumerator __result)
    {
        // dying is set only while the splitter prefix runs, so the coroutine is wrapped only when
        // it is created during that call.
        if (dying is { } identity && identity.name is not null)
        {
            __result = Inherit(__result, identity);
        }
    }

    private static IEnumerator Inherit(
        IEnumerator spawning, (Character.Faction faction, string name) identity)
    {
        while (true)
        {
            (Character.Faction faction, string name)? held = inherited;
            // The previous value is restored after every step, even on exceptions, so nested
            // splits work and code running between steps never sees the identity.
            inherited = identity;
            bool next;
            try
            {
                next = spawning.MoveNext();
            }
            finally
            {
                inherited = held;
            }

            if (!next)
            {
                yield break;
            }

            // Yielded values pass through unchanged, so the coroutine's scheduling is not altered.
            yield return spawning.Current;
        }
    }
}
