/*
 * Suppresses the HUD damage flash when the local player spends health on an attack with a
 * Bloodlust magic weapon. The Attack.Update transpiler replaces its single UseHealth call with
 * Pay, which holds the paying flag around UseHealth. The UseHealth transpiler routes its damage
 * flash through DamageFlash, which skips the flash while the flag is set.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using EpicLoot;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class BloodlettingDamageFlash
{
    /// <summary>
    /// True only during a Bloodlust health payment; the finally block resets it even if UseHealth
    /// throws.
    /// </summary>
    private static bool paying;

    private static void Pay(Character character, float health, Attack attack)
    {
        var weapon = attack.GetWeapon();
        paying = character == Player.m_localPlayer && weapon != null && weapon.IsMagic(out var item) &&
                 item.HasEffect(EpicLoot.MagicEffectType.Bloodlust, false, true);
        try
        {
            character.UseHealth(health);
        }
        finally
        {
            paying = false;
        }
    }

    private static void DamageFlash(Hud hud)
    {
        if (!paying)
        {
            hud.DamageFlash();
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UseHealth))]
    private static class Flash
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return Transpilers.CallInstead(instructions, instruction => instruction.Calls(AccessTools.Method(typeof(Hud), nameof(Hud.DamageFlash))), AccessTools.Method(typeof(BloodlettingDamageFlash), nameof(DamageFlash)), 1, "Valheim's health spending changed; expected one damage flash.");
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
    private static class AttackPayment
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var paid = Enumerable.Range(0, code.Count).Where(index => code[index].Calls(AccessTools.Method(typeof(Character), nameof(Character.UseHealth)))).ToList();
            if (paid.Count != 1)
            {
                throw new System.InvalidOperationException("Valheim's Attack.Update changed; expected one health payment.");
            }

            code[paid[0]].opcode = OpCodes.Call;
            code[paid[0]].operand = AccessTools.Method(typeof(BloodlettingDamageFlash), nameof(Pay));
            // Ldarg_0 pushes the Attack as Pay's third argument after the character and amount
            // already on the stack. It takes the call's labels, so a jump to the call still pushes
            // the attack.
            code.Insert(paid[0], new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[paid[0]]));
            return code;
        }
    }
}
