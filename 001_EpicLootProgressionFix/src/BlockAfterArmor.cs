/*
 * For players, applies resistance and armor to a hit before the block is evaluated, and keeps
 * RPC_Damage from applying them a second time. The BlockAttack prefix converts and reduces the
 * hit, then stores it in reducedHit. The RPC_Damage transpiler sends the later resistance call and
 * both armor calls through wrappers that skip that stored hit. So the prefix must run before
 * RPC_Damage reaches its resistance step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class BlockAfterArmor
{
    /// <summary>
    /// Holds the hit already reduced by ReduceBeforeBlock; it is compared by reference and cleared
    /// by the first armor wrapper call for it.
    /// </summary>
    private static HitData reducedHit;
    private static HitData.DamageModifier reducedHitModifier;

    internal static void Initialize(Harmony harmony)
    {
        // Priority.First runs this prefix ahead of other BlockAttack prefixes, so they see the
        // reduced hit.
        harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.BlockAttack)), prefix: new HarmonyMethod(typeof(BlockAfterArmor), nameof(ReduceBeforeBlock)) { priority = Priority.First });
        harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.RPC_Damage)), transpiler: new HarmonyMethod(typeof(BlockAfterArmor), nameof(ReduceOnce)));
    }

    private static void ReduceBeforeBlock(Humanoid __instance, HitData hit)
    {
        if (__instance is not Player player)
        {
            return;
        }

        BlockedHits.ConvertBeforeBlock(player, hit);
        // The modifier reported here is stored so that the skipped resistance call can still hand
        // it back through its out parameter.
        hit.ApplyResistance(__instance.GetDamageModifiers(WeakSpotOf(__instance, hit.m_weakSpot)), out reducedHitModifier);
        hit.ApplyArmor(__instance.GetBodyArmor());
        reducedHit = hit;
    }

    private static void ApplyResistance(HitData hit, HitData.DamageModifiers modifiers, out HitData.DamageModifier significantModifier)
    {
        if (ReferenceEquals(hit, reducedHit))
        {
            significantModifier = reducedHitModifier;
            return;
        }

        hit.ApplyResistance(modifiers, out significantModifier);
    }

    private static void ApplyArmor(HitData hit, float armor)
    {
        // Armor was already applied before the block, so the first armor call for this hit does
        // nothing except clear the marker.
        if (ReferenceEquals(hit, reducedHit))
        {
            reducedHit = null;
            return;
        }

        hit.ApplyArmor(armor);
    }

    private static IEnumerable<CodeInstruction> ReduceOnce(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var block = AccessTools.Method(typeof(Character), nameof(Character.BlockAttack));
        var resistance = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyResistance), new[] { typeof(HitData.DamageModifiers), typeof(HitData.DamageModifier).MakeByRefType() });
        var armor = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor), new[] { typeof(float) });
        var blockAt = code.FindIndex(instruction => instruction.Calls(block));
        var resistances = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(resistance)).ToList();
        var armors = Enumerable.Range(0, code.Count).Where(i => code[i].Calls(armor)).ToList();
        // Requires exactly one resistance call and two armor calls, with resistance after the
        // block and the first armor call after resistance.
        if (blockAt < 0 || resistances.Count != 1 || armors.Count != 2 || resistances[0] < blockAt || armors[0] < resistances[0])
        {
            throw new System.InvalidOperationException("Valheim's hit order changed; expected the block before one resistance and two armor steps.");
        }

        // The instance becomes the static wrapper's first parameter, so turning the virtual call
        // into a static call leaves the stack unchanged.
        code[resistances[0]].opcode = OpCodes.Call;
        code[resistances[0]].operand = AccessTools.Method(typeof(BlockAfterArmor), nameof(ApplyResistance));
        foreach (var index in armors)
        {
            code[index].opcode = OpCodes.Call;
            code[index].operand = AccessTools.Method(typeof(BlockAfterArmor), nameof(ApplyArmor));
        }

        return code;
    }

    private static readonly System.Func<Character, short, WeakSpot> WeakSpotOf = AccessTools.MethodDelegate<System.Func<Character, short, WeakSpot>>(AccessTools.Method(typeof(Character), nameof(Character.GetWeakSpot)));
}
