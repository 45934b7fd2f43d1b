using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using System.Reflection.Emit;

namespace EpicLootProgressionFix
{
    // --- A fresh Jump press always starts a new rising edge. ---
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.FixedUpdate))]
    internal static class KeyboardJumpInput
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo held = AccessTools.Field(typeof(PlayerController), "m_lastJump");
            MethodInfo pressed = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
            int matches = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.LoadsField(held))
                {
                    // The previous held state only counts when Jump was not pressed down this
                    // frame, so a keyboard release/re-press still establishes a new rising edge.
                    yield return new CodeInstruction(OpCodes.Ldstr, "Jump");
                    yield return new CodeInstruction(OpCodes.Call, pressed);
                    yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                    yield return new CodeInstruction(OpCodes.Ceq);
                    yield return new CodeInstruction(OpCodes.And);
                    matches++;
                }
            }
            if (matches != 1)
            {
                throw new System.InvalidOperationException(
                    "Keyboard jump input changed; expected one previous held-state check.");
            }
        }
    }
}
