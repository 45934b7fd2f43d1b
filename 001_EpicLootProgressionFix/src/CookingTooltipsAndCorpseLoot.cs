/*
 * Rewrites other add-ons' cooking-tooltip code at runtime so the slot time they show comes from
 * CookingProgress.Displayed, and makes a corpse spawn its pending loot before it is removed.
 * CookingTooltips and FedoHudCooking each look up an optional plugin, return quietly if it is
 * absent, and throw if the target method or its IL no longer matches what the transpiler expects.
 * On the owning client, the Ragdoll prefix spawns any loot still recorded just before DestroyNow
 * runs. The SpawnLoot finalizer then zeroes the stored loot fields, so a later DestroyNow finds
 * nothing left to spawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Detailed cooking tooltips should read the projected time of each cooking slot.
[HarmonyPatch]
internal static class CookingTooltips
{
    /// <summary>
    /// A missing plugin is a silent no-op, but a present plugin without the expected method throws
    /// instead of leaving its tooltip unpatched.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("MK_BetterUI", out var plugin))
        {
            return;
        }

        var type = plugin.Instance.GetType().Assembly.GetType("BetterUI.Patches.HoverText");
        var patch = type is null ? null : AccessTools.Method(type, "PatchCookingStation");
        if (patch is null)
        {
            throw new InvalidOperationException("BetterUI's cooking tooltip moved.");
        }

        harmony.Patch(patch, transpiler: new HarmonyMethod(typeof(CookingTooltips), nameof(ReadSyncedSlots)));
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Awake))]
    [HarmonyPostfix]
    private static void RestoreActionLabel(CookingStation __instance)
    {
        // Only an empty label is filled, so a station that already has its own text keeps it.
        if (string.IsNullOrEmpty(__instance.m_fullyCookedTooltip))
        {
            __instance.m_fullyCookedTooltip = "Take item";
        }
    }

    /// <summary>
    /// Makes two edits: it swaps the single IsOwner check for IsValid, and inserts a Project call
    /// right after the single GetSlot call.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReadSyncedSlots(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var ownerCheck = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsOwner));
        var owner = code.Where(instruction => instruction.Calls(ownerCheck)).ToList();
        if (owner.Count != 1)
        {
            throw new InvalidOperationException("BetterUI's cooking tooltip ownership check changed.");
        }

        // Displayed time is autonomous. Owner validity is sufficient and keeps every client's tooltip live.
        owner[0].operand = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsValid));

        var getSlot = AccessTools.Method(typeof(CookingStation), nameof(CookingStation.GetSlot));
        var read = code.FindIndex(instruction => instruction.Calls(getSlot));
        // Requires exactly one GetSlot call with ldarg.0 six instructions before it. The clones at
        // read-5 and read-3 must load the slot index and the cooked-time address that Project's
        // parameters take.
        if (read < 6 || code.FindLastIndex(instruction => instruction.Calls(getSlot)) != read
            || !code[read - 6].IsLdarg(0))
        {
            throw new InvalidOperationException("BetterUI's cooking slot read changed.");
        }

        // Inserting after GetSlot means the projection runs only once the slot's stored time has
        // been read.
        code.InsertRange(read + 1,
        [
            new CodeInstruction(OpCodes.Ldarg_0),
            code[read - 5].Clone(),
            code[read - 3].Clone(),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CookingTooltips), nameof(Project)))
        ]);

        return code;
    }

    /// <summary>
    /// Overwrites the time through the ref, so the tooltip code after the call sees the projected
    /// value.
    /// </summary>
    private static void Project(CookingStation station, int slot, ref float cookedTime) =>
        cookedTime = CookingProgress.Displayed(station, slot, cookedTime);
}

// FedoHud reads the ZDO directly; project only its cooking slot keys.
internal static class FedoHudCooking
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("fedo.hud", out var plugin))
        {
            return;
        }

        var type = plugin.Instance.GetType().Assembly.GetType("FedoHud.CookingStationTooltip");
        var patch = type is null ? null : AccessTools.Method(type, "BuildLines");
        if (patch is null)
        {
            throw new InvalidOperationException("FedoHud's cooking tooltip moved.");
        }

        harmony.Patch(patch, transpiler: new HarmonyMethod(typeof(FedoHudCooking), nameof(ProjectSlots)));
    }

    private static IEnumerable<CodeInstruction> ProjectSlots(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        // Only the GetFloat(string, float) overload is matched, and it must appear exactly once.
        var getFloat = AccessTools.Method(typeof(ZDO), nameof(ZDO.GetFloat), [typeof(string), typeof(float)]);
        var floatReads = code.Where(instruction => instruction.Calls(getFloat)).ToList();
        if (floatReads.Count != 1)
        {
            throw new InvalidOperationException("FedoHud's cooking slot read changed.");
        }

        // Turns the instance call into a static call to Projected, which takes the same zdo, key
        // and fallback as its first three arguments.
        floatReads[0].opcode = OpCodes.Call;
        floatReads[0].operand = AccessTools.Method(typeof(FedoHudCooking), nameof(Projected));

        // Pushing argument 0 just before the call adds it as Projected's fourth parameter, the
        // station.
        code.Insert(code.IndexOf(floatReads[0]), new CodeInstruction(OpCodes.Ldarg_0));
        return code;
    }

    private static float Projected(ZDO zdo, string key, float fallback, CookingStation station)
    {
        var value = zdo.GetFloat(key, fallback);
        // For example, the key "slot2" gives Substring(4) = "2" and projects slot 2. Keys without
        // that prefix, or with a non-numeric suffix, return the raw value.
        return key.StartsWith("slot", StringComparison.Ordinal)
            && int.TryParse(key.Substring(4), out var slot)
                ? CookingProgress.Displayed(station, slot, value)
                : value;
    }
}

internal static class CorpseLootDelivery
{
    private static readonly System.Reflection.MethodInfo Spawn = AccessTools.Method(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot));

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.DestroyNow))]
    private static class FinishPending
    {
        /// <summary>
        /// Running last lets this prefix see __runOriginal as false if an earlier prefix skipped
        /// DestroyNow.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(Ragdoll __instance, bool __runOriginal)
        {
            var view = __instance.GetComponent<ZNetView>();
            // Only the owner writes the ZDO, so other clients never spawn loot here.
            if (!__runOriginal || !view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            var zdo = view.GetZDO();
            // Nothing is pending when the drop count is not positive and the character name is
            // empty.
            if (zdo.GetInt(ZDOVars.s_drops) <= 0 && zdo.GetString("characterName").Length == 0)
            {
                return;
            }

            var joint = __instance.m_lootSpawnJoint;
            // Loot spawns at the loot joint if one is set, otherwise at the body's average
            // position.
            Spawn.Invoke(__instance, new object[] {
                joint ? joint.transform.position : __instance.GetAverageBodyPosition()
            });
        }
    }

    [HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.SpawnLoot))]
    private static class Consumed
    {
        /// <summary>
        /// A finalizer also runs when SpawnLoot throws, and in that case the stored loot data is
        /// left unchanged.
        /// </summary>
        private static void Finalizer(Ragdoll __instance, Exception __exception)
        {
            var view = __instance.GetComponent<ZNetView>();
            if (__exception is not null || !view || !view.IsValid() || !view.IsOwner())
            {
                return;
            }

            var zdo = view.GetZDO();
            // Clearing these fields makes the check in FinishPending return early from then on.
            zdo.Set(ZDOVars.s_drops, 0);
            zdo.Set("characterName", "");
            zdo.Set("el-lky-rolls", 0);
        }
    }
}

/// <summary>
/// Carries a player id and a reported flag as plain fields and has no behaviour of its own.
/// </summary>
internal sealed class CorpseRotDeathCredit : MonoBehaviour
{
    internal long Player;
    internal bool Reported;
}
