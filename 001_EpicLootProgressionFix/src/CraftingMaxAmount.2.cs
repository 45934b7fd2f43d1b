/*
 * When both AzuAntiArthriticCrafting and AzuCraftyBoxes are loaded, rewires AAA_Crafting's Max
 * craft amount. A transpiler swaps its reads of Requirement.m_amount for CraftingCost, and a
 * prefix on its material count returns inventory plus a cached chest count for the selected
 * recipe's materials. The chest cache is cleared on any inventory change and when older than half
 * a second, and a prefix on the Max display's Update forces a refresh at most every half second.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using static InventoryGui;

namespace EpicLootProgressionFix;

// AAA_Crafting's Max amount uses the requirement costs of the current
// crafting station and counts chest materials, recounted every half second.
static class CraftingMaxAmount
{
    const float RecountSeconds = 0.5f;
    static readonly FieldInfo Selected = AccessTools.Field(typeof(global::InventoryGui), "m_selectedRecipe");
    /// <summary>
    /// Property read from the object stored in InventoryGui.m_selectedRecipe to get the selected
    /// Recipe.
    /// </summary>
    static readonly PropertyInfo SelectedRecipe = Selected?.FieldType.GetProperty("Recipe");
    static AccessTools.FieldRef<bool> displayChanged;
    /// <summary>
    /// Chest material counts by item shared name, filled lazily and emptied by Recount.
    /// </summary>
    static readonly Dictionary<string, int> ChestCounts = new Dictionary<string, int>();
    /// <summary>
    /// countedAt is when the chest cache was last cleared; refreshedAt is when the display was last
    /// forced to refresh.
    /// </summary>
    static float countedAt, refreshedAt;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        // Missing either plugin skips the patch silently; members of the wrong shape throw
        // instead.
        if (!PluginIds.TryGet("Azumatt.AzuAntiArthriticCrafting", out var craft) || !PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out _)) return;
        var assembly = craft.Instance.GetType().Assembly;
        var count = AccessTools.Method(assembly.GetType("AzuAntiArthriticCrafting.Utilities.Utilities"), "GetAvailableItems", new[] { typeof(string) });
        var maxAmount = assembly.GetType("AzuAntiArthriticCrafting.MaxCraftAmount");
        var update = AccessTools.Method(maxAmount, "Update");
        var changed = AccessTools.Field(maxAmount, "InventoryChanged");
        var calculate = AccessTools.Method(assembly.GetType("AzuAntiArthriticCrafting.Patches.AAACraft"), "CalculateMaxCraftAmount");
        if (count == null || !count.IsStatic || count.ReturnType != typeof(int) || SelectedRecipe == null
            || update == null || changed == null || !changed.IsStatic || changed.FieldType != typeof(bool) || calculate == null)
            throw new System.InvalidOperationException("AAA_Crafting's material count or Max display moved.");
        displayChanged = AccessTools.StaticFieldRefAccess<bool>(changed);
        harmony.Patch(count, prefix: new HarmonyMethod(typeof(CraftingMaxAmount), nameof(CountMaterial)));
        harmony.Patch(calculate, transpiler: new HarmonyMethod(typeof(CraftingMaxAmount), nameof(CraftingCosts)));
        harmony.Patch(update, prefix: new HarmonyMethod(typeof(CraftingMaxAmount), nameof(RefreshDisplay)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), "Changed"),
            postfix: new HarmonyMethod(typeof(CraftingMaxAmount), nameof(Recount)));
        log.LogInfo("AAA_Crafting's Max uses actual crafting costs and refreshes changing chest supply within half a second.");
    }

    static IEnumerable<CodeInstruction> CraftingCosts(IEnumerable<CodeInstruction> instructions)
    {
        var original = instructions.ToList();
        var amount = AccessTools.Field(typeof(Piece.Requirement), nameof(Piece.Requirement.m_amount));
        var cost = AccessTools.Method(typeof(CraftingMaxAmount), nameof(CraftingCost));
        // Exactly four ldfld reads of m_amount are expected; any other count throws rather than
        // rewriting an unknown calculation.
        if (original.Count(instruction => instruction.LoadsField(amount, false)) != 4)
            throw new System.InvalidOperationException("AAA_Crafting's Max requirement calculation moved.");
        foreach (var instruction in original)
        {
            if (!instruction.LoadsField(amount, false)) { yield return instruction; continue; }
            // ldfld pops the Requirement and pushes an int, just as the static CraftingCost call
            // does, so the stack stays balanced; reusing the instruction keeps its labels.
            instruction.opcode = OpCodes.Call;
            instruction.operand = cost;
            yield return instruction;
        }
    }

    /// <summary>
    /// Cost is zero when the requirement's upgrader flag differs from the current station's, or,
    /// with no station, for upgrader resources; otherwise the quality-1 amount. Example: at a
    /// station with m_upgrader false, a requirement with m_upgraderResource true costs 0.
    /// </summary>
    static int CraftingCost(Piece.Requirement requirement)
    {
        var upgrader = Player.m_localPlayer.GetCurrentCraftingStation();
        return (upgrader != null ? upgrader.m_upgrader != requirement.m_upgraderResource : requirement.m_upgraderResource)
            ? 0 : requirement.GetAmount(1);
    }

    static void RefreshDisplay()
    {
        // Throttles forced refreshes to once per RecountSeconds.
        if (Time.time - refreshedAt < RecountSeconds) return;
        refreshedAt = Time.time;
        Recount();
        // Setting AAA_Crafting's InventoryChanged flag makes its Update recompute the Max display.
        displayChanged() = true;
    }

    /// <summary>
    /// Only materials of the selected recipe are counted here; for anything else, or with no
    /// player, the original method runs.
    /// </summary>
    static bool CountMaterial(string itemName, ref int __result)
    {
        var player = Player.m_localPlayer;
        var recipe = InventoryGui.instance == null ? null
            : (Recipe)SelectedRecipe.GetValue(Selected.GetValue(InventoryGui.instance));
        var material = recipe == null ? null
            : recipe.m_resources.Select(requirement => requirement?.m_resItem)
                .FirstOrDefault(item => item != null && item.m_itemData.m_shared.m_name == itemName);
        if (player == null || material == null) return true;
        // A cache older than half a second is dropped before lookup, so chest changes show up
        // soon.
        if (Time.time - countedAt > RecountSeconds) Recount();
        if (!ChestCounts.TryGetValue(itemName, out var chests)) ChestCounts[itemName] = chests = BuildMaterialPull.InChests(player, material);
        __result = player.GetInventory().CountItems(itemName) + chests;
        return false;
    }

    /// <summary>
    /// Also runs after every Inventory.Changed, so any inventory change drops cached chest counts.
    /// </summary>
    static void Recount() { ChestCounts.Clear(); countedAt = Time.time; }
}
