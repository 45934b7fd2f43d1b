/*
 * Rewrites the IL of three methods with one transpiler. In CheckRequirements, it changes the bool
 * pushed just before the HasEffect call that follows the MustHaveEffectTypes load from false to
 * true. In CanSocket and CanCoexist, it redirects the CheckRequirements call to CheckSocket or
 * CheckRemainingSockets. Those methods temporarily swap the magic item's effects or sockets, call
 * the real CheckRequirements and restore the lists in finally. Each target must yield exactly one
 * rewrite, or the transpiler throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using HarmonyLib;

namespace EpicLootProgressionFix;

// A socketed gem's prerequisites are checked against the equipment's rolled
// effects only: the must-have lookup in CheckRequirements is switched to the
// rolled-only form, and the socket checks call it with the rolled effects
// beside the gem.
[HarmonyPatch]
internal static class SocketedEffectPrerequisites
{
    /// <summary>
    /// Selects the nine-parameter overload by its exact types. The two check methods below take the
    /// same parameters, with the instance moved to first.
    /// </summary>
    private static readonly MethodInfo Requirements = AccessTools.Method(
        typeof(MagicItemEffectRequirements), nameof(MagicItemEffectRequirements.CheckRequirements),
        new[]
        {
            typeof(ItemDrop.ItemData), typeof(MagicItem), typeof(RequirementFailure).MakeByRefType(),
            typeof(string).MakeByRefType(), typeof(string), typeof(bool), typeof(bool), typeof(bool), typeof(bool)
        });

    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return Requirements;
        yield return AccessTools.Method(typeof(ShardSocketManager), nameof(ShardSocketManager.CanSocket));
        yield return AccessTools.Method(typeof(ShardSocketManager), nameof(ShardSocketManager.CanCoexist));
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var code = instructions.ToList();
        var mustHaveEffects = AccessTools.Field(
            typeof(MagicItemEffectRequirements), nameof(MagicItemEffectRequirements.MustHaveEffectTypes));
        var hasEffect = AccessTools.Method(typeof(MagicItem), nameof(MagicItem.HasEffect));
        // Set by the first MustHaveEffectTypes load and never reset, so any HasEffect call after
        // that load matches.
        bool inMustHaveIteration = false;
        int hits = 0;
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction instruction = code[i];
            if (__originalMethod.DeclaringType == typeof(MagicItemEffectRequirements))
            {
                if (instruction.LoadsField(mustHaveEffects))
                {
                    inMustHaveIteration = true;
                }

                if (!inMustHaveIteration || !instruction.Calls(hasEffect))
                {
                    continue;
                }

                // The argument just before the call must be a literal false. Any other shape
                // throws rather than being patched.
                if (i == 0 || code[i - 1].opcode != OpCodes.Ldc_I4_0)
                {
                    throw new InvalidOperationException(
                        "Expected a rolled-only prerequisite lookup.");
                }
                code[i - 1].opcode = OpCodes.Ldc_I4_1;
            }
            else if (instruction.Calls(Requirements))
            {
                bool coexist = __originalMethod.Name == nameof(ShardSocketManager.CanCoexist);
                if (coexist)
                {
                    // The equipment's other sockets, from __2.
                    code.Insert(i++, new CodeInstruction(OpCodes.Ldarg_2).WithLabels(instruction.labels));
                    // The call's labels now sit on the inserted ldarg.2, so any branch to the call
                    // still pushes the extra argument. The i++ above leaves i on the call itself.
                    instruction.labels.Clear();
                }
                // A static method taking the instance as its first parameter consumes the same
                // stack as the instance call did. Only the opcode and the target change.
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(SocketedEffectPrerequisites),
                    coexist ? nameof(CheckRemainingSockets) : nameof(CheckSocket));
            }
            else
            {
                continue;
            }
            hits++;
        }

        // Zero or several rewrites mean the IL has an unexpected shape, and the exception stops
        // that patch.
        if (hits != 1)
        {
            throw new InvalidOperationException(
                $"Expected one socket prerequisite check in {__originalMethod.Name}");
        }
        return code;
    }

    // The check with the item's sockets replaced by the gems that remain
    // beside the candidate.
    private static bool CheckRemainingSockets(MagicItemEffectRequirements requirements,
        ItemDrop.ItemData item, MagicItem magic, out RequirementFailure failure,
        out string? conflict, string effectType, bool lootRoll, bool augmentRoll,
        bool runeRoll, bool itemTypeGating,
        IEnumerable<ItemDrop.ItemData> residents)
    {
        // Each co-resident gem that has an effect becomes a bare SocketedEffect carrying only that
        // effect.
        var retained = new List<SocketedEffect>();
        foreach (ItemDrop.ItemData resident in residents)
        {
            if (ShardSocketManager.ResolveSocketedEffect(item,
                resident, out MagicItemEffect socketedEffect,
                out ShardType _, out ItemRarity _) && socketedEffect != null)
            {
                retained.Add(new SocketedEffect { Effect = socketedEffect });
            }
        }

        List<SocketedEffect> posted = magic.Sockets;
        // Anything reading magic.Sockets during the check sees the swapped list. finally puts the
        // original back even if the check throws.
        magic.Sockets = retained;
        try
        {
            return CheckSocket(requirements, item, magic, out failure,
                out conflict, effectType, lootRoll, augmentRoll, runeRoll, itemTypeGating);
        }
        finally
        {
            magic.Sockets = posted;
        }
    }

    private static bool CheckSocket(MagicItemEffectRequirements requirements,
        ItemDrop.ItemData item, MagicItem magic, out RequirementFailure failure,
        out string? conflict, string effectType, bool lootRoll, bool augmentRoll,
        bool runeRoll, bool itemTypeGating)
    {
        // Only the rolled effects beside the candidate are checked.
        List<MagicItemEffect> posted = magic.Effects;
        // ToList runs the filter before the assignment. A deferred query would read magic.Effects
        // after it had been replaced by the query itself.
        magic.Effects = SocketConflicts.RolledBeside(magic, effectType).ToList();
        try
        {
            return requirements.CheckRequirements(item, magic,
                out failure, out conflict, effectType, lootRoll, augmentRoll, runeRoll, itemTypeGating);
        }
        finally
        {
            magic.Effects = posted;
        }
    }
}
