/*
 * Smelter and beehive production is held to fixed intervals. Each update goes through
 * Transpilers.ReplaceOwnerCheck with a gate method, and both gates require ownership plus StepDue
 * on a stored ZDO time: the start time every 5 s for smelters, the last time every 30 s for
 * beehives. The beehive patch also passes the update's biome-and-space local into its gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Smelter and beehive updates run their production step only when the owner's
// last stored step lies far enough in the past.
[HarmonyPatch]
internal static class StationSteps
{
  const float StationSeconds = 5f;
  [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
  [HarmonyTranspiler]
  static IEnumerable<CodeInstruction> SlowSmelter(IEnumerable<CodeInstruction> instructions) =>
    Transpilers.ReplaceOwnerCheck(instructions, typeof(Smelter),
      AccessTools.Method(typeof(StationSteps), nameof(StationStepDue)));

  const float BeehiveSeconds = 30f;

  // The biome and free-space result is passed on to the beehive step check.
  [HarmonyPatch(typeof(Beehive), nameof(Beehive.UpdateBees))]
  [HarmonyTranspiler]
  static IEnumerable<CodeInstruction> SlowBeehive(IEnumerable<CodeInstruction> instructions)
  {
    var due = AccessTools.Method(typeof(StationSteps), nameof(BeehiveStepDue));
    var patched = Transpilers.ReplaceOwnerCheck(instructions, typeof(Beehive), due).ToList();
    int spaceCall = patched.FindIndex(x => x.Calls(
      AccessTools.Method(typeof(Beehive), nameof(Beehive.HaveFreeSpace))));
    // The first local stored at or after the HaveFreeSpace call is taken as the biome-and-space
    // result.
    int local = spaceCall < 0 ? -1 :
      patched.FindIndex(spaceCall, x => x.IsStloc());
    int gate = patched.FindIndex(x => x.Calls(due));
    int index = local < 0 ? -1 : LocalIndex(patched[local]);
    // The layout must be the gate call, then a branch, then a load of that same local; anything
    // else throws rather than inserting at a guessed spot.
    if (index < 0 || gate < 0 || gate + 2 >= patched.Count ||
        !patched[gate + 1].Branches(out _) || LocalIndex(patched[gate + 2]) != index ||
        !patched[gate + 2].IsLdloc())
      throw new InvalidOperationException("Valheim's beehive update changed; expected its biome and space check before the owner check.");
    // Inserted just before the gate call, this load is the last value pushed, so it becomes the
    // biomeAndSpace argument.
    patched.Insert(gate, new(OpCodes.Ldloc, index));
    return patched;
  }

  static int LocalIndex(CodeInstruction instruction)
  {
    if (instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Stloc_0) return 0;
    if (instruction.opcode == OpCodes.Ldloc_1 || instruction.opcode == OpCodes.Stloc_1) return 1;
    if (instruction.opcode == OpCodes.Ldloc_2 || instruction.opcode == OpCodes.Stloc_2) return 2;
    if (instruction.opcode == OpCodes.Ldloc_3 || instruction.opcode == OpCodes.Stloc_3) return 3;
    // The result is a local index only for loads and stores, which the caller checks separately.
    return instruction.operand is LocalBuilder local ? local.LocalIndex :
      instruction.operand is int index ? index :
      instruction.operand is byte shortIndex ? shortIndex : -1;
  }

  static bool StationStepDue(ZNetView view, Smelter smelter) =>
    view.IsOwner() && AshlandsHotTubs.BurnsFuel(view, smelter) &&
    StepDue(view.GetZDO().GetLong(ZDOVars.s_startTime), StationSeconds);

  static bool BeehiveStepDue(ZNetView view, Beehive hive, bool biomeAndSpace) =>
    view.IsOwner() && StepDue(view.GetZDO().GetLong(ZDOVars.s_lastTime), BeehiveSeconds) &&
    BirdNestProduction.MayProduce(view, hive, biomeAndSpace);

  static bool StepDue(long lastStep, float seconds)
  {
    // Ticks are 100 ns, so 1e7 per second, and the interval is shortened by StationSeconds/10 =
    // 0.5 s. That gives 45,000,000 ticks (4.5 s) for smelters and 29.5 s for beehives. A stored
    // time of 0 means no step yet, so the step is due at once.
    if (lastStep is not 0)
      return ZNet.instance.GetTime().Ticks - lastStep >= (long)((seconds - StationSeconds / 10) * 1e7f);
    return true;
  }
}
