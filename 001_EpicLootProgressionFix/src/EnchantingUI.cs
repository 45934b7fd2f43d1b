/*
 * Adjusts the enchanting table's UI through Harmony patches. Read-only cost rows get a component
 * that recounts every half second, writing an available / required count and appending a stock
 * summary to the row's tooltips. A second component rebuilds those tooltips when the
 * effect-details option flips while one is shown, then asks the counter to append its summary
 * again. The result dialog's close is recorded by frame in static state that the table's Update
 * prefix reads, so one key press closes only the dialog. The remaining patches gate list scrolling
 * and centring, and give plain tooltips to items that cannot be magic.
 */
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

// A read-only cost row's count as available / required, red while short, kept up to date, with its
// tooltips listing how much is carried and how much lies in nearby storage.
[HarmonyPatch(typeof(MultiSelectItemListElement), nameof(MultiSelectItemListElement.Refresh))]
public sealed class EnchantingCostCounts : MonoBehaviour
{
    /// <summary>
    /// Set only when Postfix adds the component; while null, RefreshCount does nothing.
    /// </summary>
    private MultiSelectItemListElement element;
    /// <summary>
    /// An unscaled time; Update recounts once it has passed.
    /// </summary>
    private float nextRefresh;

    private static void Postfix(MultiSelectItemListElement __instance)
    {
        // Rows that are editable, skip the inventory check, or lack a count text or item get no
        // component and keep their own text.
        if (!__instance.ReadOnly || !__instance.CheckPlayerInventory ||
            __instance.ItemTotalQuantity == null || __instance.GetListElement()?.GetItem() == null)
        {
            return;
        }

        // One counter per element, reused on every later Refresh, so the font settings below are
        // applied once.
        var counter = __instance.GetComponent<EnchantingCostCounts>();
        if (counter == null)
        {
            counter = __instance.gameObject.AddComponent<EnchantingCostCounts>();
            counter.element = __instance;
            // The longer count shrinks to fit rather than running over the element's edge.
            var count = __instance.ItemTotalQuantity;
            // For a font size of 20 the text may fit anywhere from 8 to 30; the minimum never
            // exceeds the starting size.
            count.resizeTextMaxSize = Mathf.RoundToInt(count.fontSize * 1.5f);
            count.resizeTextMinSize = Mathf.Min(8, count.fontSize);
            count.resizeTextForBestFit = true;
        }
        counter.RefreshCount();
    }

    private void OnEnable()
    {
        // Zero makes the first Update after re-enabling recount at once.
        nextRefresh = 0f;
    }

    private void Update()
    {
        // Unscaled time keeps the recount running while the game's time scale is zero.
        if (Time.unscaledTime < nextRefresh)
        {
            return;
        }

        RefreshCount();
    }

    internal void RefreshCount()
    {
        // Scheduled before the early returns, so a row that cannot be counted is retried every
        // half second rather than every frame.
        nextRefresh = Time.unscaledTime + 0.5f;
        if (element == null ||
            !element.ReadOnly ||
            !element.CheckPlayerInventory ||
            Player.m_localPlayer == null)
        {
            return;
        }

        IListElement requirement = element.GetListElement();
        ItemDrop.ItemData item = requirement?.GetItem();
        if (item == null || element.ItemTotalQuantity == null)
        {
            return;
        }

        int available = InventoryManagement.Instance.CountItem(item);
        int required = requirement.GetMax();

        Inventory inventory = Player.m_localPlayer.GetInventory();
        // Rows under a ConvertUI that SalvageJunkProtection treats as junk count the inventory its
        // way; others use the inventory's own count.
        int inInventory = SalvageJunkProtection.IsJunk(element.GetComponentInParent<ConvertUI>())
            ? SalvageJunkProtection.Count(inventory, item.m_shared.m_name, -1, true)
            : inventory.CountItems(item.m_shared.m_name, -1, true);

        // For 12500 available and 300 required the text is "12k / 300", in red only while
        // available is below required.
        string count = ShortCount(available) + " / " + ShortCount(required);
        element.ItemTotalQuantity.text = available < required ? "<color=red>" + count + "</color>" : count;

        // Nearby storage is derived as available minus inventory: 40 available with 25 carried
        // shows 15.
        string summary = string.Format("\n\nAvailable: {0}\nInventory: {1}\nNearby storage: {2}\nRequired: {3}",
            available, inInventory, available - inInventory, required);
        UpdateTooltip(element.Tooltip, summary);
        // When both fields hold the same tooltip, the summary is written once.
        if (element.ItemTooltip != element.Tooltip)
        {
            UpdateTooltip(element.ItemTooltip, summary);
        }

        // Stored only after both tooltips are written, so each of them strips the previous
        // summary, not the new one.
        lastSummary = summary;
    }

    // Counts from ten thousand up in whole thousands.
    private static string ShortCount(int count)
    {
        // Integer division truncates: 12999 shows "12k", while 9999 stays "9999".
        return count >= 10000 ? (count / 1000) + "k" : count.ToString();
    }

