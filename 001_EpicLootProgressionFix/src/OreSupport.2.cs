/*
 * Makes MineRock5's support update repeat its passes until the number of supported hit areas stops
 * changing, instead of stopping after three passes. The transpiler rewrites the loop's test
 * against 3 into a call to Continue. Continue counts supported areas by reflection over the
 * private hit-area list and compares that count with the one from the previous pass. The previous
 * count is kept in a new local that starts at -1.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(MineRock5), "UpdateSupport")]
    internal static class OreSupport
    {
        /// <summary>
        /// Private fields reached by reflection: the rock's hit-area list and each area's supported
        /// flag.
        /// </summary>
        private static readonly FieldInfo Areas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");

        private static readonly FieldInfo Supported =
            AccessTools.Field(AccessTools.Inner(typeof(MineRock5), "HitArea"), "m_supported");

        /// <summary>
        /// Counts the supported areas, reports whether the count differs from previous, and stores
        /// it for the next check; e.g. counts 4, 6, 6 give true, true, false.
        /// </summary>
        private static bool Continue(MineRock5 rock, ref int previous)
        {
            int supported = 0;
            foreach (object hit in (System.Collections.IEnumerable)Areas.GetValue(rock))
            {
                if ((bool)Supported.GetValue(hit))
                    supported++;
            }

            // Keep passing while the last pass changed the supported count.
            bool repeat = supported != previous;
            previous = supported;
            return repeat;
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            var code = instructions.ToList();

            // Replace the fixed three-pass limit with a check against the
            // supported count of the previous pass.
            int limit = code.FindIndex(instruction => instruction.LoadsConstant(3L));
            // Refuses to patch unless there is exactly one constant 3, loaded right after a local
            // and followed by a less-than branch, which is the shape of the loop test.
            if (limit < 1
                || code.FindLastIndex(instruction => instruction.LoadsConstant(3L)) != limit
                || !code[limit - 1].IsLdloc()
                || (code[limit + 1].opcode != OpCodes.Blt
                    && code[limit + 1].opcode != OpCodes.Blt_S))
            {
                throw new System.InvalidOperationException(
                    "Valheim's ore support loop changed; expected the three-pass limit.");
            }

            // Holds the previous pass's count; starting at -1 means the first check always asks
            // for another pass, because a count is never negative.
            var previous = generator.DeclareLocal(typeof(int));
            // Turns counter < 3 into Continue(this, ref previous) followed by branch-if-true,
            // reusing the same three instructions so any labels on them still point at the test.
            code[limit - 1].opcode = OpCodes.Ldarg_0;
            code[limit - 1].operand = null;
            code[limit].opcode = OpCodes.Ldloca;
            code[limit].operand = previous;
            code[limit + 1].opcode = OpCodes.Brtrue;
            code.Insert(
                limit + 1,
                new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(OreSupport), nameof(Continue))));
            // Initialised at method entry, before any pass runs.
            code.InsertRange(0, new[]
            {
                new CodeInstruction(OpCodes.Ldc_I4_M1),
                new CodeInstruction(OpCodes.Stloc, previous)
            });
            return code;
        }
    }
}
