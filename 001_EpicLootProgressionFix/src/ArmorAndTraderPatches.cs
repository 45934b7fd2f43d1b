/*
 * Harmony patches that change how the game and Epic Loot compute worn armor, refresh and fill the
 * trader list, and credit treasure-chest finds. The armor patch sits in front of Epic Loot's own
 * armor postfix and usually replaces it. The trader patches keep one static coin count between the
 * list fill and each frame, and they swap the buy button's free-slot test for a test that also
 * counts room in partial stacks. The treasure patches keep the container whose open response is
 * running, so that a find reported inside that response can be tied to that chest. Every rewrite
 * of game code first checks that the code has the expected shape and throws when it does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class TotalArmor {
    /// <summary>
    /// Throwing here, before any patch is applied, is better than leaving armor bonuses half
    /// handled.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony) {
        MethodInfo original = AccessTools.Method(typeof(ModifyArmor_ItemData_GetArmor_Patch), nameof(ModifyArmor_ItemData_GetArmor_Patch.Postfix));
        if (original == null) throw new InvalidOperationException("EpicLoot's Armor calculation moved.");
        harmony.Patch(original, new HarmonyMethod(typeof(TotalArmor), nameof(WornTotal)));
    }

    /// <summary>
    /// Harmony prefix on Epic Loot's armor postfix: __0 is the item and __1 is its armor. With no
    /// wearer it returns true, so Epic Loot's own postfix runs. With a wearer it returns false and
    /// skips that postfix. The effect totals are scaled by 0.01, so a summed ModifyArmor of 20
    /// gives a bonus of 0.2 and armor of 50 becomes 60.
    /// </summary>
    private static bool WornTotal(ItemDrop.ItemData __0, ref float __1) {
        Player player = __0.GetPlayerWithEquippedItem();
        if (player == null) return true;
        float bonus = player.GetTotalActiveMagicEffectValue(MagicEffectType.ModifyArmor, 0.01f);
        if (ModifyWithLowHealth.PlayerHasLowHealth(player))
            bonus += player.GetTotalActiveMagicEffectValue(ModifyWithLowHealth.EffectNameWithLowHealth(MagicEffectType.ModifyArmor), 0.01f);
        __1 *= 1 + bonus;
        return false;
    }
}

[HarmonyPatch(typeof(StoreGui))]
internal static class TraderCoinRefresh {
    /// <summary>
    /// These delegates call StoreGui's private methods directly. They are bound once when the class
    /// is first used.
    /// </summary>
    private static readonly Func<StoreGui, int> Coins = AccessTools.MethodDelegate<Func<StoreGui, int>>(AccessTools.Method(typeof(StoreGui), "GetPlayerCoins"));
    private static readonly Action<StoreGui> FillList = AccessTools.MethodDelegate<Action<StoreGui>>(AccessTools.Method(typeof(StoreGui), "FillList"));
    /// <summary>
    /// Starts at -1, which no real coin count matches. One static value is shared by every
    /// StoreGui.
    /// </summary>
    private static int listedCoins = -1;
    [HarmonyPatch("FillList"), HarmonyPostfix] private static void Listed(StoreGui __instance) => listedCoins = Coins(__instance);
    [HarmonyPatch("Update"), HarmonyPostfix] private static void Update(StoreGui __instance, Trader ___m_trader) {
        if (!__instance.m_rootPanel.activeSelf || !___m_trader || !Player.m_localPlayer) return;
        // If a purchase takes 100 coins down to 70, the count no longer matches the last listing.
        // The list is rebuilt, and the postfix on FillList then records 70, so the rebuild happens
        // only once.
        if (Coins(__instance) != listedCoins) FillList(__instance);
    }
}

[HarmonyPatch(typeof(StoreGui))]
internal static class TraderStacking {
    private static readonly FieldInfo SelectedItem = AccessTools.Field(typeof(StoreGui), "m_selectedItem");

    /// <summary>
    /// Returns null when the stack plugin is not loaded, so that the prefixes below do nothing. If
    /// the plugin is loaded but lacks the expected type, GetType with throwOnError set throws.
    /// </summary>
    private static Func<Inventory, bool> BindStackLimits() {
        if (!PluginIds.TryGet("shudnal.ItemStacksItemWeights", out PluginInfo stacks)) return null;
        Type implementation = stacks.Instance.GetType().Assembly.GetType("ItemStacksItemWeights.ItemProcessing", true);
        return AccessTools.MethodDelegate<Func<Inventory, bool>>(AccessTools.Method(implementation, "PatchInventory"));
    }
    private static readonly Func<Inventory, bool> RefreshLimits = BindStackLimits();
    /// <summary>
    /// The stack limits are re-applied to the local inventory before the store opens and before
    /// each sale.
    /// </summary>
    [HarmonyPatch("Show"), HarmonyPrefix] private static void Show() => RefreshLimits?.Invoke(Player.m_localPlayer.GetInventory());
    [HarmonyPatch("SellItem"), HarmonyPrefix] private static void Sell() => RefreshLimits?.Invoke(Player.m_localPlayer.GetInventory());

    /// <summary>
    /// A free slot is always enough. Otherwise the offer, capped at one full stack, has to fit into
    /// matching partial stacks. Worked case: an offer of 50 with a maximum stack of 50 gives a need
    /// of 50. Stacks of 30 and 40 give 20 + 10 = 30 of room, so the result is false.
    /// </summary>
    private static bool HasRoom(Inventory inventory, Trader.TradeItem offer) {
        if (inventory.HaveEmptySlot()) return true;
        if (offer?.m_prefab == null) return false;
        ItemDrop.ItemData prize = offer.m_prefab.m_itemData;
        int needed = Math.Min(offer.m_stack, prize.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData item in inventory.GetAllItems()) {
            if (item.m_shared.m_name != prize.m_shared.m_name || item.m_quality != prize.m_quality ||
                item.m_worldLevel != Game.m_worldLevel || item.m_stack >= item.m_shared.m_maxStackSize ||
                !RuneStacks.StacksWith(item, prize)) continue;
            needed -= item.m_shared.m_maxStackSize - item.m_stack;
            if (needed <= 0) return true;
        }
        return false;
    }

    [HarmonyPatch("UpdateBuyButton"), HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> BuyButton(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> ordered = instructions.ToList();
        MethodInfo emptySlot = AccessTools.Method(typeof(Inventory), nameof(Inventory.HaveEmptySlot));
        if (ordered.Count(instruction => instruction.Calls(emptySlot)) != 1) throw new InvalidOperationException("Trader purchase capacity check changed.");
        int check = ordered.FindIndex(instruction => instruction.Calls(emptySlot));
        // The call already has the inventory on the stack. Pushing m_selectedItem after it gives
        // HasRoom(inventory, offer). The labels move to the first inserted instruction, so any
        // branch that targeted the check also runs the new loads.
        ordered.Insert(check, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(ordered[check]));
        ordered.Insert(check + 1, new(OpCodes.Ldfld, SelectedItem));
        ordered[check + 2].opcode = OpCodes.Call;
        ordered[check + 2].operand = AccessTools.Method(typeof(TraderStacking), nameof(HasRoom));
        return ordered;
    }

    [HarmonyPatch("BuySelectedItem"), HarmonyPrefix]
    private static bool Buy(Trader.TradeItem ___m_selectedItem) => ___m_selectedItem?.m_prefab == null || HasRoom(Player.m_localPlayer.GetInventory(), ___m_selectedItem);
}

internal static class Transpilers {
    /// <summary>
    /// Every match becomes a static call to the replacement, so the replacement must take exactly
    /// what the old call had on the stack, including the instance. If the count of matches differs
    /// from the expected occurrences, the fallback message is thrown.
    /// </summary>
    internal static List<CodeInstruction> CallInstead(this IEnumerable<CodeInstruction> instructions, Func<CodeInstruction, bool> match, MethodInfo replacement, int occurrences, string fallback) {
        List<CodeInstruction> ordered = instructions.ToList();
        List<CodeInstruction> matches = ordered.Where(match).ToList();
        if (matches.Count != occurrences) throw new InvalidOperationException(fallback);
        foreach (CodeInstruction instruction in matches) {
            instruction.opcode = OpCodes.Call;
            instruction.operand = replacement;
        }
        return ordered;
    }

    internal static IEnumerable<CodeInstruction> ReplaceOwnerCheck(IEnumerable<CodeInstruction> instructions, Type type, MethodInfo check, bool passInstance = true) {
        List<CodeInstruction> ordered = instructions.ToList();
        MethodInfo isOwner = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.IsOwner));
        int index = ordered.FindIndex(x => x.Calls(isOwner));
        // The only accepted shape is one IsOwner call, preceded by this.m_nview and followed by a
        // branch. Anything else throws.
        if (index < 2 || ordered.FindLastIndex(x => x.Calls(isOwner)) != index || !ordered[index - 2].IsLdarg(0) ||
            !ordered[index - 1].LoadsField(AccessTools.Field(type, "m_nview")) ||
            index + 1 >= ordered.Count || !ordered[index + 1].Branches(out Label? _))
            throw new InvalidOperationException($"Valheim's {type.Name} update changed; expected one owner check.");
        ordered[index].opcode = OpCodes.Call;
        ordered[index].operand = check;
        // When passInstance is set, the inserted ldarg_0 sits after the view, so check receives
        // (view, instance).
        if (passInstance) ordered.Insert(index, new CodeInstruction(OpCodes.Ldarg_0));
        return ordered;
    }
}

[HarmonyPatch]
internal static class TreasureDiscoveries {
    private static Container opening;

    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    private static class Opening {
        /// <summary>
        /// The prefix runs first and saves the previous container in __state. The finalizer
        /// restores that container even if the response throws, and it returns __exception so the
        /// exception still propagates. Nested opens therefore unwind correctly.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Container __instance, out Container __state) { __state = opening; opening = __instance; }
        private static Exception Finalizer(Container __state, Exception __exception) { opening = __state; return __exception; }
    }

    [HarmonyPatch(typeof(EpicLoot.Adventure.AdventureSaveData), nameof(EpicLoot.Adventure.AdventureSaveData.FoundTreasureChest))]
    private static class Found {
        private static void Postfix(EpicLoot.Adventure.AdventureSaveData __instance, int interval, Heightmap.Biome biome, bool __result) {
            // Only successful finds are recorded. Failures are logged, not thrown, so the game's
            // own find handling goes on.
            if (!__result) return;
            try { Record(__instance.GetTreasureMapChestInfo(interval, biome), interval, biome); }
            catch (Exception failure) { ItemActivityChannel.Error(failure); }
        }
    }

    private static void Record(EpicLoot.Adventure.TreasureMapChestInfo map, int interval, Heightmap.Biome biome) {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        long character = player.GetPlayerID();
        Container container = opening;
        // The Unity object tests treat destroyed objects as absent. A missing view or ZDO leaves
        // chest null and owner 0.
        ZNetView view = container ? GameFields.ContainerView(container) : null;
        ZDO chest = view && view.IsValid() ? view.GetZDO() : null;
        long owner = chest?.GetLong(ZDOVars.s_creator, 0L) ?? 0L;
        // The first failing condition wins. The map must belong to this character, a chest must be
        // open, and that chest's creator must be this character. Otherwise the reason is stored
        // and Owner is set to 0.
        string missing = map == null ? "the map record is missing" : map.PlayerID != character ? $"the map belongs to character {map.PlayerID}" :
            chest == null ? "no opened chest was found" : owner != character ? owner == 0 ? "the chest has no owner" :
                $"the chest belongs to character {owner}" : null;
        // When no container is open, the player's position is used instead.
        Vector3 position = container ? container.transform.position : player.transform.position;
        ItemActivityChannel.RecordTreasure(new TreasureDiscovery {
            Owner = missing == null ? character : 0L, Biome = biome.ToString(), Interval = interval,
            Chest = chest != null ? chest.m_uid.ToString() : null, Recorder = "1.45.2"
        }, position, container ? ItemActivity.Describe(container) : null, missing == null ? null : $"unattributed: {missing}");
    }
}
