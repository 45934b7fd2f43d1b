/*
 * Adjusts another plugin's ammunition badge on the hotkey bar, and only when that plugin is
 * loaded. Initialize uses reflection to find the plugin's badge check and its bar postfix, then
 * patches them. A prefix hides the badge on anything but a weapon. A transpiler swaps the count of
 * one stack for the total of every matching stack. A postfix resets the badge scale and puts the
 * icon beside the number. A prefix on the bar postfix skips it whenever a snapshot of the bar,
 * player, ammunition and version counters shows no change. Inventory changes and setting changes
 * bump those counters, which also clear the cached totals.
 */
using HarmonyLib;
using BepInEx.Configuration;
using EpicLoot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class AmmoCountBadge
{
    private const float IconGap = 2f;

    /// <summary>
    /// Reads the bar's private element list; RefreshNeeded compares only its count and first
    /// element.
    /// </summary>
    private static readonly AccessTools.FieldRef<HotkeyBar, object> Elements =
        AccessTools.FieldRefAccess<HotkeyBar, object>("m_elements");
    /// <summary>
    /// Holds one snapshot per bar in a weak table, so an entry can be collected along with its bar.
    /// </summary>
    private static readonly ConditionalWeakTable<HotkeyBar, BarState> Bars = new();
    /// <summary>
    /// Cached count text per shared item name, valid only for countedInventory at countedVersion.
    /// </summary>
    private static readonly Dictionary<string, string> Counts = new();
    private static AccessTools.FieldRef<bool> reset;
    private static int inventoryVersion;
    private static int configurationVersion;
    private static Inventory countedInventory;
    /// <summary>
    /// inventoryVersion starts at 0 and is only incremented, so -1 never matches it and the first
    /// Total call always rebuilds the cache.
    /// </summary>
    private static int countedVersion = -1;

    internal static void Initialize(IntegrationPatches harmony, BepInEx.Logging.ManualLogSource log)
    {
        // Without the plugin, nothing is patched and nothing is logged.
        if (!PluginIds.TryGet("aedenthorn.AmmoCount", out var plugin)) return;
        var type = plugin.Instance.GetType();
        var script = AccessTools.Inner(type, "HotkeyBar_Update_Patch");
        var check = script == null ? null
            : AccessTools.Method(script, "CheckAmmo", new[] { typeof(ItemDrop.ItemData), typeof(UnityEngine.GameObject) });
        var postfix = script == null ? null
            : AccessTools.Method(script, "Postfix", new[] { typeof(HotkeyBar), typeof(List<ItemDrop.ItemData>) });
        // Throws rather than patch a method whose signature no longer fits the prefix and postfix
        // parameters.
        if (check == null || !check.IsStatic || postfix == null)
            throw new InvalidOperationException("Ammo Count's badge check moved.");
        reset = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(type, "reset"));
        harmony.Patch(
            check,
            prefix: new HarmonyMethod(typeof(AmmoCountBadge), nameof(OnlyOnWeapons)),
            postfix: new HarmonyMethod(typeof(AmmoCountBadge), nameof(LayOut)),
            transpiler: new HarmonyMethod(typeof(AmmoCountBadge), nameof(CountEveryStack)));
        // When RefreshNeeded returns false, the whole bar postfix is skipped, so badges are
        // rebuilt only when something they show may differ.
        harmony.Patch(postfix, prefix: new HarmonyMethod(typeof(AmmoCountBadge), nameof(RefreshNeeded)));
        harmony.Patch(
            AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed)),
            postfix: new HarmonyMethod(typeof(AmmoCountBadge), nameof(InventoryChanged)));
        // Any setting change in the other plugin forces the next bar refresh.
        EventHandler<SettingChangedEventArgs> changed = (_, _) => configurationVersion++;
        IntegrationChanges.Defer(() => plugin.Instance.Config.SettingChanged += changed,
            () => plugin.Instance.Config.SettingChanged -= changed);
        log.LogInfo("Ammo Count's badge shows only on weapons, counts every stack of the ammunition, and scales with its slot with the icon beside the count.");
    }

    private static void InventoryChanged() => inventoryVersion++;

    private static bool RefreshNeeded(HotkeyBar __0, List<ItemDrop.ItemData> __1)
    {
        var player = Player.m_localPlayer;
        if (!player) return true;
        var state = Bars.GetValue(__0, _ => new BarState());
        var elements = (System.Collections.IList)Elements(__0);
        var first = elements.Count == 0 ? null : elements[0];
        var ammo = player.GetAmmoItem();
        // The reset flag from this call and the one stored from the previous call both force a
        // refresh, so each reset is followed by one extra rebuild.
        var afterReset = reset();
        var conjuring = player.HasActiveMagicEffect(EpicLoot.MagicEffectType.ConjuredArrows);
        var changed = state.Player != player || state.Ammo != ammo || state.Conjuring != conjuring
            || state.InventoryVersion != inventoryVersion
            || state.ConfigurationVersion != configurationVersion || state.FirstElement != first
            || state.ElementCount != elements.Count || state.Items.Count != __1.Count || afterReset || state.AfterReset;
        // The list lengths already matched here, so the index stays in range. A stack moved from
        // grid (1,0) to (2,0) changes m_gridPos, which forces a rebuild even when the items are
        // the same.
        if (!changed)
            for (var i = 0; i < __1.Count; i++)
                if (state.Items[i].Item1 != __1[i] || state.Items[i].Item2 != __1[i].m_gridPos)
                {
                    changed = true;
                    break;
                }
        if (!changed) return false;
        state.Player = player;
        state.Ammo = ammo;
        state.Conjuring = conjuring;
        state.InventoryVersion = inventoryVersion;
        state.ConfigurationVersion = configurationVersion;
        state.FirstElement = first;
        state.ElementCount = elements.Count;
        state.AfterReset = afterReset;
        state.Items.Clear();
        foreach (var item in __1) state.Items.Add((item, item.m_gridPos));
        return true;
    }

    private static bool OnlyOnWeapons(ItemDrop.ItemData __0, GameObject __1)
    {
        // Returning false skips the badge check and leaves the badge hidden for non-weapons and
        // for items that ConjuredArrows reports a shot cost for.
        if (__0.IsWeapon() && !EpicLoot.MagicItemEffects.ConjuredArrows.TryGetShotCost(__0, out _)) return true;
        __1.SetActive(false);
        return false;
    }

    /// <summary>
    /// Requires exactly one load of m_stack followed by int.ToString(). The load becomes a call to
    /// Total, which consumes the item reference already on the stack. The ToString call becomes a
    /// no-op because Total already returns text. Zero matches or several matches throw.
    /// </summary>
    private static IEnumerable<CodeInstruction> CountEveryStack(IEnumerable<CodeInstruction> instructions)
    {
        var stack = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_stack));
        var text = AccessTools.Method(typeof(int), nameof(int.ToString), Type.EmptyTypes);
        var code = instructions.ToList();
        var matches = Enumerable.Range(0, code.Count - 1)
            .Where(index => code[index].LoadsField(stack, true) && code[index + 1].Calls(text)).ToList();
        if (matches.Count != 1) throw new InvalidOperationException(
            "Ammo Count's count changed.");
        var index = matches[0];
        code[index].opcode = OpCodes.Call;
        code[index].operand = AccessTools.Method(typeof(AmmoCountBadge), nameof(Total));
        code[index + 1].opcode = OpCodes.Nop;
        code[index + 1].operand = null;
        return code;
    }

    private static string Total(ItemDrop.ItemData ammo)
    {
        var inventory = Player.m_localPlayer.GetInventory();
        if (countedInventory != inventory || countedVersion != inventoryVersion)
        {
            Counts.Clear();
            countedInventory = inventory;
            countedVersion = inventoryVersion;
        }
        var name = ammo.m_shared.m_name;
        // Counts by shared name, so stacks of 100 and 37 arrows with one name show 137. That text
        // is reused until the inventory or its version changes.
        if (!Counts.TryGetValue(name, out var text)) Counts[name] = text = inventory.CountItems(name).ToString();
        return text;
    }

    private static void LayOut(GameObject __1)
    {
        if (!__1.activeSelf) return;
        if (__1.transform.localScale != Vector3.one) __1.transform.localScale = Vector3.one;
        if (__1.transform.Find("Icon") is not RectTransform icon) return;
        var text = __1.transform.Find("Text").GetComponent<TMPro.TMP_Text>();
        var textRect = text.rectTransform;
        // The left edge of the drawn number is the text's right edge minus its preferred width.
        // With anchored x 0, xMax 20 and preferred width 15 this is 5, so a 10-wide icon is
        // centered at 5 - 2 - 5 = -2.
        var textLeft = textRect.anchoredPosition.x + textRect.rect.xMax - text.preferredWidth;
        var position = new Vector2(textLeft - IconGap - icon.rect.width / 2f, icon.anchoredPosition.y);
        // Writing only when the value differs avoids touching the layout every frame.
        if (icon.anchoredPosition != position) icon.anchoredPosition = position;
    }

    /// <summary>
    /// Holds the values from a bar's last refreshed call. The -1 versions and the null Player make
    /// the first comparison always report a change.
    /// </summary>
    private sealed class BarState
    {
        internal Player Player;
        internal ItemDrop.ItemData Ammo;
        internal object FirstElement;
        internal int ElementCount;
        internal bool AfterReset;
        internal bool Conjuring;
        internal int InventoryVersion = -1;
        internal int ConfigurationVersion = -1;
        internal readonly List<(ItemDrop.ItemData, Vector2i)> Items = new();
    }
}
