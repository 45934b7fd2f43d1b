/*
 * Scales the self damage a ship takes when it hits a floating ice shelf, using
 * Plugin.FloatingIceImpactMultiplier. The transpiler stores FloatingIce's result in a new local at
 * the start of ImpactEffect.OnCollisionEnter. It then routes the float argument of the second
 * DamageTypes.Modify call through Strength.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(ImpactEffect), nameof(ImpactEffect.OnCollisionEnter))]
internal static class FloatingIceShipDamage
{
    /// <summary>
    /// Only impact effects on a ship qualify, only the first contact is checked, and the hit
    /// object's prefab must be one of the ten ice shelf names.
    /// </summary>
    static bool FloatingIce(ImpactEffect impact, Collision collision)
    {
        if (!impact.GetComponent<Ship>() || collision.contactCount == 0)
            return false;
        var hit = Projectile.FindHitObject(collision.GetContact(0).otherCollider);
        if (!hit)
            return false;
        var prefab = Utils.GetPrefabName(hit);
        return prefab == "IceShelf_01" || prefab == "IceShelf_02" || prefab == "IceShelf_03" ||
               prefab == "IceShelf_04" || prefab == "IceShelf_05" || prefab == "IceShelf_06" ||
               prefab == "IceShelf_07" || prefab == "IceShelf_08" || prefab == "IceShelf_09" ||
               prefab == "IceShelf_10";
    }

    /// <summary>
    /// Example: with a multiplier of 0.5, a strength of 2 becomes 1; impacts with anything else
    /// keep their value.
    /// </summary>
    static float Strength(float strength, bool floatingIce) =>
        strength * (floatingIce ? Plugin.FloatingIceImpactMultiplier.Value : 1f);

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var code = instructions.ToList();
        var modify = AccessTools.Method(typeof(HitData.DamageTypes), nameof(HitData.DamageTypes.Modify), new[] { typeof(float) });
        var modifiers = code.Select((instruction, index) => (instruction, index))
            .Where(entry => entry.instruction.Calls(modify)).ToList();
        // modifiers[0] is obstacle damage; [1] is ship self collision damage.
        if (modifiers.Count != 2)
            throw new System.InvalidOperationException("ImpactEffect no longer scales obstacle damage followed by self damage");

        var floatingIce = generator.DeclareLocal(typeof(bool));
        // Inserted directly before the call, so the float already on the stack and the local
        // become Strength's arguments and its result feeds Modify. This insert is done before the
        // one at the start, so the recorded index still points at the call.
        code.InsertRange(modifiers[1].index,
        [
            new(OpCodes.Ldloc, floatingIce),
            new(OpCodes.Call, AccessTools.Method(typeof(FloatingIceShipDamage), nameof(Strength))),
        ]);

        var insertAt = 0;
        var instruction = new CodeInstruction(OpCodes.Ldarg_0);
        // Labels move to the new first instruction so any branch to the method start still runs
        // the setup.
        instruction.labels.AddRange(code[0].labels);
        code[0].labels.Clear();
        code.InsertRange(insertAt,
        [
            instruction,
            new(OpCodes.Ldarg_1),
            new(OpCodes.Call, AccessTools.Method(typeof(FloatingIceShipDamage), nameof(FloatingIce))),
            new(OpCodes.Stloc, floatingIce),
        ]);
        return code;
    }
}
