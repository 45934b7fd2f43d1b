/*
 * Shared transpiler helpers that rewrite calls in IL, but only after checking that the target
 * method still has the exact shape they expect, and throwing otherwise. CallInstead redirects each
 * matching instruction to a static replacement. ReplaceOwnerCheck replaces a single
 * m_nview.IsOwner() test with a custom check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix
{
  internal static class Transpilers
  {
    /// <summary>
    /// Throws the `changed` message unless exactly `expected` instructions match. The replacement
    /// must consume the same stack values as the instructions it replaces.
    /// </summary>
    internal static List<CodeInstruction> CallInstead(
      IEnumerable<CodeInstruction> instructions,
      Func<CodeInstruction, bool> match,
      MethodInfo replacement,
      int expected,
      string changed)
    {
      var code = instructions.ToList();
      var matches = code.Where(match).ToList();
      if (matches.Count != expected) throw new InvalidOperationException(changed);

      foreach (var instruction in matches)
      {
        // Plain Call is used even for callvirt sites because the replacement is static.
        instruction.opcode = OpCodes.Call;
        instruction.operand = replacement;
      }
      return code;
    }

    internal static IEnumerable<CodeInstruction> ReplaceOwnerCheck(
      IEnumerable<CodeInstruction> instructions,
      Type type,
      MethodInfo check,
      bool passInstance)
    {
      var code = instructions.ToList();
      var isOwner = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsOwner));
      var owner = code.FindIndex(x => x.Calls(isOwner));
      // Requires exactly one IsOwner call, immediately preceded by ldarg.0 and ldfld m_nview and
      // immediately followed by a branch that consumes its bool.
      if (owner < 2 ||
          code.FindLastIndex(x => x.Calls(isOwner)) != owner ||
          !code[owner - 2].IsLdarg(0) ||
          !code[owner - 1].LoadsField(AccessTools.Field(type, "m_nview")) ||
          owner + 1 >= code.Count ||
          !code[owner + 1].Branches(out _))
        throw new InvalidOperationException(
          "Valheim's " + type.Name + " update changed; expected one owner check.");

      code[owner].opcode = OpCodes.Call;
      code[owner].operand = check;
      // The inserted ldarg.0 goes after the m_nview load, so the check receives (ZNetView,
      // instance). Without passInstance it receives only the ZNetView.
      if (passInstance) code.Insert(owner, new CodeInstruction(OpCodes.Ldarg_0));
      return code;
    }
  }
}
