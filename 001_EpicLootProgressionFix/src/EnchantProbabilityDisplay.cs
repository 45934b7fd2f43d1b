/*
 * Adds a chance for each effect to the Enchant panel's info text and keeps the enchant button
 * locked until those chances exist. A Harmony postfix on GetEnchantInfo checks that the selection
 * can be handled, then asks Request for the chances of the current input key. Request keeps
 * finished arrays in a shared cache and runs at most one background calculation at a time. A
 * component on each Enchant panel calls GetEnchantInfo twice a second, which runs the postfix, and
 * the postfix reports through Record whether the chances are ready. When the button is pressed,
 * the component saves the key so the enchant can be cancelled if the item or its chances changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EpicLoot;
using EpicLoot.LegendarySystem;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using EpicLoot_UnityLib;

namespace EpicLootProgressionFix;

/// Displays the native sampled chance for the locked finished roll in the normal Enchant panel.
[HarmonyPatch(typeof(EpicLoot.CraftingV2.EnchantingUIController), "GetEnchantInfo")]
internal static class EnchantProbabilityDisplay
{
    internal const string Feature = "Enchant chances";
    internal const string Heading = "Chance on finished item";
    /// <summary>
    /// Finished chances, keyed by input key, with one entry per effect in the order of
    /// input.Effects; the cache holds at most 32 entries.
    /// </summary>
    private static readonly Dictionary<string, int[]> Results = new();
    private static CancellationTokenSource? cancellation;
    private static Task<int[]>? work;
    private static string? workKey;
    /// <summary>
    /// Starting at negative infinity forces the first OtherPatches call to scan, because now minus
    /// negative infinity is infinite and never under 1.
    /// </summary>
    private static float patchesScanned = float.NegativeInfinity;
    private static string? patchedBy;

    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class CheckOnSpawn
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn triggers the support check.
            if (__instance == Player.m_localPlayer)
            {
                CheckSupport();
            }
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class EndSession
    {
        /// <summary>
        /// Cancels any running calculation and drops cached chances so that nothing carries over
        /// into the next session.
        /// </summary>
        private static void Prefix() => Clear();
    }

    /// <summary>
    /// Returns a readable reason when the chances cannot be computed and null when they can;
    /// CheckSupport stores this reason as the feature's disabled message.
    /// </summary>
    internal static string? UnsupportedSelection()
    {
        if (!AugmentProbabilityDisplay.SelectionRulesSupported())
        {
            return "the native effect sampler is not supported";
        }

        if (LootRoller.CheatEffectCount >= 1 || !string.IsNullOrEmpty(LootRoller.CheatForceUniqueID) ||
            LootRoller.CheatForceUniqueRarity is not null)
        {
            return "an Enchant generation cheat is active";
        }

        string? patched = OtherPatches();
        if (patched is not null)
        {
            return patched;
        }

        // Every definition must have requirements with ExclusiveSelf set and no external
        // requirements, otherwise the selection is refused.
        if (MagicItemEffectDefinitions.AllDefinitions.Values.Any(d => d.Requirements is
                null or { ExclusiveSelf: false } or { ExternalRequirements.Count: > 0 }))
        {
            return "the effect definitions have unsupported repeat or external requirements";
        }

        return null;
    }

    private static string? OtherPatches()
    {
        float now = Time.realtimeSinceStartup;
        // A scan result is reused for under one second of real time, so the per-frame display does
        // not query Harmony's patch info on every call.
        if (now >= patchesScanned && now - patchesScanned < 1)
        {
            return patchedBy;
        }
        patchesScanned = now;
        patchedBy = null;

        // Checks every declared overload of the four LootRoller methods and four single helper
        // methods; any Harmony owner other than this plugin's ID counts as a conflicting patch.
        foreach (MethodInfo method in new[] { "RollMagicItem", "RollUniqueInfo", "RollEffectCountPerRarity", "GetEffectCountsPerRarity" }
                     .SelectMany(name => AccessTools.GetDeclaredMethods(typeof(LootRoller)).Where(m => m.Name == name))
                     .Concat(new[]
                     {
                         AccessTools.Method(typeof(MagicItemEffectDefinitions), "GetAvailableEffects"),
                         AccessTools.Method(typeof(MagicItemEffectDefinition), "CheckRequirements"),
                         AccessTools.Method(typeof(UniqueLegendaryHelper), "GetAvailableUniques"),
                         AccessTools.Method(typeof(UniqueLegendaryHelper), "GetAvailableSetPieces")
                     }))
        {
            if (Harmony.GetPatchInfo(method) is { } patches &&
                patches.Owners.Where(owner => owner != Plugin.Id).ToArray() is { Length: > 0 } owners)
            {
                // The assignment caches the reason and returns it in one step, for example
                // "someMod changes RollMagicItem".
                return patchedBy = $"{string.Join(", ", owners)} changes {method.Name}";
            }
        }

        return null;
    }

    internal static void CheckSupport() => DisabledFeatures.Set(Feature, UnsupportedSelection());

    internal static void Clear()
    {
        CancelWork();
        work = null;
        workKey = null;
        Results.Clear();
    }

    /// <summary>
    /// Signals cancellation but disposes the token source only after the task has finished, so a
    /// running calculation never reads a disposed token.
    /// </summary>
    private static void CancelWork()
    {
        if (cancellation is not { } previous)
        {
            return;
        }
        previous.Cancel();
        if (work is null || work.IsCompleted)
        {
            previous.Dispose();
        }
        else
        {
            work.ContinueWith(_ => previous.Dispose());
        }
        cancellation = null;
    }

    /// <summary>
    /// Returns cached chances at once, or null while the calculation for this key is still running
    /// or was cancelled. For example, the first request for key A starts a task and returns null;
    /// later calls for A return null until the task completes, after which the array is cached and
    /// returned. Requesting key B meanwhile cancels A's task.
    /// </summary>
    internal static int[]? Request(EnchantProbabilityInput input)
    {
        if (Results.TryGetValue(input.Key, out int[] cached))
        {
            // A cache hit while another key's task is still running cancels that task, because its
            // result is no longer needed.
            if (workKey != input.Key)
            {
                CancelWork();
                work = null;
                workKey = null;
            }
            return cached;
        }

        // A repeated request for the same key reuses the task already in flight instead of
        // starting a new one.
        if (workKey != input.Key)
        {
            CancelWork();
            // The lambda captures its own token source, so later cancellations can only stop the
            // task they belong to.
            CancellationTokenSource cancel = new();
            cancellation = cancel;
            workKey = input.Key;
            work = Task.Run(() => EnchantProbabilities.Calculate(input.Numbers, cancel.Token));
        }
        if (!work.IsCompleted)
        {
            return null;
        }
        if (work.IsFaulted)
        {
            // Rethrows the underlying error so that the postfix's catch shows its own message
            // rather than an AggregateException.
            throw work.Exception!.GetBaseException();
        }
        if (work.IsCanceled)
        {
            return null;
        }

        // Removes the entry the dictionary enumerates first, to keep the cache at 32 entries.
        if (Results.Count >= 32)
        {
            Results.Remove(Results.Keys.First());
        }
        return Results[input.Key] = work.Result;
    }

    /// <summary>
    /// Replaces everything from the last "available effects" heading onward and keeps the text
    /// before it. A missing heading throws outside the try block.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData item, ItemRarity _rarity, ref string __result)
    {
        if (!AugmentProbabilityDisplay.ShowChances)
        {
            return;
        }
        string effects = Localization.instance.Localize("$mod_epicloot_augment_availableeffects");
        int start = __result.LastIndexOf(effects, StringComparison.Ordinal);
        if (start < 0)
        {
            throw new InvalidOperationException("The Enchant probability section was not found.");
        }

        string prefix = __result[..start];
        EnchantProbabilityRefresh? panel = EpicLoot_UnityLib.EnchantingTableUI.instance
            ?.GetComponentInChildren<EnchantProbabilityRefresh>(true);
        try
        {
            string? unsupported = UnsupportedSelection();
            if (unsupported is not null)
            {
                throw new NotSupportedException(unsupported);
            }
            EnchantProbabilityInput input = EnchantProbabilityInput.Capture(item, _rarity);
            int[]? probabilities = Request(input);
            // The panel counts as ready only when the chances exist. This is how the refresh
            // component learns to unlock the button.
            panel?.Record(item, _rarity, input.Key, probabilities is not null);
            if (probabilities is null)
            {
                __result = prefix + Heading + "\nCalculating chances…";
                return;
            }

            StringBuilder chances = new(prefix);
            chances.AppendLine(Heading).AppendLine("An item can have several effects.");
            string color = EpicLoot.EpicLoot.GetRarityColor(_rarity);
            chances.AppendLine("<color=" + color + ">");
            // input.Effects, input.Ranges and probabilities are read by the same index, one entry
            // per effect.
            for (int i = 0; i < input.Effects.Length; ++i)
            {
                MagicItemEffectDefinition definition = input.Effects[i];
                chances.AppendLine("‣ " + AugmentProbabilities.Format(probabilities[i]) + " " +
                    MagicEffectRarity.Decorate(definition,
                        MagicItem.GetEffectTextRange(definition, input.Ranges[i]), true));
            }
            __result = chances.Append("</color>").ToString();
            // A successful display clears any earlier disabled message for this feature.
            DisabledFeatures.Set(Feature, null);
        }
        catch (Exception e)
        {
            DisabledFeatures.Set(Feature, e.Message);
            __result = prefix + Heading + "\nChances unavailable for this selection.";
            // A failure records a null key with ready set, so the button is not held locked and
            // StillMatches skips its key comparison.
            panel?.Record(item, _rarity, null, true);
        }
    }
}

public sealed class EnchantProbabilityRefresh : MonoBehaviour
{
    /// <summary>
    /// Accessors for the private selected-rarity and lock fields of the Epic Loot panels.
    /// </summary>
    private static readonly AccessTools.FieldRef<EnchantUI, ItemRarity> Rarity =
        AccessTools.FieldRefAccess<EnchantUI, ItemRarity>("_rarity");
    private static readonly AccessTools.FieldRef<EnchantingTableUIPanelBase, bool> Locked =
        AccessTools.FieldRefAccess<EnchantingTableUIPanelBase, bool>("_locked");
    /// <summary>
    /// Calling GetEnchantInfo through this delegate runs the patched postfix, which updates this
    /// component through Record.
    /// </summary>
    private static readonly Func<ItemDrop.ItemData, ItemRarity, string> Info =
        AccessTools.MethodDelegate<Func<ItemDrop.ItemData, ItemRarity, string>>(
            AccessTools.Method(typeof(EpicLoot.CraftingV2.EnchantingUIController), "GetEnchantInfo"));

    private EnchantUI panel = null!;
    private bool ready;
    private float nextRefresh;
    private string? key;
    private string? pressedKey;
    private ItemDrop.ItemData? item;
    private ItemDrop.ItemData? pressedItem;
    private ItemRarity rarity;

    [HarmonyPatch(typeof(EnchantUI), "Awake")]
    private static class Attach
    {
        private static void Postfix(EnchantUI __instance) => __instance.gameObject.AddComponent<EnchantProbabilityRefresh>();
    }

    [HarmonyPatch(typeof(EnchantingTableUIPanelBase), nameof(EnchantingTableUIPanelBase.OnMainButtonClicked))]
    private static class CaptureInputs
    {
        private static void Prefix(EnchantingTableUIPanelBase __instance)
        {
            if (__instance is EnchantUI enchant)
            {
                enchant.GetComponent<EnchantProbabilityRefresh>()?.Capture();
            }
        }
    }

    [HarmonyPatch(typeof(EnchantUI), "DoMainAction")]
    private static class CheckInputs
    {
        /// <summary>
        /// Returning false skips DoMainAction. A missing component or a successful match lets the
        /// enchant go ahead.
        /// </summary>
        private static bool Prefix(EnchantUI __instance)
        {
            if (!AugmentProbabilityDisplay.ShowChances ||
                __instance.GetComponent<EnchantProbabilityRefresh>()?.StillMatches() != false)
            {
                return true;
            }
            __instance.Cancel();
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Enchant chances changed. Review them and try again.");
            return false;
        }
    }

    private void Awake() => panel = GetComponent<EnchantUI>();

    internal void Record(ItemDrop.ItemData? selected, ItemRarity selectedRarity, string? inputKey, bool completed)
    {
        item = selected;
        rarity = selectedRarity;
        key = inputKey;
        ready = completed;
    }

    internal void Capture()
    {
        pressedKey = key;
        pressedItem = item;
    }

    /// <summary>
    /// The check passes only if the chances were ready, the same item object is still selected, and
    /// the current item and rarity still produce the key saved at the press.
    /// </summary>
    internal bool StillMatches()
    {
        ItemDrop.ItemData? selected = panel.AvailableItems.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();
        return ready && ReferenceEquals(pressedItem, selected) &&
               (pressedKey is null || pressedKey == EnchantProbabilityInput.Capture(selected, Rarity(panel)).Key);
    }

    private void Update()
    {
        // Does nothing while chances are hidden, the panel is inactive, or the panel has locked
        // itself.
        if (!AugmentProbabilityDisplay.ShowChances || !panel.isActiveAndEnabled || Locked(panel))
        {
            return;
        }
        // The button is locked on every frame, before the throttle check, so it stays locked
        // between refreshes.
        if (!ready)
        {
            panel.MainButton.interactable = false;
        }
        if (Time.unscaledTime < nextRefresh)
        {
            return;
        }
        // Unscaled time keeps the half-second refresh running even when game time is paused.
        nextRefresh = Time.unscaledTime + 0.5f;

        ItemDrop.ItemData? selected = panel.AvailableItems.GetSingleSelectedItem<InventoryItemListElement>()?.Item1.GetItem();
        if (selected == null)
        {
            return;
        }
        // The scroll position is saved before the text is rebuilt and restored afterward, so the
        // view does not jump.
        float scroll = panel.EnchantInfoScrollbar.value;
        bool wasReady = ready;
        string text = Info(selected, Rarity(panel));
        if (panel.EnchantInfo.text != text)
        {
            panel.EnchantInfo.text = text;
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)panel.EnchantInfo.transform.parent);
        }
        // When the chances have just become ready, the panel reruns its rarity-change handling to
        // refresh its own state.
        if (ready && !wasReady)
        {
            panel.OnRarityChanged();
        }
        panel.EnchantInfoScrollbar.value = scroll;
        // The lock is applied again after the refresh in case the panel's handlers made the button
        // interactable.
        if (!ready)
        {
            panel.MainButton.interactable = false;
        }
    }
}
