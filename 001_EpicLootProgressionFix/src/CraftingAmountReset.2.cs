/*
 * Connects to an optional batch-crafting plugin by reading its static fields through reflection,
 * and does nothing when that plugin is not loaded. CraftingAmountReset puts the plugin's amount
 * back to 1 when the inventory closes. When a different recipe or upgrade item is selected, it
 * also cancels a running or queued batch, using a flag set during DoCrafting to tolerate the
 * upgrade item being reselected. CraftingBonus rewrites the game's bonus accumulation in
 * DoCrafting and blocks the plugin's streak postfix. CraftingFavoritesIndicator keeps the plugin's
 * star glow equal to its favorites-only flag.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

internal static class CraftingAmountReset
{
    /// <summary>
    /// Resolved when the type loads, while the plugin's own fields are only looked up in
    /// Initialize.
    /// </summary>
    private static readonly System.Reflection.FieldInfo Selection = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly System.Reflection.FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static AccessTools.FieldRef<int> amount;
    private static AccessTools.FieldRef<TMP_InputField> amountBox;
    private static AccessTools.FieldRef<bool> wasCrafting;
    private static AccessTools.FieldRef<bool> queueNextCraft;
    private static System.Reflection.PropertyInfo selectedRecipe;
    private static System.Reflection.PropertyInfo selectedItem;
    /// <summary>
    /// True only while DoCrafting runs, so that a recipe reselection during completion can match
    /// the upgrade item by grid position.
    /// </summary>
    private static bool completingCraft;
    /// <summary>
    /// Every reflected member is checked for existence, static-ness and type before any patch is
    /// applied, so a partial mismatch patches nothing.
    /// </summary>
    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out BepInEx.PluginInfo crafting))
        {
            return;
        }

        Type type = crafting.Instance.GetType().Assembly.GetType("AzuAntiArthriticCrafting.Patches.AAACraft");
        var amountField = type == null ? null : AccessTools.Field(type, "amount");
        var amountBoxField = type == null ? null : AccessTools.Field(type, "inputAmount");
        Type updateType = type?.GetNestedType("InventoryGui_UpdateRecipe_AAACraft", AccessTools.all);
        var active = updateType == null ? null : AccessTools.Field(updateType, "wasCrafting");
        var queued = updateType == null ? null : AccessTools.Field(updateType, "queueNextCraft");
        Type selectionType = Selection?.FieldType;
        selectedRecipe = selectionType?.GetProperty("Recipe");
        selectedItem = selectionType?.GetProperty("ItemData");
        if (amountField == null || !amountField.IsStatic || amountField.FieldType != typeof(int) ||
            amountBoxField == null || !amountBoxField.IsStatic || amountBoxField.FieldType != typeof(TMP_InputField) ||
            active == null || !active.IsStatic || active.FieldType != typeof(bool) ||
            queued == null || !queued.IsStatic || queued.FieldType != typeof(bool) ||
            selectedRecipe?.PropertyType != typeof(Recipe) ||
            selectedItem?.PropertyType != typeof(ItemDrop.ItemData) ||
            Available == null)
        {
            throw new InvalidOperationException("AAA_Crafting's crafting amount, queue or recipe selection moved.");
        }

        amount = AccessTools.StaticFieldRefAccess<int>(amountField);
        amountBox = AccessTools.StaticFieldRefAccess<TMP_InputField>(amountBoxField);
        wasCrafting = AccessTools.StaticFieldRefAccess<bool>(active);
        queueNextCraft = AccessTools.StaticFieldRefAccess<bool>(queued);
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.Hide)),
            postfix: new HarmonyMethod(typeof(CraftingAmountReset), nameof(ResetAmount)));

        // Selecting a different recipe stops active batches and resets the amount box.
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.SetRecipe), [typeof(int), typeof(bool)]),
            postfix: new HarmonyMethod(typeof(CraftingAmountReset), nameof(CancelChangedRecipe)));

        // While a craft completes, a reselected upgrade item at the same grid position still counts as the same craft.
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)),
            prefix: new HarmonyMethod(typeof(CraftingAmountReset), nameof(BeginCraftCompletion)),
            postfix: new HarmonyMethod(typeof(CraftingAmountReset), nameof(EndCraftCompletion)));
        log.LogInfo("AAA_Crafting resets its amount on close and cancels active batches when the recipe changes.");
    }

    /// <summary>
    /// Postfix on SetRecipe. The ___ parameters are the game's current craft state.
    /// </summary>
    private static void CancelChangedRecipe(InventoryGui __instance, int index, Recipe ___m_craftRecipe,
        ItemDrop.ItemData ___m_craftUpgradeItem, float ___m_craftTimer)
    {
        // A negative index leaves the selection as the game set it; otherwise the selection is
        // taken from the available-recipes list at that index.
        if (index >= 0)
        {
            // Keep the game's crafting stack and AAA_Crafting's selection, queue count and button prompt together.
            Selection.SetValue(__instance, ((System.Collections.IList)Available.GetValue(__instance))[index]);
        }

        // A negative craft timer with neither plugin flag set means nothing is running or queued,
        // so there is nothing to cancel.
        if (___m_craftTimer < 0f && !wasCrafting() && !queueNextCraft())
        {
            return;
        }

        object selected = Selection.GetValue(__instance);
        ItemDrop.ItemData selectedData = (ItemDrop.ItemData)selectedItem.GetValue(selected);
        // Same recipe and same upgrade object keeps the batch. During completion, an upgrade item
        // at the same grid position also counts, since the game may present a different ItemData
        // object for it.
        if ((Recipe)selectedRecipe.GetValue(selected) == ___m_craftRecipe && (ReferenceEquals(selectedData, ___m_craftUpgradeItem) ||
            (completingCraft && selectedData != null && ___m_craftUpgradeItem != null && selectedData.m_gridPos == ___m_craftUpgradeItem.m_gridPos)))
        {
            return;
        }

        wasCrafting() = false;
        queueNextCraft() = false;
        __instance.m_craftCancelButton.onClick.Invoke();
        ResetAmount();
    }

    /// <summary>
    /// Keeps the previous flag in __state so a nested DoCrafting restores it instead of clearing
    /// it.
    /// </summary>
    private static void BeginCraftCompletion(out bool __state)
    {
        __state = completingCraft;
        completingCraft = true;
    }

    private static void EndCraftCompletion(bool __state)
    {
        completingCraft = __state;
    }

    /// <summary>
    /// Stops the plugin's batch flags and resets the amount, without pressing the game's cancel
    /// button.
    /// </summary>
    internal static void StopQueuedCrafts()
    {
        wasCrafting() = false;
        queueNextCraft() = false;
        ResetAmount();
    }

    /// <summary>
    /// Skips the write when the amount is already 1. SetTextWithoutNotify updates the box without
    /// raising its change events.
    /// </summary>
    private static void ResetAmount()
    {
        if (amount() == 1)
        {
            return;
        }

        amount() = 1;
        TMP_InputField input = amountBox();
        if (input != null)
        {
            input.SetTextWithoutNotify("1");
        }
    }
}

/// <summary>Makes each crafting bonus add one full craft and disables AAA_Crafting's sequential bonus streak.</summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
internal static class CraftingBonus
{
#pragma warning disable CS8625
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe> CraftRecipe =
        AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");

    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> CraftUpgradeItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");
#pragma warning restore CS8625

    internal static void Initialize(Harmony harmony, ManualLogSource logger)
    {
        if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out BepInEx.PluginInfo crafting))
        {
            return;
        }

        System.Reflection.MethodInfo skillBonus = AccessTools.Method(
            crafting.Instance?.GetType().Assembly.GetType("AzuAntiArthriticCrafting.Patches.SequentialSkillBonus"),
            "Postfix");
        if (skillBonus == null)
        {
            throw new InvalidOperationException("AAA_Crafting's sequential skill bonus changed.");
        }

        // A prefix returning false makes Harmony skip the plugin's streak postfix entirely.
        harmony.Patch(skillBonus, prefix: new HarmonyMethod(typeof(CraftingBonus), nameof(SkipStreak)));
        logger.LogInfo("AAA_Crafting's sequential bonus streak is disabled; each crafting bonus adds one full craft.");
    }

    private static bool SkipStreak()
    {
        return false;
    }

    // Each bonus roll adds the recipe's full amount, unless a new item would no longer fit in the inventory.
    private static int BonusPerRoll(int bonusAmount, InventoryGui gui, int amount)
    {
        Recipe recipe = CraftRecipe(gui);
        ItemDrop.ItemData upgrade = CraftUpgradeItem(gui);
        int itemAmount = bonusAmount * recipe.GetAmount(upgrade == null ? 1 : upgrade.m_quality + 1, out _, out _, 1);
        if (upgrade == null && !Player.m_localPlayer.GetInventory().CanAddItem(recipe.m_item.gameObject, amount + itemAmount))
        {
            return 0;
        }

        return itemAmount;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, System.Reflection.Emit.ILGenerator generator)
    {
        var source = instructions.ToList();
        System.Reflection.FieldInfo bonusAmount = AccessTools.Field(typeof(InventoryGui), "m_craftBonusAmount");
        int bonus = source.FindIndex(x => x.LoadsField(bonusAmount));
        // Requires exactly one read of m_craftBonusAmount followed by: add, store X, load Y, load
        // X, add, store Y. In other words X = v + bonus and then Y = Y + X.
        if (bonus < 0 || source.FindLastIndex(x => x.LoadsField(bonusAmount)) != bonus || bonus + 6 >= source.Count ||
            source[bonus + 1].opcode != System.Reflection.Emit.OpCodes.Add || !source[bonus + 2].IsStloc() ||
            !source[bonus + 3].IsLdloc() || !source[bonus + 4].IsLdloc() || !SameLocal(source[bonus + 4], source[bonus + 2]) ||
            source[bonus + 5].opcode != System.Reflection.Emit.OpCodes.Add || !source[bonus + 6].IsStloc() ||
            !SameLocal(source[bonus + 6], source[bonus + 3]))
        {
            throw new InvalidOperationException("Valheim's crafting bonus changed; expected one bonus accumulation.");
        }

        // amount = amount + BonusPerRoll(bonus, this, amount), so the inventory check includes the growing amount.
        var bonusPerRoll = generator.DeclareLocal(typeof(int));
        source[bonus + 4].opcode = System.Reflection.Emit.OpCodes.Ldloc;
        source[bonus + 4].operand = bonusPerRoll;
        // The inserted instructions call BonusPerRoll(bonus, this, Y) and keep its result in the
        // new local. Y then grows by that per-roll result instead of by X. The collection is built
        // before insertion, so source[bonus + 3] is still the original load of Y.
        source.InsertRange(bonus + 1, [
            new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0),
            new CodeInstruction(source[bonus + 3].opcode, source[bonus + 3].operand),
            new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(CraftingBonus), nameof(BonusPerRoll))),
            new CodeInstruction(System.Reflection.Emit.OpCodes.Dup),
            new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc, bonusPerRoll)
        ]);
        return source;
    }

    private static bool SameLocal(CodeInstruction first, CodeInstruction second)
    {
        // Matches by local index, because the store and load instructions may carry separate
        // LocalVariableInfo objects.
        return first.operand is System.Reflection.LocalVariableInfo f && second.operand is System.Reflection.LocalVariableInfo s && f.LocalIndex == s.LocalIndex;
    }
}

/// <summary>Keeps AAA_Crafting's star control aligned with its actual favorites-only filter.</summary>
internal static class CraftingFavoritesIndicator
{
    private static AccessTools.FieldRef<bool> favoritesOnly;
    private static AccessTools.FieldRef<Button> favoritesButton;
    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out BepInEx.PluginInfo crafting))
        {
            return;
        }

        Type manager = crafting.Instance.GetType().Assembly.GetType(
            "AzuAntiArthriticCrafting.RecipeTracking.Favoriting.FavoriteManager", true);
        favoritesOnly = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(manager, "favoritesOnly"));
        favoritesButton = AccessTools.StaticFieldRefAccess<Button>(AccessTools.Field(manager, "favoritingTogglingButton"));
        harmony.Patch(AccessTools.Method(manager, "ToggleFavoritesOnlyMode", Type.EmptyTypes),
            postfix: new HarmonyMethod(typeof(CraftingFavoritesIndicator), nameof(RefreshIndicator)));
        harmony.Patch(AccessTools.Method(manager, "BuildRightFilterRow", [typeof(InventoryGui)]),
            postfix: new HarmonyMethod(typeof(CraftingFavoritesIndicator), nameof(ConfigureButton)));
        log.LogInfo("AAA_Crafting's favorites star highlights the actual filter state for clicks and keyboard shortcuts.");
    }

    /// <summary>
    /// Runs after the plugin builds its filter row and forces the star to be clickable. Removing
    /// the listener before adding it prevents duplicate handlers when the row is rebuilt.
    /// </summary>
    private static void ConfigureButton()
    {
        Button button = favoritesButton();
        if (button == null)
        {
            return;
        }

        button.interactable = true;
        button.onClick.RemoveListener(RefreshIndicator);
        button.onClick.AddListener(RefreshIndicator);
        RefreshIndicator();
    }

    /// <summary>
    /// Called after clicks and after the plugin's toggle, which covers keyboard shortcuts too. If
    /// the button or its Glow child is missing, nothing changes.
    /// </summary>
    private static void RefreshIndicator()
    {
        Button button = favoritesButton();
        // The Glow child is the golden star; tinting Image.color would also tint the black border.
        Transform glow = button == null ? null : button.transform.Find("Glow");
        if (glow != null)
        {
            glow.gameObject.SetActive(favoritesOnly());
        }
    }
}
