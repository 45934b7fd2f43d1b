/*
 * Rewrites InventoryGui.DoCrafting so each crafting bonus adds the bonus count times the recipe's
 * yield, as computed by BonusPerRoll. When AAA_Crafting is loaded, it also blocks that plugin's
 * SequentialSkillBonus postfix. The transpiler finds the single read of m_craftBonusAmount and
 * checks the seven instructions that add it into two locals before it changes anything.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;

namespace EpicLootProgressionFix;

/// <summary>Makes each crafting bonus add the recipe's full yield. Also disables AAA_Crafting's sequential bonus streak.</summary>
[HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
internal static class CraftingBonus
{
    internal static void Initialize(IntegrationPatches harmony, ManualLogSource logger)
    {
        if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out BepInEx.PluginInfo advanced))
        {
            return;
        }
        MethodInfo postfix = AccessTools.Method(advanced.Instance?.GetType().Assembly.GetType("AzuAntiArthriticCrafting.Patches.SequentialSkillBonus"), "Postfix");
        if (postfix == null)
        {
            throw new InvalidOperationException("AAA_Crafting's sequential skill bonus changed.");
        }
        // A prefix that returns false makes Harmony skip the patched postfix entirely.
        harmony.Patch(postfix, prefix: new HarmonyMethod(typeof(CraftingBonus), nameof(SkipStreak)));
        logger.LogInfo("AAA_Crafting's sequential bonus streak is disabled; each crafting bonus adds one full craft.");
    }

    private static bool SkipStreak()
    {
        return false;
    }
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

    private static int BonusPerRoll(int bonusAmount, InventoryGui gui, int amount)
    {
        Recipe recipe = CraftRecipe(gui);
        ItemDrop.ItemData upgrade = CraftUpgradeItem(gui);
        // Yield is looked up at quality 1 for a new item and one above the current quality for an
        // upgrade; a bonus of 2 on a recipe that yields 3 gives 6.
        int result = bonusAmount * recipe.GetAmount(upgrade == null ? 1 : upgrade.m_quality + 1, out _, out _);
        // A new item gets no bonus when the whole stack would not fit in the inventory.
        if (upgrade == null && !Player.m_localPlayer.GetInventory().CanAddItem(recipe.m_item.gameObject, amount + result))
        {
            // amount is the running total the transpiler passes in, so with 5 counted and a bonus
            // of 6, a stack of 11 must fit.
            return 0;
        }
        return result;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo bonusAmount = AccessTools.Field(typeof(InventoryGui), "m_craftBonusAmount");
        // Require the exact accumulation pattern so an upstream change fails loudly instead of counting a bonus twice.
        int accumulate = code.FindIndex(x => x.LoadsField(bonusAmount));
        // Expected shape: ldfld bonus, add, stloc A, ldloc B, ldloc A, add, stloc B, so A holds a
        // sum that includes the bonus and B is increased by A.
        if (accumulate < 0 || code.FindLastIndex(x => x.LoadsField(bonusAmount)) != accumulate || accumulate + 6 >= code.Count ||
            code[accumulate + 1].opcode != OpCodes.Add || !code[accumulate + 2].IsStloc() || !code[accumulate + 3].IsLdloc() || !code[accumulate + 4].IsLdloc() || !SameLocal(code[accumulate + 4], code[accumulate + 2]) || code[accumulate + 5].opcode != OpCodes.Add || !code[accumulate + 6].IsStloc() || !SameLocal(code[accumulate + 6], code[accumulate + 3]))
        {
            throw new InvalidOperationException("Valheim's crafting bonus changed; expected one bonus accumulation.");
        }
        LocalBuilder accumulated = generator.DeclareLocal(typeof(int));
        // The ldloc A is retargeted before InsertRange shifts indices by five; afterwards B grows
        // by BonusPerRoll's saved result instead of by A, while A still receives its sum.
        code[accumulate + 4].opcode = OpCodes.Ldloc;
        code[accumulate + 4].operand = accumulated;
        code.InsertRange(accumulate + 1, new[] {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(code[accumulate + 3].opcode, code[accumulate + 3].operand),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(CraftingBonus), nameof(BonusPerRoll))),
            new CodeInstruction(OpCodes.Dup),
            new CodeInstruction(OpCodes.Stloc, accumulated),
        });
        return code;
    }

    private static bool SameLocal(CodeInstruction first, CodeInstruction second)
    {
        return first.operand is LocalVariableInfo left && second.operand is LocalVariableInfo right && left.LocalIndex == right.LocalIndex;
    }
}
