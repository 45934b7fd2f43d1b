/*
 * Transpiles Player.RPC_UseStamina so that the value loaded from m_staminaRegenDelay passes
 * through EffectiveDelay along with the player. EffectiveDelay scales the delay for the local
 * player by their stamina regeneration effect.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Shortens the local player's stamina regeneration pause in proportion to
/// their stamina regeneration magic effects.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.RPC_UseStamina))]
internal static class StaminaRegenDelay
{
  internal static float EffectiveDelay(float original, Player player)
  {
    if (player != Player.m_localPlayer)
      return original;

    float reduction = ModifyPlayerRegen.GetModifyRegenValue(player,
        MagicEffectType.ModifyStaminaRegen);
    // The effect value is clamped to 0..1 and weighted by the configured reduction; e.g. a 2 s
    // delay, an effect of 0.5 and a setting of 0.6 give 2 × (1 − 0.3) = 1.4 s.
    return original * (1f - Plugin.StaminaRegenDelayReduction.Value *
        Mathf.Clamp01(reduction));
  }

  private static IEnumerable<CodeInstruction> Transpiler(
      IEnumerable<CodeInstruction> instructions)
  {
    FieldInfo delay = AccessTools.Field(
        typeof(Player), "m_staminaRegenDelay");
    int changes = 0;

    foreach (CodeInstruction instruction in instructions)
    {
      yield return instruction;

      if (instruction.opcode == OpCodes.Ldfld &&
          Equals(instruction.operand, delay))
      {
        // Ldarg_0 pushes the player instance as EffectiveDelay's second argument, after the delay
        // already on the stack.
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(StaminaRegenDelay),
                nameof(EffectiveDelay)));
        changes++;
      }
    }

    // Throwing when the field is loaded zero times or several times stops the patch from applying
    // to a game method with a different shape.
    if (changes != 1)
      throw new System.InvalidOperationException(
          "Valheim's stamina regeneration delay changed; expected one timer assignment.");
  }
}
