/*
 * A transpiler on ItemDrop.TimedDestruction replaces the single 3600.0 constant with a call to
 * Seconds, so the limit becomes the configured hours times 3600. For example, 2.5 hours gives 9000
 * seconds.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection.Emit;

namespace EpicLootProgressionFix
{
    [HarmonyPatch(typeof(ItemDrop), "TimedDestruction")]
    internal static class DroppedItemLifetime
    {
        internal const double NativeSeconds = 3600.0;

        private static double Seconds() => Plugin.DroppedItemLifetimeHours.Value * NativeSeconds;

        /// <summary>
        /// Ldc_R8 pushes a double and Seconds returns one, so the stack shape stays the same.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
            Transpilers.CallInstead(
                instructions,
                instruction => instruction.opcode == OpCodes.Ldc_R8 && Equals(instruction.operand, NativeSeconds),
                AccessTools.Method(typeof(DroppedItemLifetime), nameof(Seconds)),
                expected: 1,
                error: "Valheim's dropped item lifetime changed; expected one 3600 s limit.");
    }
}
