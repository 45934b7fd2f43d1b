/*
 * Halts a JotunWarrior's charge attack at its target: a prefix on Character.ApplyRootMotion
 * measures how far the target sits from the charge's landing point and, when close enough, drops
 * the horizontal root motion.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class KrigenCharge
{
  private const string Krigen = "JotunWarrior";
  private const string Charge = "attack_charge";

  private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack =
    AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");

  private static readonly AccessTools.FieldRef<Character, Vector3> RootMotion =
    AccessTools.FieldRefAccess<Character, Vector3>("m_rootMotion");

  internal static void Initialize(IntegrationPatches harmony)
  {
    var method = AccessTools.Method(typeof(Character), "ApplyRootMotion")
      ?? throw new System.InvalidOperationException("Character's root motion moved.");
    harmony.Patch(method, prefix: new HarmonyMethod(typeof(KrigenCharge), nameof(StopAtTarget)));
  }

  private static void StopAtTarget(Character __instance)
  {
    if (__instance is not Humanoid humanoid || humanoid.IsPlayer() || !humanoid.InAttack()) return;

    var attack = CurrentAttack(humanoid);
    if (attack == null || attack.m_attackAnimation != Charge) return;

    var ai = humanoid.GetBaseAI() as MonsterAI;
    var target = ai == null ? null : GameFields.TargetCreature(ai);
    if (!target || Utils.GetPrefabName(humanoid.gameObject) != Krigen) return;

    var position = humanoid.transform.position + humanoid.transform.forward * attack.m_attackRange;
    var offset = target.transform.position - position;
    offset.y = 0f;
    // Compares flat distance only; with range 3, ray width 2 and target radius 0.5, the charge
    // stops once the target is within 1.5 of the point 3 ahead.
    if (offset.magnitude > attack.m_attackRayWidth * 0.5f + target.GetRadius()) return;

    var motion = RootMotion(humanoid);
    // Keeps the y component so only horizontal travel stops.
    RootMotion(humanoid) = new Vector3(0f, motion.y, 0f);
  }
}
