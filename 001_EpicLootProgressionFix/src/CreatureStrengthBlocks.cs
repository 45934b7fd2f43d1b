/*
 * Makes a player's shield blocks grow with the attacking creature's strength, and keeps the extra
 * blocked damage when the guard breaks. A transpiler rewrites Humanoid.BlockAttack in two places:
 * Grow scales the block power just before armor is applied, and BreakGuard wraps the stagger call.
 * The postfix then grants the recorded block, and the finalizer resets the static fields that
 * carry data between these steps.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class CreatureStrengthBlocks
{
  private static readonly System.Func<Character, float, Vector3, HitData, bool> AddStaggerDamage =
    AccessTools.MethodDelegate<System.Func<Character, float, Vector3, HitData, bool>>(AccessTools.Method(
      typeof(Character),
      nameof(Character.AddStaggerDamage)));

  /// <summary>
  /// Set only when the star-level add-on is installed; null selects the built-in level formula in
  /// Multiplier.
  /// </summary>
  private static System.Func<Character, float> starLevelFactor;
  private static bool recorded;
  private static bool brokeWithStamina;
  private static float blocked;

  internal static void Initialize(IntegrationPatches harmony)
  {
    if (StarLevelSystem.Installed)
      starLevelFactor = AccessTools.MethodDelegate<System.Func<Character, float>>(StarLevelSystem.DetermineDamageFactor);
    harmony.Patch(
      AccessTools.Method(typeof(Humanoid), nameof(Humanoid.BlockAttack)),
      transpiler: new HarmonyMethod(typeof(CreatureStrengthBlocks), nameof(GrowBlocks)),
      postfix: new HarmonyMethod(typeof(CreatureStrengthBlocks), nameof(BlockBrokenGuard)) { priority = Priority.Last },
      finalizer: new(typeof(CreatureStrengthBlocks), nameof(Clear)));
  }

  internal static float Multiplier(Character attacker, Player player)
  {
    if (!attacker || attacker.IsPlayer()) return 1f;
    // The built-in formula adds 0.5 per level above 1, so a level 3 creature gives 1 + 2 * 0.5 = 2
    // before the damage rate and difficulty scale apply.
    float factor = starLevelFactor is null ? 1f + Mathf.Max(0, attacker.GetLevel() - 1) * 0.5f : starLevelFactor(attacker);
    return factor * Game.m_enemyDamageRate * Game.instance.GetDifficultyDamageScalePlayer(player.transform.position);
  }

  /// <summary>
  /// Multipliers below 1 are raised to 1, so a block never shrinks; a multiplier of 2 with exponent
  /// 0.5 gives about 1.41.
  /// </summary>
  internal static float Growth(Character attacker, Player player) => Mathf.Pow(Mathf.Max(1f, Multiplier(attacker, player)), Plugin.CreatureBlockGrowth.Value);

  /// <summary>
  /// Non-player targets keep the original power and record nothing.
  /// </summary>
  private static float Grow(float power, HitData hit, Character attacker, Humanoid target)
  {
    if (target is not Player player) return power;
    power *= Growth(attacker, player);
    HitData.DamageTypes scaled = hit.m_damage.Clone();
    scaled.ApplyArmor(power);
    // Worked on a clone, so the hit itself is untouched here.
    blocked = hit.GetTotalBlockableDamage() - scaled.GetTotalBlockableDamage();
    recorded = true;
    return power;
  }

  private static bool BreakGuard(Character character, float damage, Vector3 direction, HitData hit)
  {
    bool broke = AddStaggerDamage(character, damage, direction, hit);
    if (recorded) brokeWithStamina = broke && character.HaveStamina();
    return broke;
  }

  private static IEnumerable<CodeInstruction> GrowBlocks(IEnumerable<CodeInstruction> instructions)
  {
    List<CodeInstruction> code = instructions.ToList();
    MethodInfo armor = AccessTools.Method(typeof(HitData.DamageTypes), nameof(HitData.DamageTypes.ApplyArmor), [typeof(float)]);
    MethodInfo stagger = AccessTools.Method(typeof(Character), nameof(Character.AddStaggerDamage));
    List<int> consumers = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(armor)).ToList();
    List<int> consumer = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(stagger)).ToList();
    // Fails the patch unless the method has exactly one armor call followed by one stagger call.
    if (consumers.Count != 1 || consumer.Count != 1 || consumer[0] < consumers[0])
      throw new System.InvalidOperationException("Humanoid.BlockAttack changed; expected one block armor step before one stagger step.");
    // The replacement is static and takes the instance first, so a plain call works with the same
    // stack. It is replaced before the insert below, which would shift this index.
    code[consumer[0]].opcode = OpCodes.Call;
    code[consumer[0]].operand = AccessTools.Method(typeof(CreatureStrengthBlocks), nameof(BreakGuard));
    // Pushes hit, attacker and the blocking humanoid after the power already on the stack, in
    // Grow's parameter order; the grown power is left for ApplyArmor.
    code.InsertRange(consumers[0],
    [
      new(OpCodes.Ldarg_1),
      new(OpCodes.Ldarg_2),
      new(OpCodes.Ldarg_0),
      new(OpCodes.Call, AccessTools.Method(typeof(CreatureStrengthBlocks), nameof(Grow))),
    ]);
    return code;
  }

  private static void BlockBrokenGuard(HitData hit)
  {
    if (!recorded || !brokeWithStamina || blocked <= 0f) return;
    hit.BlockDamage(blocked);
    DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * 0.5f, blocked);
  }

  /// <summary>
  /// As a finalizer this resets the state even if BlockAttack throws.
  /// </summary>
  private static void Clear()
  {
    recorded = brokeWithStamina = false;
    blocked = 0f;
  }
}
