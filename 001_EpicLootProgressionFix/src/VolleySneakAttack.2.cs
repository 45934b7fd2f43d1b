/*
 * Makes a bow or crossbow volley count as one sneak attack in Character.RPC_Damage. The transpiler
 * reroutes three spots in the game's code through IsAlerted, LastSneakAttack and StartSneakAttack:
 * the alert check, the read of the private backstab timer and the write of that timer. Each of
 * those methods asks Continues whether the hit extends the creature's chain in Latest.
 * StartSneakAttack opens a new chain through Record.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// A volley's later projectiles can restart the sneak attack timer. Split the
// alert check and the timer, and ignore restarts within the same projectile chain.
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class VolleySneakAttack
{
  /// <summary>
  /// Seconds, counted from a chain's first hit because Record leaves Started alone while hits
  /// continue. Hits at 10.00 and 10.20 chain, and one at 10.30 starts over.
  /// </summary>
  private const float Window = 0.25f;

  private static readonly AccessTools.FieldRef<Character, float> SneakAttackTime =
    AccessTools.FieldRefAccess<Character, float>("m_backstabTime");

  private static readonly ConditionalWeakTable<Character, SneakAttack> Latest = new();

  internal static bool Continues(Character creature, HitData hit)
  {
    return (hit.m_skill == Skills.SkillType.Bows || hit.m_skill == Skills.SkillType.Crossbows) &&
      !hit.m_attacker.IsNone() && Latest.TryGetValue(creature, out var attack) &&
      attack.Attacker == hit.m_attacker && Time.time - attack.Started <= Window;
  }

  internal static void Record(Character creature, HitData hit)
  {
    if (Continues(creature, hit)) return;
    var attack = Latest.GetOrCreateValue(creature);
    attack.Attacker = hit.m_attacker;
    attack.Started = Time.time;
  }

  private static bool IsAlerted(BaseAI ai, Character creature, HitData hit)
  {
    return ai.IsAlerted() && !Continues(creature, hit);
  }

  private static float LastSneakAttack(Character creature, HitData hit)
  {
    // A continuing hit sees negative infinity instead of the stored timer, so the timer looks as
    // old as possible.
    return Continues(creature, hit) ? float.NegativeInfinity
      : SneakAttackTime.Invoke(creature);
  }

  private static void StartSneakAttack(Character creature, float time, HitData hit)
  {
    Record(creature, hit);
    SneakAttackTime.Invoke(creature) = time;
  }

  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var isAlerted = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsAlerted));
    var backstabBonus = AccessTools.Field(typeof(HitData), nameof(HitData.m_backstabBonus));
    var time = AccessTools.Field(typeof(Character), "m_backstabTime");

    int alerted = code.FindIndex(x => x.Calls(isAlerted));
    int read = code.FindIndex(x => x.LoadsField(time));
    int write = code.FindIndex(x => x.StoresField(time));
    // Each anchor must occur exactly once and in alert-read-write order. The hit and
    // m_backstabBonus must be loaded right after the alert call, and the creature must be loaded
    // before the read and before the write, because the replacements depend on those stack shapes.
    if (alerted < 0 || code.FindLastIndex(x => x.Calls(isAlerted)) != alerted ||
      code.FindLastIndex(x => x.LoadsField(time)) != read ||
      code.FindLastIndex(x => x.StoresField(time)) != write || alerted >= read || read >= write ||
      alerted + 3 >= code.Count || !code[alerted + 2].IsLdarg(2) ||
      !code[alerted + 3].LoadsField(backstabBonus) ||
      !code[read - 1].IsLdarg(0) || !code[write - 2].IsLdarg(0))
      throw new System.InvalidOperationException(
        "Valheim's sneak attack check changed; expected one alert check and one timer.");

    // Works from the highest index down, so each insert shifts only instructions that are already
    // patched.
    Replace(code, write, nameof(StartSneakAttack));
    Replace(code, read, nameof(LastSneakAttack));
    Replace(code, alerted, nameof(IsAlerted));
    // Adds the creature between the AI and the hit to match IsAlerted(ai, creature, hit), and
    // takes over any branch labels.
    code.Insert(alerted, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[alerted]));
    return code;
  }

  private static void Replace(List<CodeInstruction> code, int index, string method)
  {
    code[index].opcode = OpCodes.Ldarg_2;
    code[index].operand = null;
    code.Insert(index + 1, new CodeInstruction(OpCodes.Call,
      AccessTools.Method(typeof(VolleySneakAttack), method)));
  }

  private sealed class SneakAttack
  {
    internal ZDOID Attacker;
    internal float Started;
  }
}
