/*
 * A fresh jump press is never swallowed by the previous held-jump state. The transpiler patches
 * PlayerController.FixedUpdate after its single load of m_lastJump, combining that value with
 * "Jump was not pressed down this frame". It throws unless exactly one such load is found.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    /// The previous held-jump state counts only while the jump button was not
    /// pressed this frame, so a fresh press is never swallowed.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.FixedUpdate))]
    internal static class KeyboardJumpInput
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var held = AccessTools.Field(typeof(PlayerController), "m_lastJump");
            var pressed = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
            var matches = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (!instruction.LoadsField(held))
                {
                    continue;
                }

                // After the held value, GetButtonDown("Jump") is compared with 0, giving 1 only
                // when not pressed, and And combines the two. If the button was held and is
                // pressed again this frame, this gives 1 & 0 = 0, so the press counts as new.
                yield return new CodeInstruction(OpCodes.Ldstr, "Jump");
                yield return new CodeInstruction(OpCodes.Call, pressed);
                yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                yield return new CodeInstruction(OpCodes.Ceq);
                yield return new CodeInstruction(OpCodes.And);
                ++matches;
            }

            if (matches != 1)
            {
                throw new InvalidOperationException("Keyboard jump input changed; expected one previous held-state check.");
            }
        }
    }
}
