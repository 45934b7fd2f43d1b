/*
 * Transpiles Character.Jump and DoubleJump.MultiJump. In both, the first HaveStamina call becomes
 * CanJump, which prices a player's jump with equipment, status-effect and game stamina-rate
 * modifiers before checking stamina. In MultiJump, RestoreAirJump runs on entry and lowers the
 * local player's combo by one. The single ForceJump becomes LaunchAirJump, which raises it again
 * only when a launch happens, so a MultiJump that never launches leaves the combo one lower.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Stamina eligibility around jumps: the first stamina check uses the player's
/// modified jump cost, and air jumps count their combo only when they launch.
/// </summary>
[HarmonyPatch]
internal static class JumpStaminaEligibility
{
  private static IEnumerable<MethodBase> TargetMethods()
  {
    yield return AccessTools.Method(typeof(Character), nameof(Character.Jump));
    yield return AccessTools.Method(typeof(DoubleJump), nameof(DoubleJump.MultiJump));
  }

  private static bool CanJump(Character character, float baseCost)
  {
    if (!(character is Player player)) return character.HaveStamina(baseCost);
    // For example, a base of 10 with a movement modifier of -0.1 and a jump modifier of 0.2 gives
    // 10 + 1 + 2 = 13, before status effects and rates.
    float cost = baseCost - baseCost * player.GetEquipmentMovementModifier() +
        baseCost * player.GetEquipmentJumpStaminaModifier();
    player.GetSEMan().ModifyJumpStaminaUsage(cost, ref cost, true);
    cost *= Game.m_moveStaminaRate * Game.m_staminaRate;
    // A cost of zero or less passes without consulting stamina.
    return cost <= 0 || player.HaveStamina(cost);
  }

  private static void RestoreAirJump(Character character)
  {
    if (character == Player.m_localPlayer) DoubleJump.MultiJumpCombo = Math.
        Max(0, DoubleJump.MultiJumpCombo - 1);
  }

  private static void LaunchAirJump(Character character, Vector3 velocity, bool effects)
  {
    velocity = SwimmingDoubleJump.PrepareLaunch(character, velocity);
    character.ForceJump(velocity, effects);
    if (character == Player.m_localPlayer) DoubleJump.MultiJumpCombo++;
  }

  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
      MethodBase original)
  {
    bool groundJump = original.DeclaringType == typeof(Character);
    MethodInfo check = AccessTools.Method(typeof(Character), nameof(Character.HaveStamina), new[] { typeof(float) });
    MethodInfo replacement = AccessTools.Method(typeof(JumpStaminaEligibility), nameof(CanJump));
    MethodInfo launch = AccessTools.Method(typeof(Character), nameof(Character.ForceJump));
    int checks = 0;
    int launches = 0;
    if (!groundJump)
    {
      yield return new CodeInstruction(OpCodes.Ldarg_0);
      yield return new CodeInstruction(OpCodes.Call,
          AccessTools.Method(typeof(JumpStaminaEligibility), nameof(RestoreAirJump)));
    }

    foreach (CodeInstruction instruction in instructions)
    {
      // The post-increment lets only the first HaveStamina call match; Jump's second call stays
      // native.
      if (instruction.Calls(check) && checks++ == 0)
      {
        instruction.opcode = OpCodes.Call;
        instruction.operand = replacement;
      }

      if (!groundJump && instruction.Calls(launch))
      {
        instruction.opcode = OpCodes.Call;
        instruction.operand = AccessTools.Method(typeof(JumpStaminaEligibility), nameof(LaunchAirJump));
        launches++;
      }

      yield return instruction;
    }

    // Jump must show two checks, and MultiJump one check and one launch; any other count throws,
    // which fails patching.
    if (checks != (groundJump ? 2 : 1) || (!groundJump && launches != 1))
      throw new InvalidOperationException("Jump methods changed; expected two native checks, " +
          "one air-jump check and one air-jump launch.");
  }
}
