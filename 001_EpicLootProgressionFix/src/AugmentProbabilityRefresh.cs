/*
 * Keeps the enchanting table's augment panel showing computed effect chances, and stops the
 * augment button from acting on stale choices. A component added to each panel on Awake re-renders
 * the chance list at most every 0.2 seconds, or at once when the selected effect changes. It hides
 * the list while no result is ready. Pressing the main button records the selected item, effect
 * slot and an input key. The DoMainAction prefix then compares them with the current ones and, on
 * a mismatch, cancels the action, refreshes the panel and warns the player.
 */
using System;
using System.Linq;
using HarmonyLib;
using EpicLoot;
using EpicLoot_UnityLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(AugmentUI), "DoMainAction")]
internal static class CheckAugmentProbabilityInputs
{
    /// <summary>
    /// Returns true, so the original runs, when the panel has no component or the inputs still
    /// match; otherwise Cancel runs and its false skips the original action.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(AugmentUI __instance) =>
        __instance.GetComponent<AugmentProbabilityRefresh>()?.StillMatches() != false ||
        Cancel(__instance);

    private static bool Cancel(AugmentUI panel)
    {
        panel.Cancel();
        // Re-runs the selection handler, so the postfix patched below forces an immediate refresh
        // of the chance list.
        panel.OnAugmentIndexChanged();
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            "Augment choices changed. Review them and try again.");
        return false;
    }
}

[HarmonyPatch(typeof(AugmentUI), nameof(AugmentUI.Awake))]
public sealed class AugmentProbabilityRefresh : MonoBehaviour
{
    private static readonly AccessTools.FieldRef<AugmentUI, int> Selected =
        AccessTools.FieldRefAccess<AugmentUI, int>("_augmentIndex");
    private static readonly AccessTools.FieldRef<EnchantingTableUIPanelBase, bool> Locked =
        AccessTools.FieldRefAccess<EnchantingTableUIPanelBase, bool>("_locked");

    private AugmentUI panel;
    private float nextRefresh;
    private ItemDrop.ItemData pressedItem;
    private int pressedSlot;
    /// <summary>
    /// Key built by Inputs when the button is pressed; null means nothing comparable was captured,
    /// which StillMatches treats as a match.
    /// </summary>
    private string pressedInputs;
    /// <summary>
    /// True while the list is hidden and waiting for a result; it lifts the 0.2 second throttle, so
    /// Update retries every frame.
    /// </summary>
    private bool pending;
    private CanvasGroup[] chanceContent;

    [HarmonyPatch(typeof(AugmentUI), nameof(AugmentUI.OnAugmentIndexChanged))]
    private static class SelectionChanged
    {
        [HarmonyPostfix]
        private static void Postfix(AugmentUI __instance)
        {
            // The second test uses Unity's overloaded bool, so a destroyed component is skipped.
            if (__instance.GetComponent<AugmentProbabilityRefresh>() is { } refresh && refresh)
            {
                // Clearing the throttle time makes the direct Update call render now instead of
                // waiting for the interval.
                refresh.nextRefresh = 0f;
                refresh.Update();
            }
        }
    }

    [HarmonyPostfix]
    private static void Postfix(AugmentUI __instance) =>
        __instance.gameObject.AddComponent<AugmentProbabilityRefresh>();

    private void Awake() => panel = GetComponent<AugmentUI>();

    internal void SetReady(bool ready)
    {
        // Built once: CanvasGroups on the header, text and scrollbar, reusing any existing group,
        // let the list be hidden without disabling those objects.
        chanceContent ??= new GameObject[]
        {
            panel.AvailableEffectsHeader.gameObject,
            panel.AvailableEffectsText.gameObject,
            panel.AvailableEffectsScrollbar.gameObject
        }.Select(element => element.GetComponent<CanvasGroup>() ??
            element.AddComponent<CanvasGroup>()).ToArray();
        pending = !ready;
        foreach (CanvasGroup group in chanceContent)
        {
            group.alpha = ready ? 1f : 0f;
            group.interactable = ready;
            group.blocksRaycasts = ready;
        }
    }

