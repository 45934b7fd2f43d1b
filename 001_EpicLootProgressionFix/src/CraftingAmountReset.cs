/*
 * Works with AAA_Crafting only when that plugin is loaded. Initialize finds its static amount,
 * input box and queue flags by reflection, checks their types, and then patches InventoryGui.
 * Closing the inventory sets the amount back to 1. Choosing a different recipe or upgrade item
 * while a craft is running or queued clears both queue flags, presses the cancel button and resets
 * the amount. A flag that stays raised for the length of DoCrafting lets a different upgrade
 * object in the same grid slot count as the same batch.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>Resets AAA_Crafting's crafting amount when the inventory closes. It also cancels AAA_Crafting's active or queued batch when the selected recipe changes.</summary>
internal static class CraftingAmountReset
{
    private static readonly FieldInfo Selection = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
    private static readonly FieldInfo Available = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    /// <summary>
    /// Ref accessors into AAA_Crafting's static fields; they stay null without the plugin and are
    /// set only alongside the patches that use them.
    /// </summary>
    private static AccessTools.FieldRef<int> amount;
    private static AccessTools.FieldRef<TMP_InputField> amountBox;
    private static AccessTools.FieldRef<bool> wasCrafting;
    private static AccessTools.FieldRef<bool> queueNextCraft;
    private static PropertyInfo selectedRecipe;
    private static PropertyInfo selectedItem;
    /// <summary>
    /// True only between the DoCrafting prefix and its finalizer.
    /// </summary>
    private static bool completingCraft;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        // Without AAA_Crafting, Valheim retains its ordinary amount persistence.
        if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out BepInEx.PluginInfo advanced))
        {
            return;
        }
        Type type = advanced.Instance.GetType().Assembly.GetType("AzuAntiArthriticCrafting.Patches.AAACraft");
        FieldInfo amountField = type == null ? null : AccessTools.Field(type, "amount");
        FieldInfo amountBoxField = type == null ? null : AccessTools.Field(type, "inputAmount");
        Type updateState = type?.GetNestedType("InventoryGui_UpdateRecipe_AAACraft", BindingFlags.Public | BindingFlags.NonPublic);
        FieldInfo wasCraftingField = updateState == null ? null : AccessTools.Field(updateState, "wasCrafting");
        FieldInfo queueField = updateState == null ? null : AccessTools.Field(updateState, "queueNextCraft");
        Type selectionType = Selection?.FieldType;
        selectedRecipe = selectionType?.GetProperty("Recipe");
        selectedItem = selectionType?.GetProperty("ItemData");
        // Every reflected member must exist, be static and have the expected type; any mismatch
        // throws before a field ref is stored or a patch is applied.
        if (amountField == null || !amountField.IsStatic || amountField.FieldType != typeof(int) ||
            amountBoxField == null || !amountBoxField.IsStatic || amountBoxField.FieldType != typeof(TMP_InputField) ||
            wasCraftingField == null || !wasCraftingField.IsStatic || wasCraftingField.FieldType != typeof(bool) ||
            queueField == null || !queueField.IsStatic || queueField.FieldType != typeof(bool) ||
            selectedRecipe?.PropertyType != typeof(Recipe) || selectedItem?.PropertyType != typeof(ItemDrop.ItemData) || Available == null)
        {
            throw new InvalidOperationException("AAA_Crafting's crafting amount, queue or recipe selection moved.");
        }
        amount = AccessTools.StaticFieldRefAccess<int>(amountField);
        amountBox = AccessTools.StaticFieldRefAccess<TMP_InputField>(amountBoxField);
        wasCrafting = AccessTools.StaticFieldRefAccess<bool>(wasCraftingField);
        queueNextCraft = AccessTools.StaticFieldRefAccess<bool>(queueField);
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Hide"), postfix: new HarmonyMethod(typeof(CraftingAmountReset), nameof(ResetAmount)));
        // A changed selection cancels the active or queued batch.
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "SetRecipe",
                new[] { typeof(int), typeof(bool) }),
            postfix: new HarmonyMethod(typeof(CraftingAmountReset), nameof(CancelChangedRecipe)));
        // The prefix and finalizer bracket DoCrafting; the finalizer runs even if DoCrafting
        // throws, so the flag cannot stay set.
        harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"),
            prefix: new HarmonyMethod(typeof(CraftingAmountReset), nameof(BeginCraftCompletion)),
            finalizer: new HarmonyMethod(typeof(CraftingAmountReset), nameof(EndCraftCompletion)));
        log.LogInfo("AAA_Crafting resets its amount on close and cancels active batches when the recipe changes.");
    }

    // First the selection is synced with the chosen recipe.
    // Then an active or queued batch is cancelled if its recipe or upgrade item no longer matches that selection.
    private static void CancelChangedRecipe(InventoryGui __instance, int index, Recipe ___m_craftRecipe, ItemDrop.ItemData ___m_craftUpgradeItem, float ___m_craftTimer)
    {
        if (index >= 0)
        {
            // index is a position in m_availableRecipes; a negative index leaves the selection
            // unchanged.
            Selection.SetValue(__instance, ((System.Collections.IList)Available.GetValue(__instance))[index]);
        }
        // There is nothing to cancel when the timer is negative and AAA_Crafting has neither a
        // running nor a queued batch.
        if (___m_craftTimer < 0 && !wasCrafting() && !queueNextCraft())
        {
            return;
        }
        object selected = Selection.GetValue(__instance);
        ItemDrop.ItemData selectedUpgrade = (ItemDrop.ItemData)selectedItem.GetValue(selected);
        // The batch is kept when the recipe matches and the upgrade is the same object; while
        // DoCrafting runs, a different object at the same m_gridPos also matches.
        if ((Recipe)selectedRecipe.GetValue(selected) == ___m_craftRecipe &&
            (ReferenceEquals(selectedUpgrade, ___m_craftUpgradeItem) ||
             (completingCraft && selectedUpgrade != null && ___m_craftUpgradeItem != null &&
              selectedUpgrade.m_gridPos == ___m_craftUpgradeItem.m_gridPos)))
        {
            return;
        }
        // Clear AAA_Crafting's queue flags so the batch does not repeat on the next selection.
        wasCrafting() = false;
        queueNextCraft() = false;
        __instance.m_craftCancelButton.onClick.Invoke();
        ResetAmount();
    }

    /// <summary>While a craft completes, an upgrade item in the same grid slot still counts as the same batch.</summary>
    private static void BeginCraftCompletion(out bool __state)
    {
        // Saving the previous value lets a nested DoCrafting call restore it instead of clearing
        // the flag too early.
        __state = completingCraft;
        completingCraft = true;
    }

    private static void EndCraftCompletion(bool __state)
    {
        completingCraft = __state;
    }

    /// <summary>Clears AAA_Crafting's queue flags and resets its amount.</summary>
    internal static void StopQueuedCrafts()
    {
        wasCrafting() = false;
        queueNextCraft() = false;
        ResetAmount();
    }

    private static void ResetAmount()
    {
        // Returning when the amount is already 1 avoids rewriting the box text on every close.
        if (amount() == 1)
        {
            return;
        }
        amount() = 1;
        TMP_InputField box = amountBox();
        if (box != null)
        {
            // SetTextWithoutNotify changes the text without raising the input field's change
            // events.
            box.SetTextWithoutNotify("1");
        }
    }
}
