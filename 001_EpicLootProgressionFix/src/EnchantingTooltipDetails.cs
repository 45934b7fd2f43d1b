/*
 * Builds enchanting-table item tooltips lazily instead of during every list fill. The SetItem
 * prefix decides whether an element may wait, and while Deferring is set the SetMagicItem prefix
 * blanks the tooltip and passes null in its place. The postfix attaches one component per element
 * and queues it. Each table Update drains the queue within a small time budget, while a hover or
 * an already visible tooltip builds at once. A separate ScrollRect patch stops the table's lists
 * from scrolling while the open tooltip holds scrollable content taller than its viewport.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot_UnityLib;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(MultiSelectItemListElement), nameof(MultiSelectItemListElement.SetItem))]
public sealed class EnchantingTooltipDetails: MonoBehaviour
{
    /// <summary>
    /// Reads UITooltip's static m_current, which is compared with an element's two tooltips to tell
    /// whether one of them is on screen.
    /// </summary>
    private static readonly AccessTools.FieldRef<UITooltip> ShownTooltip =
        AccessTools.StaticFieldRefAccess<UITooltip>(AccessTools.Field(typeof(UITooltip), "m_current"));

    /// <summary>
    /// Redraws a tooltip that is already showing after Build has replaced its m_topic and m_text.
    /// </summary>
    private static readonly Action<UITooltip> ShowNewText = AccessTools.MethodDelegate<Action<UITooltip>>(
        AccessTools.Method(typeof(UITooltip), "UpdateTextElements"));

    private static readonly Action<ItemDrop.ItemData, UITooltip> SetItemTooltip = AccessTools
        .MethodDelegate<Action<ItemDrop.ItemData, UITooltip>>(AccessTools.Method(typeof(EnchantingUIController),
            "SetItemTooltip",
            new[]
            {
                typeof(ItemDrop.ItemData),
                typeof(UITooltip)
            }));

    /// <summary>
    /// When positive, the storage count is appended to the tooltip text in green.
    /// </summary>
    private static readonly Func<MultiSelectItemListElement, int> StorageCount =
        AccessTools.MethodDelegate<Func<MultiSelectItemListElement, int>>(
            AccessTools.Method(typeof(MultiSelectItemListElement), "GetStorageCount"));

    /// <summary>
    /// An element sits here at most once while its queued flag is set. Destroyed entries stay until
    /// they are dequeued or ForgetDestroyed runs.
    /// </summary>
    private static readonly Queue<EnchantingTooltipDetails> Pending = new();
    private static readonly Stopwatch BudgetClock = new();
    /// <summary>
    /// When false, read-only elements are never deferred. Deferred read-only elements are also
    /// never queued, so they build only on hover or while visible.
    /// </summary>
    internal static bool DeferReadOnly = true;
    private const double FrameBudgetMilliseconds = 1.0;
    private MultiSelectItemListElement element = null!;
    /// <summary>
    /// waiting means the tooltip text has not been built yet.
    /// </summary>
    private bool waiting;
    private bool queued;
    /// <summary>
    /// Holds the ShowEffectDetails value at the last build, so a change of that setting forces a
    /// rebuild.
    /// </summary>
    private bool builtWithDetails;
    /// <summary>
    /// After this unscaled time, a tooltip that is still showing is rebuilt.
    /// </summary>
    private float refreshAt;

    /// <summary>
    /// True only from the SetItem prefix until its postfix or finalizer, so Filling suppresses only
    /// SetMagicItem calls made during SetItem.
    /// </summary>
    internal static bool Deferring { get; private set; }

    private static void Prefix(MultiSelectItemListElement __instance, IListElement item)
    {
        Deferring = CanWait(__instance, item);
    }

    private static void Postfix(MultiSelectItemListElement __instance)
    {
        var wasDeferring = Deferring;
        // Cleared before any other step, so a later SetMagicItem call outside SetItem is not
        // blanked.
        Deferring = false;
        var owner = __instance.GetComponent<EnchantingTooltipDetails>();
        if (owner == null)
        {
            owner = __instance.gameObject.AddComponent<EnchantingTooltipDetails>();
        }

        owner.element = __instance;
        owner.builtWithDetails = MagicItem.ShowEffectDetails;
        // For example, a fill at time 10.0 means Update rebuilds no earlier than 10.2, unless the
        // element is waiting or the setting has changed.
        owner.refreshAt = Time.unscaledTime + 0.2f;
        owner.waiting = wasDeferring;
        // Elements that were not deferred were already filled by SetItem. A queued element stays
        // in the queue once.
        if (!wasDeferring || owner.queued || __instance.ReadOnly)
        {
            return;
        }

        owner.queued = true;
        Pending.Enqueue(owner);
    }

    /// <summary>
    /// Runs even if SetItem throws, so Deferring never stays set.
    /// </summary>
    private static void Finalizer()
    {
        Deferring = false;
    }

    private static bool CanWait(MultiSelectItemListElement element, IListElement? item)
    {
        // The && binds first, so read-only elements wait only when DeferReadOnly is set. With Auga
        // present, or with no item, nothing is deferred.
        if (element.ReadOnly && !DeferReadOnly || EpicLoot.EpicLoot.HasAuga || item?.GetItem() == null)
        {
            return false;
        }

        // A tooltip that is already showing for this element must be filled now.
        var shown = ShownTooltip();
        if (shown != null)
        {
            if (shown == element.Tooltip || shown == element.ItemHoverTooltip)
            {
                return false;
            }
        }

        // With the pointer inside the element's rect, a hover is under way, so the element builds
        // immediately.
        if (ZInput.instance != null && element.transform is RectTransform rect &&
            rect.rect.Contains(rect.InverseTransformPoint(ZInput.pointerPosition)))
        {
            return false;
        }

        return element.GetComponentInParent<ConvertUI>() == null;
    }

    internal void Build()
    {
        waiting = false;
        builtWithDetails = MagicItem.ShowEffectDetails;
        refreshAt = Time.unscaledTime + 0.2f;
        // Uses Unity's overloaded equality, so a destroyed element also counts as null.
        var item = element == null! ? null : element.GetListElement()?.GetItem();
        if (item == null)
        {
            return;
        }

        if (EpicLoot.EpicLoot.HasAuga)
        {
            if (element.ItemHoverTooltip != null)
            {
                SetItemTooltip(item, element.ItemHoverTooltip);
            }
        }
        else
        {
            // The tooltip text is computed once and shared by both tooltips.
            var text = item.GetTooltip();
            if (element.Tooltip != null)
            {
                element.Tooltip.m_topic = Localization.instance.Localize(item.GetDecoratedName());
                element.Tooltip.m_text = Localization.instance.Localize(text);
                var storage = StorageCount(element);
                if (storage > 0)
                {
                    element.Tooltip.m_text += "\n<color=#9BDB9B>" +
                                              Localization.instance.Localize("$mod_epicloot_storagecount",
                                                  storage.ToString()) + "</color>";
                }

                if (ShownTooltip() == element.Tooltip)
                {
                    ShowNewText(element.Tooltip);
                }
            }

            if (element.ItemHoverTooltip != null)
            {
                element.ItemHoverTooltip.Set(item.GetDisplayName(), text);
            }
        }

        // An EnchantingCostCounts component on the same object, if there is one, gets RefreshCount
        // after every build.
        var countUpdater = GetComponent<EnchantingCostCounts>();
        if (countUpdater != null)
        {
            countUpdater.RefreshCount();
        }
    }

    private void Update()
    {
        var shown = ShownTooltip();
        if (shown == null || element == null! ||
            shown != element.Tooltip && shown != element.ItemHoverTooltip)
        {
            return;
        }

        // Each build moves refreshAt 0.2 s ahead, so a visible tooltip rebuilds about five times a
        // second.
        if (!waiting && MagicItem.ShowEffectDetails == builtWithDetails && Time.unscaledTime < refreshAt)
        {
            return;
        }

        Build();
    }

    internal static void BuildOnHover(UITooltip tooltip)
    {
        // The found component must own this exact tooltip. A tooltip elsewhere can find an
        // ancestor's component.
        var owner = tooltip.GetComponentInParent<EnchantingTooltipDetails>();
        if (owner == null || owner.element == null! ||
            tooltip != owner.element.Tooltip && tooltip != owner.element.ItemHoverTooltip)
        {
            return;
        }

        // A tooltip already built with the current setting needs no work on hover.
        if (owner.waiting || owner.builtWithDetails != MagicItem.ShowEffectDetails)
        {
            owner.Build();
        }
    }

    internal static void ForgetDestroyed()
    {
        // Destroyed components compare equal to null. They are removed when the main menu wakes,
        // and the remaining entries keep their order.
        if (Pending.Count == 0)
        {
            return;
        }

        List<EnchantingTooltipDetails> live = new();
        foreach (var owner in Pending)
        {
            if (owner != null)
            {
                live.Add(owner);
            }
        }

        Pending.Clear();
        foreach (var owner in live)
        {
            Pending.Enqueue(owner);
        }
    }

    internal static void BuildWaiting(EnchantingTableUI table)
    {
        // While the table is closed, entries stay queued until it opens.
        if (Pending.Count == 0 || table.Root == null! || !table.Root.activeSelf)
        {
            return;
        }

        BudgetClock.Restart();
        while (Pending.Count > 0)
        {
            var owner = Pending.Dequeue();
            if (owner == null)
            {
                continue;
            }

            // Cleared first, so a later SetItem can queue the element again.
            owner.queued = false;
            // Elements already built by hover or Update are dropped here. So are inactive ones,
            // which build later on hover.
            if (!owner.waiting || !owner.gameObject.activeInHierarchy)
            {
                continue;
            }

            owner.Build();
            // The budget is checked after each build, so at least one build runs. At 0.3 ms per
            // build, four builds (1.2 ms) run before the loop stops.
            if (BudgetClock.Elapsed.TotalMilliseconds >= FrameBudgetMilliseconds)
            {
                break;
            }
        }
    }
}

[HarmonyPatch]
internal static class EnchantingTooltipBuilding
{
    /// <summary>
    /// As a prefix, the text is built before the original hover code shows it.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), "OnHoverStart")]
    [HarmonyPrefix]
    private static void Hovered(UITooltip __instance)
    {
        EnchantingTooltipDetails.BuildOnHover(__instance);
    }

    [HarmonyPatch(typeof(FejdStartup), "Awake")]
    [HarmonyPostfix]
    private static void MenuShown()
    {
        EnchantingTooltipDetails.ForgetDestroyed();
    }

    /// <summary>
    /// Drains the queue once per table frame.
    /// </summary>
    [HarmonyPatch(typeof(EnchantingTableUI), "Update")]
    [HarmonyPostfix]
    private static void TableUpdated(EnchantingTableUI __instance)
    {
        EnchantingTooltipDetails.BuildWaiting(__instance);
    }

    [HarmonyPatch(typeof(EnchantingUIController), "SetMagicItem")]
    [HarmonyPrefix]
    private static void Filling(ref UITooltip tooltip)
    {
        if (!EnchantingTooltipDetails.Deferring || tooltip == null!)
        {
            return;
        }

        tooltip.m_topic = tooltip.m_text = "";
        tooltip = null!;
    }
}

[HarmonyPatch(typeof(ScrollRect), "OnScroll")]
internal static class EnchantingTooltipScroll
{
    /// <summary>
    /// Reads UITooltip's static m_tooltip as the GameObject of the open tooltip.
    /// </summary>
    private static readonly AccessTools.FieldRef<GameObject> ShownTooltip =
        AccessTools.StaticFieldRefAccess<GameObject>(AccessTools.Field(typeof(UITooltip), "m_tooltip"));

    /// <summary>
    /// Returning false skips OnScroll. Scrolling is blocked only for scroll rects under the table
    /// while a visible tooltip has a ScrollWheelHandler with a ScrollRect. For example, content 300
    /// high in a viewport 200 high returns false.
    /// </summary>
    private static bool Prefix(ScrollRect __instance)
    {
        var table = EnchantingTableUI.instance;
        var tooltip = ShownTooltip();
        if (table == null || tooltip == null || !tooltip.activeInHierarchy ||
            !__instance.transform.IsChildOf(table.transform))
        {
            return true;
        }

        var wheel = tooltip.GetComponentInChildren<ScrollWheelHandler>();
        var tooltipScroll = wheel != null ? wheel.GetComponent<ScrollRect>() : null;
        return tooltipScroll == null! || tooltipScroll.content.rect.height <= tooltipScroll.viewport.rect.height;
    }
}