    internal void Capture()
    {
        pressedItem = panel.AvailableItems.GetSingleSelectedItem<InventoryItemListElement>()
            ?.Item1.GetItem();
        pressedSlot = Selected(panel);
        pressedInputs = Inputs(pressedItem, pressedSlot);
    }

    internal bool StillMatches()
    {
        if (pressedInputs is null) return true;
        ItemDrop.ItemData item = panel.AvailableItems.GetSingleSelectedItem<InventoryItemListElement>()
            ?.Item1.GetItem();
        int slot = Selected(panel);
        // The item is compared by reference, so a different item with the same effects still
        // counts as a change.
        return item == pressedItem && slot == pressedSlot && Inputs(item, slot) == pressedInputs;
    }

    private void Update()
    {
        if (panel == null || !panel.isActiveAndEnabled || Locked(panel) ||
            !pending && Time.unscaledTime < nextRefresh) return;
        // Set before the early returns below, so a missing item or slot also waits for the next
        // interval.
        nextRefresh = Time.unscaledTime + .2f;
        ItemDrop.ItemData item = panel.AvailableItems.GetSingleSelectedItem<InventoryItemListElement>()
            ?.Item1.GetItem();
        if (item is null || Selected(panel) < 0) return;
        string text = AugmentProbabilityDisplay.Render(item, Selected(panel));
        // A null render hides the list and turns on pending, so the following frames retry.
        if (text is null) { SetReady(false); return; }
        if (panel.AvailableEffectsHeader != null &&
            EnchantingTableUI.instance?.SourceTable is { } source && source != null)
            panel.AvailableEffectsHeader.text = AugmentProbabilityDisplay.ShowChances
                ? AugmentProbabilityDisplay.Heading
                : Localization.instance.Localize(
                    "$mod_epicloot_augment_availableeffects ($mod_epicloot_augment_choices)",
                    AugmentProbabilityDisplay.ChoiceCount(source).ToString());
        // The scroll position is saved and restored, so replacing the text does not move the list.
        float scroll = panel.AvailableEffectsScrollbar.value;
        if (panel.AvailableEffectsText.text != text) panel.AvailableEffectsText.text = text;
        // Only after the list was hidden is the layout rebuilt at once, so the content size fits
        // the new text before the scroll value is restored.
        if (pending) LayoutRebuilder.ForceRebuildLayoutImmediate(
            (RectTransform)panel.AvailableEffectsText.transform.parent);
        panel.AvailableEffectsScrollbar.value = scroll;
        SetReady(true);
    }

    private static string Inputs(ItemDrop.ItemData item, int selected)
    {
        EnchantingTable table = EnchantingTableUI.instance?.SourceTable;
        MagicItem magic = item?.GetMagicItem();
        if (table == null || magic is null || selected < 0 || selected >= magic.Effects.Count) return null;
        // The effect type is prefixed with its length, so the colon-joined key cannot be split two
        // ways. The value uses round-trip invariant formatting, so any change in it changes the
        // key.
        return magic.Effects[selected].EffectType.Length + ":" + magic.Effects[selected].EffectType + ":" +
            magic.Effects[selected].EffectValue.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ":" +
            AugmentProbabilityDisplay.InputKey(
                AugmentProbabilityDisplay.Pool(item, selected),
                AugmentProbabilityDisplay.ChoiceCount(table));
    }
}

[HarmonyPatch(typeof(EnchantingTableUIPanelBase), nameof(EnchantingTableUIPanelBase.OnMainButtonClicked))]
internal static class CaptureAugmentProbabilityInputs
{
    [HarmonyPrefix]
    private static void Prefix(EnchantingTableUIPanelBase __instance)
    {
        // Only augment panels that carry the component capture; other enchanting panels pass
        // through unchanged.
        if (__instance is AugmentUI panel &&
            panel.GetComponent<AugmentProbabilityRefresh>() is { } refresh) refresh.Capture();
    }
}
