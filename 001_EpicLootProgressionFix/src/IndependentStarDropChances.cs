using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix;

/// <summary>
/// Evaluates Drop That's level conditions independently of its pseudo-drop
/// system. If the selected item has any level condition, the pseudo gate is
/// skipped for that roll; Valheim's existing chance/level calculation still runs.
/// </summary>
[HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
internal static class IndependentStarDropChances
{
  [HarmonyPriority(Priority.Last)]
  private static IEnumerable<CodeInstruction> Transpiler(
      IEnumerable<CodeInstruction> instructions,
      MethodBase __originalMethod)
  {
    List<CodeInstruction> code = instructions.ToList();
    var drop = __originalMethod.GetMethodBody()!.LocalVariables
        .Single(x => x.LocalType == typeof(CharacterDrop.Drop));
    MethodInfo globalKey = AccessTools.Method(
        typeof(ZoneSystem), nameof(ZoneSystem.GetGlobalKey),
        new[] { typeof(GlobalKeys) });
    int changes = 0;

    for (int index = 0; index < code.Count; index++)
    {
      CodeInstruction instruction = code[index];
      yield return instruction;

      if (instruction.Calls(globalKey) && index > 0 &&
          code[index - 1].LoadsConstant(36))
      {
        yield return new CodeInstruction(OpCodes.Ldloc, drop.LocalIndex);
        yield return new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(StarDropRolls),
                nameof(StarDropRolls.UseIndependentRoll)));
        changes++;
      }
    }

    if (changes != 1)
      throw new System.InvalidOperationException(
          "Valheim's pseudo-drop gate changed; expected one NoPseudoDrops check.");
  }
}