    // Replaces the summary written last time, if the tooltip still ends with it.
    private void UpdateTooltip(UITooltip tooltip, string summary)
    {
        if (tooltip == null)
        {
            return;
        }

        // Text rebuilt elsewhere no longer ends with the old summary and keeps it whole; the new
        // summary is appended either way.
        string text = tooltip.m_text ?? "";
        if (lastSummary.Length > 0 && text.EndsWith(lastSummary, System.StringComparison.Ordinal))
        {
            text = text.Substring(0, text.Length - lastSummary.Length);
        }

        tooltip.Set(tooltip.m_topic, text + summary, null, default);
    }

    /// <summary>
    /// Empty until the first refresh, so nothing is stripped then.
    /// </summary>
    private string lastSummary = "";
}

// The element's tooltips are rebuilt while one of them is shown and the effect details option changes.
[HarmonyPatch(typeof(MultiSelectItemListElement), nameof(MultiSelectItemListElement.SetItem))]
public sealed class EnchantingTooltipDetails : MonoBehaviour
{
    private MultiSelectItemListElement element;
    /// <summary>
    /// The effect-details setting the tooltips were last built with.
    /// </summary>
    private bool builtWithDetails;

    /// <summary>
    /// The tooltip currently shown, read from the game's private static field.
    /// </summary>
    private static readonly AccessTools.FieldRef<UITooltip> ShownTooltip =
        AccessTools.StaticFieldRefAccess<UITooltip>(AccessTools.Field(typeof(UITooltip), "m_current"));
    /// <summary>
    /// Redraws a tooltip's text elements after its topic and text are changed.
    /// </summary>
    private static readonly System.Action<UITooltip> ShowNewText =
        AccessTools.MethodDelegate<System.Action<UITooltip>>(AccessTools.Method(typeof(UITooltip), "UpdateTextElements"), null, true);
    /// <summary>
    /// Bound to the controller's static method, so the EnchantingListTooltips prefix still applies
    /// to these calls.
    /// </summary>
    private static readonly System.Action<ItemDrop.ItemData, UITooltip> SetItemTooltip =
        AccessTools.MethodDelegate<System.Action<ItemDrop.ItemData, UITooltip>>(
            AccessTools.Method(typeof(EnchantingUIController), "SetItemTooltip", new[] { typeof(ItemDrop.ItemData), typeof(UITooltip) }), null, true);

    /// <summary>
    /// SetItem rebuilds the tooltips, so the stored setting is reset to the current one.
    /// </summary>
    private static void Postfix(MultiSelectItemListElement __instance)
    {
        var details = __instance.GetComponent<EnchantingTooltipDetails>();
        if (details == null)
        {
            details = __instance.gameObject.AddComponent<EnchantingTooltipDetails>();
        }

        details.element = __instance;
        details.builtWithDetails = MagicItem.ShowEffectDetails;
    }

    private void Update()
    {
        UITooltip shown = ShownTooltip();
        // Nothing happens unless one of this element's tooltips is on screen.
        if (shown == null || element == null ||
            (shown != element.Tooltip && shown != element.ItemTooltip))
        {
            return;
        }

        bool details = MagicItem.ShowEffectDetails;
        if (details == builtWithDetails)
        {
            return;
        }

        // Recorded before the item check, so a row without an item does not retry on every frame.
        builtWithDetails = details;
        ItemDrop.ItemData item = element.GetListElement()?.GetItem();
        if (item == null)
        {
            return;
        }

        // Without Auga the item's own name and tooltip are written back, and redrawn if shown.
        if (element.Tooltip != null && !EpicLoot.EpicLoot.HasAuga)
        {
            element.Tooltip.m_topic = Localization.instance.Localize(item.GetDecoratedName());
            element.Tooltip.m_text = Localization.instance.Localize(item.GetTooltip());
            if (shown == element.Tooltip)
            {
                ShowNewText(shown);
            }
        }

        if (element.ItemTooltip != null)
        {
            SetItemTooltip(item, element.ItemTooltip);
        }

        // The rebuilt tooltips get the cost summary again.
        var counter = GetComponent<EnchantingCostCounts>();
        if (counter != null)
        {
            counter.RefreshCount();
        }
    }
}

// The enchanting table's craft result dialog: its contents shown, and closed by a click outside it or by
// the back and close keys, which then do not also close the table in the same frame.
[HarmonyPatch]
internal static class EnchantingResultDialog
{
    private const string OutsideName = "ProgressionFixOutsideClick";

    /// <summary>
    /// -1 matches no frame before any dialog has closed.
    /// </summary>
    private static int closedFrame = -1;

    [HarmonyPatch(typeof(CraftSuccessDialog), nameof(CraftSuccessDialog.Create))]
    [HarmonyPostfix]
    private static void EnableContents(CraftSuccessDialog __result)
    {
        __result.NameText.enabled = true;
        __result.Description.enabled = true;
        __result.Icon.enabled = true;
    }

    /// <summary>
    /// Only dialogs parented directly to the table's own transform count; others are left alone.
    /// </summary>
    private static bool OnTable(CraftSuccessDialog dialog)
    {
        return EnchantingTableUI.instance != null &&
               dialog.transform.parent == EnchantingTableUI.instance.transform;
    }

