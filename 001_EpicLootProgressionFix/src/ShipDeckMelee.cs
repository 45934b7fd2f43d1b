/*
 * Drops, from the melee hit list, zero-distance hits at the origin on the ship the attacker stands
 * on. A transpiler inserts a call right after the single List<RaycastHit>.Sort in
 * Attack.DoMeleeAttack, passing the static Attack.s_hitList and the attack.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
internal static class ShipDeckMelee
{
  private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
  {
    List<CodeInstruction> code = [.. instructions];
    System.Reflection.MethodInfo sort = AccessTools.Method(typeof(List<RaycastHit>), nameof(List<RaycastHit>.Sort), [typeof(System.Comparison<RaycastHit>)]);
    int first = code.FindIndex(instruction => instruction.Calls(sort));
    // Exactly one Sort call is required. With none or several, the patch throws instead of
    // guessing where to insert.
    if (first < 0 || code.FindLastIndex(instruction => instruction.Calls(sort)) != first)
      throw new System.InvalidOperationException("Valheim's melee hit sorting changed.");
    // The inserted code pushes two arguments for a void call that consumes both, so the stack is
    // the same afterwards and the filter sees the list already sorted.
    code.InsertRange(first + 1,
    [
      new CodeInstruction(OpCodes.Ldsfld, AccessTools.Field(typeof(Attack), nameof(Attack.s_hitList))),
      new CodeInstruction(OpCodes.Ldarg_0),
      new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ShipDeckMelee), nameof(SkipDeckUnderfoot)))
    ]);
    return code;
  }

  private static void SkipDeckUnderfoot(List<RaycastHit> hits, Attack attack)
  {
    Ship ship = GameFields.AttackCharacter(attack).GetStandingOnShip();
    if (!ship) return;
    // Iterates backwards so that RemoveAt never shifts entries that have not been checked yet.
    for (int index = hits.Count - 1; index >= 0; index--)
    {
      RaycastHit hit = hits[index];
      // Hits on the ship with any distance or a nonzero point stay in the list, and so do zero
      // hits on other objects.
      if (hit.distance == 0 && hit.point == Vector3.zero && Projectile.FindHitObject(hit.collider) == ship.gameObject)
        hits.RemoveAt(index);
    }
  }
}
