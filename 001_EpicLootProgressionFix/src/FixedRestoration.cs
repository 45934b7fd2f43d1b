/*
 * Rewrites the restoration calls in several EpicLoot effect methods so that each goes through a
 * wrapper here, which scales the amount for players. TargetMethods finds the methods by effect
 * name. The transpiler swaps each matching Character call for the wrapper that takes the same
 * arguments. A count check throws during patching if the expected calls are not found.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Scales EpicLoot's direct health, stamina and eitr restoration effects by the player's regeneration multipliers.
[HarmonyPatch]
internal static class FixedRestoration
{
  private static IEnumerable<MethodBase?> TargetMethods()
  {
    // These three effects share the OnDamageDealt hook; the later targets are patch classes nested
    // inside their effects.
    foreach (string n in new[] { "LifeGainOnHit", "Conduit", "LifeAfterKill" }) yield return AccessTools.Method(ResourcePools.Effect(n), "OnDamageDealt");
    yield return AccessTools.Method(ResourcePools.Effect("GainOnBlockResource"), "GainOnBlock");
    yield return AccessTools.Method(AccessTools.Inner(ResourcePools.Effect("HealthOnEitrUse"), "UseEitr_Patch"), "Postfix");
    yield return AccessTools.Method(AccessTools.Inner(ResourcePools.Effect("Kindling"), "ApplyDamage_Patch"), "Postfix");
    yield return AccessTools.Method(AccessTools.Inner(ResourcePools.Effect("EitrWeaving"), "PatchParry_EitrWeave"), "Postfix");
  }
  // Redirects each heal, stamina and eitr call; block effects use the block multipliers.
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
  {
    MethodInfo heal = AccessTools.Method(typeof(Character), nameof(Character.Heal), [typeof(float), typeof(bool)]);
    MethodInfo stamina = AccessTools.Method(typeof(Character), nameof(Character.AddStamina));
    MethodInfo eitr = AccessTools.Method(typeof(Character), nameof(Character.AddEitr));
    // GainOnBlock and the parry patch class count as block effects: their stamina and eitr use the
    // block multipliers, while heals always use Health.
    bool block = __originalMethod.Name == "GainOnBlock" || __originalMethod.DeclaringType!.Name == "PatchParry_EitrWeave";
    int changes = 0;
    foreach (CodeInstruction instruction in instructions)
    {
      // Heal is matched only by its (float, bool) overload. For example, an AddStamina call maps
      // to BlockStamina inside GainOnBlock and to Stamina elsewhere.
      string? target = instruction.Calls(heal) ? nameof(Health) : instruction.Calls(stamina) ? block ? nameof(BlockStamina) : nameof(Stamina) : instruction.Calls(eitr) ? block ? nameof(BlockEitr) : nameof(Eitr) : null;
      if (target is not null)
      {
        // The wrappers are static and take the target first, so the stack set up for the instance
        // call fits them; a virtual call becomes a plain call.
        instruction.opcode = System.Reflection.Emit.OpCodes.Call;
        instruction.operand = AccessTools.Method(typeof(FixedRestoration), target);
        ++changes;
      }
      yield return instruction;
    }
    // GainOnBlock must have exactly three replaced calls and every other target exactly one;
    // otherwise patching throws.
    if (changes != (__originalMethod.Name is "GainOnBlock" ? 3 : 1))
      throw new System.InvalidOperationException($"EpicLoot's fixed restoration changed: {__originalMethod.DeclaringType}.{__originalMethod.Name}");
  }
  // For players, negative amounts become zero before scaling.
  private static void Health(Character target, float amount, bool showText)
  {
    // For example, an amount of 10 with a multiplier of 1.5 heals 15, and -4 becomes 0 before
    // scaling. For characters that are not players, the amount passes through unchanged.
    if (target is Player player) amount = Mathf.Max(0f, amount) * PlayerRegeneration.Health(player);
    target.Heal(amount, showText);
  }
  /// <summary>
  /// Stamina and eitr follow the same rule as Health, using their own multipliers.
  /// </summary>
  private static void Stamina(Character target, float amount) { if (target is Player player) amount = Mathf.Max(0f, amount) * PlayerRegeneration.Stamina(player); target.AddStamina(amount); }
  private static void Eitr(Character target, float amount) { if (target is Player player) amount = Mathf.Max(0f, amount) * PlayerRegeneration.Eitr(player); target.AddEitr(amount); }
  private static void BlockStamina(Character target, float amount) { if (target is Player player) amount = Mathf.Max(0f, amount) * PlayerRegeneration.BlockStamina(player); target.AddStamina(amount); }
  private static void BlockEitr(Character target, float amount) { if (target is Player player) amount = Mathf.Max(0f, amount) * PlayerRegeneration.BlockEitr(player); target.AddEitr(amount); }
}
