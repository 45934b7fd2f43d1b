/*
 * Lets a quick volley of arrows or bolts keep the sneak attack treatment of its first hit. A
 * transpiler on the damage RPC routes the alert check and the sneak attack timer's read and write
 * through this class. The write records who started a volley and when. Later bow or crossbow hits
 * from that attacker within the window skip both the alert check and the stored time.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

// Ranged hits from one attacker shortly after a sneak attack count as part of the same volley.
[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class VolleySneakAttack
{
  private const float Window = 0.25f;

  static readonly AccessTools.FieldRef<Character, float> SneakAttackTime = AccessTools.FieldRefAccess<Character, float>("m_backstabTime");
  /// <summary>
  /// Keyed weakly by creature, so entries don't keep destroyed characters alive.
  /// </summary>
  static readonly ConditionalWeakTable<Character, SneakAttack> Latest = new();

  sealed class SneakAttack
  {
    internal ZDOID Attacker;
    internal float Started;
  }

  /// <summary>
  /// If a first arrow at 10.00 s starts a volley, the same attacker's arrow at 10.20 s continues it
  /// and one at 10.30 s does not. Continuing hits don't move Started, so the window counts from the
  /// first hit.
  /// </summary>
  internal static bool Continues(Character creature, HitData hit)
  {
    if (hit.m_skill != Skills.SkillType.Bows && hit.m_skill != Skills.SkillType.Crossbows) return false;

    return !hit.m_attacker.IsNone() && Latest.TryGetValue(creature, out var latest) && latest.Attacker == hit.m_attacker &&
           Time.time - latest.Started <= Window;
  }

  internal static void Record(Character creature, HitData hit)
  {
    if (Continues(creature, hit)) return;

    var latest = Latest.GetOrCreateValue(creature);
    latest.Attacker = hit.m_attacker;
    latest.Started = Time.time;
  }

  static bool IsAlerted(BaseAI ai, Character creature, HitData hit) => ai.IsAlerted() && !Continues(creature, hit);

  /// <summary>
  /// A continuing hit reads negative infinity instead of the stored time.
  /// </summary>
  static float LastSneakAttack(Character creature, HitData hit) =>
    Continues(creature, hit) ? float.NegativeInfinity : SneakAttackTime(creature);

  static void StartSneakAttack(Character creature, float time, HitData hit)
  {
    Record(creature, hit);
    SneakAttackTime(creature) = time;
  }

  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var alertCall = AccessTools.Method(typeof(BaseAI), "IsAlerted");
    var bonus = AccessTools.Field(typeof(HitData), nameof(HitData.m_backstabBonus));
    var timer = AccessTools.Field(typeof(Character), "m_backstabTime");

    Predicate<CodeInstruction> checksAlert = x => x.Calls(alertCall);
    Predicate<CodeInstruction> readsTimer = x => x.LoadsField(timer);
    Predicate<CodeInstruction> writesTimer = x => x.StoresField(timer);

    var check = code.FindIndex(checksAlert);
    var read = code.FindIndex(readsTimer);
    var write = code.FindIndex(writesTimer);
    var single = check >= 0 &&
                 code.FindLastIndex(checksAlert) == check &&
                 code.FindLastIndex(readsTimer) == read &&
                 code.FindLastIndex(writesTimer) == write;
    // Rejects the method unless each target occurs exactly once, ordered alert check, timer read,
    // timer write. It also requires the hit and its bonus field two and three instructions after
    // the alert call, and the creature loaded right before the read and two before the write.
    if (!single || check >= read || read >= write || check + 3 >= code.Count ||
        !code[check + 2].IsLdarg(2) || !code[check + 3].LoadsField(bonus) ||
        !code[read - 1].IsLdarg(0) || !code[write - 2].IsLdarg(0))
      throw new InvalidOperationException("Valheim's sneak attack check changed; expected one alert check and one timer.");

    // Later indices first, so the earlier ones stay valid.
    Replace(code, write, nameof(StartSneakAttack));
    Replace(code, read, nameof(LastSneakAttack));
    Replace(code, check, nameof(IsAlerted));
    // The alert replacement also needs the creature between the AI and the hit. It is loaded here
    // and takes over the labels that pointed at the old call.
    code.Insert(check, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[check]));
    return code;
  }

  // Swaps the instruction for a load of the hit and a call to this class's replacement.
  static void Replace(List<CodeInstruction> code, int index, string method)
  {
    code[index].opcode = OpCodes.Ldarg_2;
    code[index].operand = null;
    code.Insert(index + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(VolleySneakAttack), method)));
  }
}
