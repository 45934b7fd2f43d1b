/*
 * Hides the stack count on inventory cells that hold a single-enchantment rune, and draws a rune
 * badge on every cell's icon. Prefix maps each grid position to its item and records the count
 * labels of qualifying runes in Hidden. The transpiler sends the original method's two
 * enable-calls on m_amount through SetQuantityShown, which refuses to switch a recorded label on.
 * Postfix then keeps a per-grid cache of elements and badges and redraws each badge. Hidden is
 * shared by all grids and rebuilt at every Prefix, so it only covers the grid currently updating.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.Crafting;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui), typeof(Player), typeof(ItemDrop.ItemData))]
internal static class RuneInventoryLabels
{
    /// <summary>
    /// Typed accessor for the grid's private m_elements list, bound once.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> Elements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
    /// <summary>
    /// Keyed weakly by grid, so a grid's cached arrays are released along with the grid.
    /// </summary>
    private static readonly ConditionalWeakTable<InventoryGrid, Cells> Grids = new ConditionalWeakTable<InventoryGrid, Cells>();
    /// <summary>
    /// Count labels that must stay disabled during the current UpdateGui call.
    /// </summary>
    private static readonly HashSet<TMP_Text> Hidden = new HashSet<TMP_Text>();
    /// <summary>
    /// When false, Prefix returns right after clearing Hidden, so every count shows normally.
    /// </summary>
    internal static bool FinalState = true;

    private static void Prefix(InventoryGrid __instance)
    {
        Hidden.Clear();
        Inventory inventory = __instance.GetInventory();
        List<InventoryElement> elements = Elements(__instance);
        // Elements must match cells one to one for index y*width+x to work; an 8x4 inventory needs
        // exactly 32 elements, and any mismatch hides nothing.
        if (!FinalState || inventory == null || inventory.GetWidth() * inventory.GetHeight() != elements.Count) return;

        int width = inventory.GetWidth();
        Cells cells = Grids.GetOrCreateValue(__instance);
        // The buffer only grows; the clear below wipes entries left from an earlier, larger grid.
        if (cells.Items.Length < elements.Count) cells.Items = new ItemDrop.ItemData[elements.Count];
        Array.Clear(cells.Items, 0, cells.Items.Length);
        foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
        {
            Vector2i position = stack.m_gridPos;
            // Width 8 and position (3,2) give index 19; the first item claiming a cell keeps it,
            // and positions outside the grid are ignored.
            if (position.x >= 0 && position.x < width && position.y >= 0 && position.y < inventory.GetHeight() && cells.Items[position.y * width + position.x] == null) cells.Items[position.y * width + position.x] = stack;
        }
        for (int index = 0; index < elements.Count; index++)
        {
            ItemDrop.ItemData item = cells.Items[index];
            if (item == null || elements[index].m_icon == null || elements[index].m_amount == null || !RuneStacks.IsRune(item)) continue;
            MagicItem magic = item.GetMagicItem();
            // Runes with several effects, or none, keep their count.
            if (magic == null || magic.Effects.Count != 1) continue;
            Hidden.Add(elements[index].m_amount);
        }
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> replacement = new List<CodeInstruction>(instructions);
        var amount = AccessTools.Field(typeof(InventoryElement), nameof(InventoryElement.m_amount));
        var enabled = AccessTools.PropertySetter(typeof(Behaviour), nameof(Behaviour.enabled));
        int patches = 0;

        // A changed method must fail rather than leak rune counts.
        for (int index = 0; index < replacement.Count; index++)
        {
            if (!replacement[index].LoadsField(amount)) continue;
            // The setter counts only if it is the next enable-call or m_amount load, and lies
            // within 12 instructions, so it is tied to this load.
            int setter = replacement.FindIndex(index + 1, instruction => instruction.Calls(enabled) || instruction.LoadsField(amount));
            if (setter < 0 || setter - index > 12 || !replacement[setter].Calls(enabled)) continue;
            replacement[setter].opcode = OpCodes.Call;
            replacement[setter].operand = AccessTools.Method(typeof(RuneInventoryLabels), nameof(SetQuantityShown));
            ++patches;
        }
        // Exactly two sites must be rerouted, or patching throws and the counts are never left
        // unhidden.
        if (patches != 2) throw new InvalidOperationException("The game's inventory quantity labels changed.");
        return replacement;
    }

    /// <summary>
    /// Hiding always goes through; showing is blocked only for recorded labels, and a label that
    /// isn't TMP_Text is never blocked.
    /// </summary>
    private static void SetQuantityShown(Behaviour label, bool shown)
    {
        if (!shown || !Hidden.Contains(label as TMP_Text)) label.enabled = shown;
    }

    /// <summary>
    /// Per-grid cache: element snapshot, matching badges, and a cell-to-item buffer.
    /// </summary>
    private sealed class Cells
    {
        internal InventoryElement[] Elements = Array.Empty<InventoryElement>();
        internal RuneIconBadge[] Badges = Array.Empty<RuneIconBadge>();
        internal ItemDrop.ItemData[] Items = Array.Empty<ItemDrop.ItemData>();
    }

    [HarmonyPostfix, HarmonyAfter("MK_BetterUI")]
    private static void Postfix(InventoryGrid __instance)
    {
        Inventory inventory = __instance.GetInventory();
        List<InventoryElement> elements = Elements(__instance);
        Cells cells = Grids.GetOrCreateValue(__instance);
        // Compares references, so a grid that rebuilt its elements gets fresh badge lookups.
        bool same = cells.Elements.Length == elements.Count;
        for (int index = 0; same && index < elements.Count; index++) same = cells.Elements[index] == elements[index];
        if (!same)
        {
            cells.Elements = elements.ToArray();
            cells.Badges = new RuneIconBadge[elements.Count];
            for (int index = 0; index < elements.Count; index++) cells.Badges[index] = elements[index].m_icon != null ? elements[index].m_icon.GetComponent<RuneIconBadge>() : null;
        }
        int width = inventory.GetWidth();
        int height = inventory.GetHeight();
        if (cells.Items.Length < width * height) cells.Items = new ItemDrop.ItemData[width * height];
        Array.Clear(cells.Items, 0, cells.Items.Length);
        foreach (ItemDrop.ItemData stack in inventory.GetAllItems())
        {
            Vector2i position = stack.m_gridPos;
            if (position.x >= 0 && position.x < width && position.y >= 0 && position.y < height && cells.Items[position.y * width + position.x] == null) cells.Items[position.y * width + position.x] = stack;
        }
        for (int index = 0; index < elements.Count; index++)
        {
            InventoryElement element = elements[index];
            Vector2i position = element.Position;
            // Unused slots pass null; positions outside the grid fall back to GetItemAt.
            ItemDrop.ItemData item = !element.m_used ? null : position.x >= 0 && position.x < width && position.y >= 0 && position.y < height ? cells.Items[position.y * width + position.x] : inventory.GetItemAt(position.x, position.y);
            // Draw returns the badge it used, stored so the next update reuses it.
            if (element.m_icon != null) cells.Badges[index] = RuneIconLabels.Draw(element.m_icon, cells.Badges[index], item, element.m_amount, element.m_amount, null, false, true, true);
        }
    }
}
