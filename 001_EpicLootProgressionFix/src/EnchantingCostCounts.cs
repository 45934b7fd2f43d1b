/*
 * The Refresh postfix attaches one EnchantingCostCounts to each cost row, or to any row inside a
 * ConvertUI. After that, Update re-counts every half second. Cost rows write "available /
 * required" into the quantity label. Other rows only append a carried/storage line to their
 * tooltips. Each refresh replaces the previous tooltip summary instead of stacking a new one.
 */
namespace EpicLootProgressionFix;

/// <summary>
/// Keeps the item counts of the enchanting lists current. Cost rows show "available / required"
/// in a larger, outlined count, red when short; the tooltip adds full numbers for large counts and
/// how many are carried and how many are in nearby storage.
/// </summary>
[HarmonyPatch(typeof(MultiSelectItemListElement), nameof(MultiSelectItemListElement.Refresh))]
public sealed class EnchantingCostCounts : MonoBehaviour
{
    MultiSelectItemListElement element;
    bool costRow;
    float nextRefresh;
    /// <summary>
    /// Styling waits until the count label is active; Update retries it until this is set.
    /// </summary>
    bool countStyled;
    string lastSummary = "";

    public EnchantingCostCounts() { }

    /// <summary>
    /// Rows without an item are ignored. The row kind is decided once, when the component is added,
    /// and never checked again.
    /// </summary>
    static void Postfix(MultiSelectItemListElement __instance)
    {
        if (__instance.GetListElement()?.GetItem() == null) return;
        var counts = __instance.GetComponent<EnchantingCostCounts>();
        if (counts == null)
        {
            var isCostRow = __instance.ReadOnly && __instance.CheckPlayerInventory &&
                __instance.ItemTotalQuantity != null;
            if (!isCostRow && __instance.GetComponentInParent<ConvertUI>() == null) return;
            counts = __instance.gameObject.AddComponent<EnchantingCostCounts>();
            counts.element = __instance;
            counts.costRow = isCostRow;
            if (isCostRow)
            {
                var count = __instance.ItemTotalQuantity;
                // Auto-sizing lets the count grow to twice its original size and shrink to 8, or
                // to its own size if that is smaller.
                count.fontSizeMax = Mathf.RoundToInt(count.fontSize * 2);
                count.fontSizeMin = Mathf.Min(8, count.fontSize);
                count.enableAutoSizing = true;
                count.textWrappingMode = TextWrappingModes.NoWrap;
                count.alignment = TextAlignmentOptions.Bottom;
                var rect = count.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = new(1, 0.4f);
                rect.pivot = new(0.5f, 0);
                rect.offsetMin = new(1, 1);
                rect.offsetMax = new(-1, 0);
                counts.StyleCount();
            }
        }
        counts.RefreshCount();
    }

    void StyleCount()
    {
        var count = element.ItemTotalQuantity;
        var template = RuneIconLabels.FontTemplate;
        // Inactive labels, and labels before an inventory grid has given the font, are left
        // unstyled for now; Update calls this again later.
        if (!count.isActiveAndEnabled || template == null) return;
        count.font = template.font;
        count.fontSharedMaterial = template.fontSharedMaterial;
        count.outlineWidth = 0.3f;
        count.outlineColor = Color.black;
        countStyled = true;
    }

    /// <summary>
    /// Resetting the deadline makes a re-enabled row refresh on its next Update.
    /// </summary>
    void OnEnable() => nextRefresh = 0;

    void Update()
    {
        if (costRow && !countStyled) StyleCount();
        if (Time.unscaledTime >= nextRefresh) RefreshCount();
    }

    internal void RefreshCount()
    {
        // Every half second, with the rows spread over different frames.
        var phase = (GetInstanceID() & 15) / 32f;
        nextRefresh = (Mathf.Floor((Time.unscaledTime - phase) / 0.5f) + 1) * 0.5f + phase;
        if (element == null || Player.m_localPlayer == null) return;
        var listElement = element.GetListElement();
        var item = listElement?.GetItem();
        if (item == null) return;
        var inventory = Player.m_localPlayer.GetInventory();
        var setRune = costRow && EpicLoot.Crafting.CraftingItemExtensions.IsSetRune(item);
        // Set runes are counted by SetRuneCounts. Rows under a junk ConvertUI use
        // SalvageJunkProtection's count. Everything else uses the plain inventory count.
        var carried = setRune
            ? SetRuneCounts.Count(item, inventory.GetAllItems())
            : SalvageJunkProtection.IsJunk(element.GetComponentInParent<ConvertUI>())
                ? SalvageJunkProtection.Count(inventory, item.m_shared.m_name, -1, true)
                : inventory.CountItems(item.m_shared.m_name, -1, true);
        if (!costRow)
        {
            int stored;
            // The flag is set only around this call, and finally clears it even if CountItem
            // throws.
            ShardstoneUpgradeInventory.CountingStorage = true;
            try { stored = InventoryManagement.Instance.CountItem(item) - carried; }
            finally { ShardstoneUpgradeInventory.CountingStorage = false; }
            ShowSummary($"\n\nCarried / nearby storage: {carried} / {stored}");
            return;
        }
        var available = setRune ? SetRuneCounts.Available(item) : InventoryManagement.Instance.CountItem(item);
        var required = listElement.GetMax();
        var have = ShortCount(available);
        var need = ShortCount(required);
        // Spaces are dropped once the two counts exceed six characters in total: "9999" and "500"
        // give "9999/500", while 50 and 20 give "50 / 20".
        var text = have.Length + need.Length > 6 ? have + "/" + need : have + " / " + need;
        element.ItemTotalQuantity.text = available < required ? "<color=red>" + text + "</color>" : text;
        // Full numbers are added only when at least one count was shortened with k.
        var summary = available >= 10000 || required >= 10000
            ? $"\n\nAvailable / required: {available} / {required}"
            : "";
        // The storage line appears only when more is available than the player carries.
        if (available > carried)
            summary += (summary.Length == 0 ? "\n\n" : "\n") +
                $"Carried / nearby storage: {carried} / {available - carried}";
        ShowSummary(summary);
    }

    void ShowSummary(string summary)
    {
        UpdateTooltip(element.Tooltip, summary);
        if (element.ItemHoverTooltip != element.Tooltip) UpdateTooltip(element.ItemHoverTooltip, summary);
        lastSummary = summary;
    }

    /// <summary>
    /// Uses integer division, so 12345 shows as "12k".
    /// </summary>
    static string ShortCount(int count) => count >= 10000 ? count / 1000 + "k" : count.ToString();

    void UpdateTooltip(UITooltip tooltip, string summary)
    {
        if (tooltip == null) return;
        var text = tooltip.m_text ?? "";
        // Replace the summary added last time rather than appending another one.
        if (lastSummary.Length > 0 && text.EndsWith(lastSummary, StringComparison.Ordinal))
            text = text.Substring(0, text.Length - lastSummary.Length);
        // Keeps the existing topic and changes only the body text.
        tooltip.Set(tooltip.m_topic, text + summary);
    }
}
