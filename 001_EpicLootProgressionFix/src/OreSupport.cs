/*
 * Replaces the fixed three-pass limit of MineRock5.UpdateSupport with a repeat-until-stable test.
 * After each pass, Continue counts the supported hit areas, and the loop runs again only if that
 * count differs from the previous pass.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(MineRock5), nameof(MineRock5.UpdateSupport))]
internal static class OreSupport
{
    private static readonly FieldInfo Areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly FieldInfo Supported = AccessTools.Field(AccessTools.Inner(typeof(MineRock5), "HitArea"), "m_supported");

    /// <summary>
    /// previous holds the earlier pass's count and is updated in place. It starts at -1, so the
    /// first check always reports a change. For example, counts of 5, 3 and 3 give three passes,
    /// stopping after the third.
    /// </summary>
    private static bool Continue(MineRock5 rock, ref int previous)
    {
        int supported = 0;
        foreach (object area in (System.Collections.IEnumerable)Areas.GetValue(rock))
            if ((bool)Supported.GetValue(area)) ++supported;
        bool changed = supported != previous;
        previous = supported;
        return changed;
    }

    private static IEnumerable<HarmonyLib.CodeInstruction> Transpiler(IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.Emit.ILGenerator generator)
    {
        List<HarmonyLib.CodeInstruction> code = instructions.ToList();
        int limit = code.FindIndex(instruction => instruction.LoadsConstant(3));
        // Requires exactly one constant 3, preceded by a local load and followed by blt. Any other
        // shape throws, so an unrecognized loop is never rewritten.
        if (limit < 1 || code.FindLastIndex(instruction => instruction.LoadsConstant(3)) != limit || !code[limit - 1].IsLdloc() || code[limit + 1].opcode != System.Reflection.Emit.OpCodes.Blt && code[limit + 1].opcode != System.Reflection.Emit.OpCodes.Blt_S)
            throw new System.InvalidOperationException("Valheim's ore support loop changed; expected the three-pass limit.");
        System.Reflection.Emit.LocalBuilder previous = generator.DeclareLocal(typeof(int));
        // Turns "ldloc i; ldc 3; blt" into "ldarg.0; ldloca previous; call Continue; brtrue". The
        // original branch target stays in place.
        code[limit - 1].opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
        code[limit - 1].operand = null;
        code[limit].opcode = System.Reflection.Emit.OpCodes.Ldloca;
        code[limit].operand = previous;
        code[limit + 1].opcode = System.Reflection.Emit.OpCodes.Brtrue;
        code.Insert(limit + 1, new(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(OreSupport), nameof(Continue))));
        // previous is set to -1 at method entry, before the loop starts.
        code.InsertRange(0, [new(System.Reflection.Emit.OpCodes.Ldc_I4_M1), new(System.Reflection.Emit.OpCodes.Stloc, previous)]);
        return code;
    }
}