    [HarmonyPatch(typeof(CraftSuccessDialog), nameof(CraftSuccessDialog.Close))]
    [HarmonyPostfix]
    private static void Closed(CraftSuccessDialog __instance)
    {
        if (OnTable(__instance))
        {
            // Any close of a table dialog, by key or by backdrop click, marks the frame.
            closedFrame = Time.frameCount;
        }
    }

    [HarmonyPatch(typeof(EnchantingTableUI), "Update")]
    [HarmonyPrefix]
    private static bool CloseWindowFirst(EnchantingTableUI __instance)
    {
        // Skipping the table's whole Update in that frame keeps the same press from also closing
        // the table.
        if (closedFrame == Time.frameCount)
        {
            return false;
        }

        bool close = __instance.Root != null && __instance.Root.activeSelf &&
                     (ZInput.GetButtonDown("JoyButtonB") || ZInput.GetKeyDown(KeyCode.Escape, true) ||
                      ZInput.GetKeyDown(KeyCode.Tab, true));
        if (!close)
        {
            return true;
        }

        // The first table dialog found is closed; its Close postfix marks the frame, and the
        // table's Update is skipped now as well.
        foreach (CraftSuccessDialog dialog in __instance.GetComponentsInChildren<CraftSuccessDialog>())
        {
            if (OnTable(dialog))
            {
                dialog.Close();
                return false;
            }
        }

        // With no dialog open, the table handles the key as usual.
        return true;
    }

    [HarmonyPatch(typeof(CraftSuccessDialog), nameof(CraftSuccessDialog.Show))]
    [HarmonyPostfix]
    private static void CloseOnOutsideClick(CraftSuccessDialog __instance)
    {
        // The named child marks a dialog already fitted, so showing it again adds no second
        // backdrop.
        if (!OnTable(__instance) || __instance.transform.Find(OutsideName) != null)
        {
            return;
        }

        // An invisible button filling the window behind the card closes it when clicked.
        var backdrop = new GameObject(OutsideName, typeof(RectTransform), typeof(Image), typeof(Button));
        var rect = (RectTransform)backdrop.transform;
        rect.SetParent(__instance.transform, false);
        // As first sibling it is drawn behind the card, so clicks on the card still reach the
        // card.
        rect.SetAsFirstSibling();
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
        // A 20000-unit square centred on the dialog covers the window at any usual resolution.
        rect.sizeDelta = new Vector2(20000, 20000);
        // Clear but still a raycast target, so it catches clicks without being seen.
        backdrop.GetComponent<Image>().color = Color.clear;
        Button button = backdrop.GetComponent<Button>();
        button.transition = Selectable.Transition.None;
        // No highlight, and gamepad navigation never selects it.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        button.onClick.AddListener(__instance.Close);
    }
}

// While a tooltip is shown over the enchanting table, the table's scroll views only scroll when the
// tooltip's own scroll view has nothing to scroll.
[HarmonyPatch(typeof(ScrollRect), nameof(ScrollRect.OnScroll))]
internal static class EnchantingTooltipScroll
{
    /// <summary>
    /// The tooltip object currently instantiated, read from the game's private static field.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameObject> ShownTooltip =
        AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));

    private static bool Prefix(ScrollRect __instance)
    {
        EnchantingTableUI crafter = EnchantingTableUI.instance;
        GameObject tooltip = ShownTooltip();
        // Scroll views outside the table, or any scroll with no visible tooltip, behave normally.
        if (crafter == null || tooltip == null || !tooltip.activeInHierarchy
            || !__instance.transform.IsChildOf(crafter.transform))
        {
            return true;
        }

        var handler = tooltip.GetComponentInChildren<ScrollWheelHandler>();
        ScrollRect list = handler != null ? handler.GetComponent<ScrollRect>() : null;
        // With tooltip content 300 high in a 400-high viewport the table scrolls; at 600 high the
        // wheel is left to the tooltip. A tooltip without a scroll view never blocks.
        return list != null
            ? list.content.rect.height <= list.viewport.rect.height
            : true;
    }
}

// Lists only centre on the selected item while the gamepad is in use.
[HarmonyPatch(typeof(MultiSelectItemList), nameof(MultiSelectItemList.CenterOnItem))]
internal static class EnchantingListScroll
{
    private static bool Prefix()
    {
        // With mouse and keyboard the list keeps the position the user scrolled to.
        return ZInput.IsGamepadActive();
    }
}

// Items that cannot be magic get their plain display name and tooltip.
[HarmonyPatch(typeof(EnchantingUIController), "SetItemTooltip")]
internal static class EnchantingListTooltips
{
    private static bool Prefix(ItemDrop.ItemData item, UITooltip tooltip)
    {
        if (EpicLoot.EpicLoot.IsAllowedMagicItemType(item))
        {
            return true;
        }

        // The game's own display name and tooltip replace the magic-item tooltip, and the original
        // method is skipped.
        tooltip.Set(item.GetDisplayName(), item.GetTooltip(), null, default);
        return false;
    }
}
