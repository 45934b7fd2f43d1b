/*
 * Adjusts parrying for EpicLoot's parry effects and makes the parry window configurable for
 * players. One postfix drops a parry result unless the local player's current blocker has a timed
 * block bonus above 1. The other patch transpiles each method that compares the block timer with
 * 0.25 seconds. It replaces that constant with a call that returns the configured window for
 * players and 0.25 for every other humanoid, taking the humanoid from the method's own arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    // Parry bonuses only count when the current blocker is a shield that can parry.
    [HarmonyPatch]
    internal static class ParryBonus
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ModifyParryWindow), nameof(ModifyParryWindow.IsParry))]
        private static void OnlyShieldsThatParry(ref bool __result)
        {
            // Only true results are checked, so this can turn a parry into a plain block but never
            // the reverse.
            if (!__result) return;
            ItemDrop.ItemData shield = BlockedHits.CurrentBlocker(Player.m_localPlayer);
            // A bonus of 1 or less gives no timed-block gain, so such shields, or having no
            // blocker at all, get no parry bonus.
            if (shield == null || shield.m_shared.m_timedBlockBonus <= 1f) __result = false;
        }
    }

    [HarmonyPatch]
    internal static class ParryWindow
    {
        /// <summary>
        /// The vanilla window, and also the literal the transpiler searches for.
        /// </summary>
        internal const float NativeSeconds = 0.25f;

        internal static float Seconds(Humanoid humanoid)
        {
            // Only players use the configured window; other humanoids, and a null one, keep 0.25
            // s.
            return humanoid is Player ? Plugin.BaseParryWindow.Value : NativeSeconds;
        }

        /// <summary>
        /// Used where the patched method has no Humanoid to pass.
        /// </summary>
        private static float LocalSeconds()
        {
            return Seconds(Player.m_localPlayer);
        }

        /// <summary>
        /// Passing true to GetType makes a missing Star Level System type throw instead of patching
        /// nothing.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Humanoid), nameof(Humanoid.BlockAttack));
            yield return AccessTools.Method(typeof(ModifyParryWindow), nameof(ModifyParryWindow.IsParry));
            yield return AccessTools.Method(
                AccessTools.Inner(typeof(EitrWeaving), "PatchParry_EitrWeave"), "Postfix");
            // The optional mod is only patched when it is installed.
            if (StarLevelSystem.Installed)
                yield return AccessTools.Method(StarLevelSystem.Assembly
                    .GetType("StarLevelSystem.Modifiers.Drainers+ModifierDrainBlock", true), "Postfix");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = instructions.ToList();
            var timer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");
            // Finds 0.25 loads directly preceded by a read of m_blockTimer; starting at index 1
            // keeps index - 1 in range.
            var locations = Enumerable.Range(1, code.Count - 1).Where(
                index => code[index].opcode == OpCodes.Ldc_R4 &&
                         Equals(code[index].operand, NativeSeconds) &&
                         code[index - 1].LoadsField(timer)).ToList();
            // Exactly one match is required, so a changed method fails loudly rather than being
            // patched in the wrong place.
            if (locations.Count != 1)
                throw new InvalidOperationException(__originalMethod.DeclaringType.Name + "." +
                    __originalMethod.Name + " changed; expected one 0.25 s parry window.");

            CodeInstruction literal = code[locations[0]];
            // In static methods, parameter positions count from 0 and match the ldarg index; e.g.
            // a Humanoid second parameter gives 1 and so Ldarg_1.
            System.Reflection.ParameterInfo humanoid = __originalMethod.IsStatic
                ? __originalMethod.GetParameters().FirstOrDefault(
                    parameter => parameter.ParameterType == typeof(Humanoid))
                : null;
            // Instance methods pass themselves; static methods pass their Humanoid
            // parameter, or fall back to the local player when there is none.
            int argument = !__originalMethod.IsStatic ? 0 : humanoid?.Position ?? -1;

            if (argument < 0)
            {
                // The constant becomes a call to LocalSeconds, which pushes a float in its place.
                literal.opcode = OpCodes.Call;
                literal.operand = AccessTools.Method(typeof(ParryWindow), nameof(LocalSeconds));
                return code;
            }

            // The constant becomes a load of the chosen argument, and the inserted call to Seconds
            // turns it into the window length, so the timer is compared with that value.
            literal.opcode = new[] { OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldarg_3 }[argument];
            literal.operand = null;
            code.Insert(locations[0] + 1, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ParryWindow), nameof(Seconds))));
            return code;
        }
    }
}
