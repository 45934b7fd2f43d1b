/*
 * Two game patches for ships and carts. A transpiler on piece removal replaces the single read of
 * the piece's removable flag with CanBeRemoved, which also allows ships and carts that have a
 * container while Control is held. A transpiler on melee attacks inserts a call right after the
 * hit list is sorted, which drops zero-distance hits on the ship under the attacker.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Ships and carts with a container can be dismantled while Control is held; the other removal checks stay native.
[HarmonyPatch(typeof(Player), "RemovePiece")]
internal static class ShipAndCartRemoval
{
    /// <summary>
    /// The Piece reference that the field load would consume becomes CanBeRemoved's argument, so
    /// the stack shape is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions, x => x.LoadsField(AccessTools.Field(typeof(Piece), "m_canBeRemoved")),
            AccessTools.Method(typeof(ShipAndCartRemoval), nameof(CanBeRemoved)),
            1, "The game's piece removal check changed.");

    private static bool CanBeRemoved(Piece piece)
    {
        // Natively removable pieces keep their answer whether or not Control is held.
        if (piece.m_canBeRemoved)
        {
            return true;
        }
        Vagon cart = piece.GetComponent<Vagon>();
        return (piece.GetComponent<Ship>() != null ||
                cart != null && cart.m_container != null) &&
               (ZInput.GetKey(KeyCode.LeftControl, true) || ZInput.GetKey(KeyCode.RightControl, true));
    }
}

// Drops zero-distance melee hits on the ship the attacker stands on.
[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class ShipDeckMelee
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        var sort = AccessTools.Method(typeof(List<RaycastHit>), nameof(List<RaycastHit>.Sort),
            new[] { typeof(System.Comparison<RaycastHit>) });
        int sortCall = code.FindIndex(instruction => instruction.Calls(sort));
        // Exactly one Sort call is required. Zero or several throw, so the patch fails instead of
        // inserting in the wrong place.
        if (sortCall < 0 || code.FindLastIndex(instruction => instruction.Calls(sort)) != sortCall)
        {
            throw new System.InvalidOperationException("Valheim's melee hit sorting changed.");
        }
        // The inserted code pushes the static hit list and this Attack, then calls
        // SkipDeckUnderfoot, which leaves nothing on the stack. Code after the sort therefore sees
        // the filtered list.
        code.InsertRange(sortCall + 1,
        [
            new CodeInstruction(OpCodes.Ldsfld, AccessTools.Field(typeof(Attack), "s_hitList")),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ShipDeckMelee), nameof(SkipDeckUnderfoot))),
        ]);
        return code;
    }

    private static void SkipDeckUnderfoot(List<RaycastHit> hits, Attack attack)
    {
        Ship standingShip = GameFields.AttackCharacter(attack).GetStandingOnShip();
        if (!standingShip)
        {
            return;
        }
        // Iterates backwards so RemoveAt does not shift entries that have not been visited yet.
        for (int index = hits.Count - 1; index >= 0; index--)
        {
            RaycastHit hit = hits[index];
            // Unity reports colliders overlapping a cast's start with zero distance and a zero
            // point. Only such hits on the standing ship are removed, and real hits on it stay.
            if (hit.distance == 0f && hit.point == Vector3.zero &&
                Projectile.FindHitObject(hit.collider) == standingShip.gameObject)
            {
                hits.RemoveAt(index);
            }
        }
    }
}
