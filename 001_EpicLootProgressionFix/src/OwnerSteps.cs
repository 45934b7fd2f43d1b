/*
 * Rewrites the update methods of Smelter, CookingStation and Beehive so their single owner check
 * also requires the stored ZDO time to be unset or far enough in the past. The transpiler finds
 * the one ZNetView.IsOwner call made on m_nview and replaces it with a static check that takes the
 * same ZNetView from the stack, so the branch after it is unchanged. Smelters and cooking stations
 * compare s_startTime against 5 seconds; beehives compare s_lastTime against 30 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Smelters, cooking stations and beehives run their owner step only when the
/// ZDO's stored time is unset or at least half a second short of the step
/// interval has elapsed since it. Non-owners skip the owner branch as before.
/// </summary>
[HarmonyPatch]
internal static class OwnerSteps
{
    private const float StationSeconds = 5f;
    private const float BeehiveSeconds = 30f;

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter)), HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> SlowSmelter(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        return Replace(instructions, typeof(Smelter),
            AccessTools.Method(typeof(OwnerSteps), nameof(StationStepDue), null, null), passInstance: false);
    }

    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking)), HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> SlowCooking(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        return Replace(instructions, typeof(CookingStation),
            AccessTools.Method(typeof(OwnerSteps), nameof(StationStepDue), null, null), passInstance: false);
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees)), HarmonyTranspiler]
    private static System.Collections.Generic.IEnumerable<CodeInstruction> SlowBeehive(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        return Replace(instructions, typeof(Beehive),
            AccessTools.Method(typeof(OwnerSteps), nameof(BeehiveStepDue), null, null), passInstance: false);
    }

    private static bool StationStepDue(ZNetView view)
    {
        return view.IsOwner() && StepDue(view.GetZDO().GetLong(ZDOVars.s_startTime, 0L), StationSeconds);
    }

    private static bool BeehiveStepDue(ZNetView view)
    {
        return view.IsOwner() && StepDue(view.GetZDO().GetLong(ZDOVars.s_lastTime, 0L), BeehiveSeconds);
    }

    private static bool StepDue(long lastStep, float seconds)
    {
        // Ticks are 100 ns each. For 5 seconds the threshold is 4.5 × 10,000,000 = 45,000,000
        // ticks; for 30 seconds it is 295,000,000. A stored 0 means no time has been recorded, so
        // the step runs at once.
        return lastStep == 0 ||
               ZNet.instance.GetTime().Ticks - lastStep >= (long)((seconds - 0.5f) * TimeSpan.TicksPerSecond);
    }

    internal static System.Collections.Generic.IEnumerable<CodeInstruction> Replace(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions, Type type, System.Reflection.MethodInfo check, bool passInstance)
    {
        var code = instructions.ToList();
        var isOwner = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsOwner));
        int index = code.FindIndex(x => x.Calls(isOwner));
        Label? label;
        // Exactly one IsOwner call is accepted: it must be loaded by ldarg.0 and ldfld m_nview and
        // followed by a branch. Anything else throws, which fails the patch.
        if (index < 2 || code.FindLastIndex(x => x.Calls(isOwner)) != index ||
            !code[index - 2].IsLdarg(0) ||
            !code[index - 1].LoadsField(AccessTools.Field(type, "m_nview")) ||
            index + 1 >= code.Count || !code[index + 1].Branches(out label))
            throw new InvalidOperationException("Valheim's " + type.Name + " update changed; expected one owner check.");

        // The instruction is edited in place, so the labels and exception blocks attached to it
        // stay. Call replaces the instance call because the check is static and takes the ZNetView
        // already on the stack.
        code[index].opcode = OpCodes.Call;
        code[index].operand = check;
        if (passInstance) code.Insert(index, new CodeInstruction(OpCodes.Ldarg_0));
        return code;
    }
}
