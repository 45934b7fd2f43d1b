/*
 * Holds the game's native crafting completion until the materials are confirmed and reserved. A
 * transpiler on UpdateRecipe calls Ready wherever the craft timer would finish. On the first call,
 * Ready builds a Work record, quotes its costs after the LuckyCraft roll, starts
 * ConfirmedMaterials.Begin and returns false until the reservation reports it can execute. Once
 * ready, Ready re-checks requirements and inventory space inside a PrepaidMaterials.Execution, and
 * Run then calls the native DoCrafting. While that runs, the static executing field lets prefixes
 * replay the quoted amounts, and the DoCrafting transpiler turns consumption calls into checks and
 * commit points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class ConfirmedCrafting
{
    /// <summary>
    /// Accessors for private InventoryGui state. Ready reads them to capture the request, and
    /// Work.Valid reads them again to spot a changed recipe, upgrade target, amount or timer while
    /// confirmation is outstanding.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, Recipe?> CraftRecipe =
        AccessTools.FieldRefAccess<InventoryGui, Recipe?>("m_craftRecipe");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData?> UpgradeItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData?>("m_craftUpgradeItem");
    private static readonly AccessTools.FieldRef<InventoryGui, bool> Multiple =
        AccessTools.FieldRefAccess<InventoryGui, bool>("m_multiCrafting");
    private static readonly AccessTools.FieldRef<InventoryGui, int> Count =
        AccessTools.FieldRefAccess<InventoryGui, int>("m_multiCraftAmount");
    private static readonly AccessTools.FieldRef<InventoryGui, float> Timer =
        AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");
    /// <summary>
    /// Delegate to the private DoCrafting, which Run calls because the patched UpdateRecipe no
    /// longer calls it directly.
    /// </summary>
    private static readonly Action<InventoryGui, Player> NativeCraft =
        AccessTools.MethodDelegate<Action<InventoryGui, Player>>(
            AccessTools.Method(typeof(InventoryGui), "DoCrafting"));
    /// <summary>
    /// The LuckyCraft consume-resources prefix, invoked by reflection in Ready so the quote
    /// reflects the lucky roll before anything is reserved.
    /// </summary>
    private static readonly MethodInfo LuckyRoll = AccessTools.Method(
        typeof(LuckyCraft).GetNestedType("Player_ConsumeResources_Patch", BindingFlags.NonPublic)!,
        "Prefix");

    /// <summary>
    /// Snapshot of one craft request, taken when the timer first completes and kept until it is
    /// refunded or run.
    /// </summary>
    private sealed class Work
    {
        internal InventoryGui Gui = null!;
        internal Player Player = null!;
        internal Recipe Recipe = null!;
        internal ItemDrop.ItemData? Upgrade;
        /// <summary>
        /// Cloned when the work is created, and handed back by the replay prefixes as the chosen
        /// single ingredient.
        /// </summary>
        internal ItemDrop.ItemData? Ingredient;
        internal CraftingStation? Station;
        internal int Quality;
        internal int Count;
        /// <summary>
        /// Need and Output are totals for all Count crafts as returned by Recipe.GetAmount; the
        /// replay prefixes divide by Count for per-craft values.
        /// </summary>
        internal int Need;
        internal int Output;
        /// <summary>
        /// Unrolled costs used for the execution re-check. Begin instead receives the quote, which
        /// is empty when crafting is free and otherwise reflects the lucky roll.
        /// </summary>
        internal List<ConfirmedMaterials.Cost> Requirements = null!;
        internal ConfirmedMaterials.Reservation? Reservation;
        /// <summary>
        /// Set only by a PrepareExecution callback, and only while this exact work is still pending
        /// and valid.
        /// </summary>
        internal bool Ready;
        /// <summary>
        /// Whether the inputs were flagged cheated at request time; CheatedInputs folds this into
        /// the output's provenance.
        /// </summary>
        internal bool Cheated;

        /// <summary>
        /// True only while everything still matches: a visible GUI, the living local player, a
        /// non-negative timer, and the same recipe, upgrade target, amount and station. The amount
        /// counts as 1 when multi-crafting is off, and an upgrade target must still be in the
        /// inventory.
        /// </summary>
        internal bool Valid() =>
            Gui && InventoryGui.IsVisible() && Player == Player.m_localPlayer && !Player.IsDead() &&
            Timer(Gui) >= 0f && CraftRecipe(Gui) == Recipe && UpgradeItem(Gui) == Upgrade &&
            (Multiple(Gui) ? ConfirmedCrafting.Count(Gui) : 1) == Count && Player.GetCurrentCraftingStation() == Station &&
            (Upgrade == null || Player.GetInventory().ContainsItem(Upgrade));
    }

    /// <summary>
    /// Hiding the inventory or pressing craft cancel refunds any outstanding reservation before the
    /// native method runs.
    /// </summary>
    [HarmonyPatch]
    private static class Cancellation
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(InventoryGui), "Hide");
            yield return AccessTools.Method(typeof(InventoryGui), "OnCraftCancelPressed");
        }

        private static void Prefix()
        {
            if (pending == null) return;
            pending.Reservation?.Refund();
            pending = null;
        }
    }

    /// <summary>
    /// The request waiting on confirmation; every refund-and-cancel path clears it before calling
    /// Cancel.
    /// </summary>
    private static Work? pending;
    /// <summary>
    /// Non-null only inside the try blocks of Ready and Run, which is what activates the replay
    /// prefixes and replacement calls.
    /// </summary>
    private static Work? executing;

    /// <summary>
    /// Drops entries with no item, with the other upgrader flag, or needing zero at this quality.
    /// Amounts are multiplied by count in a checked context, so overflow throws; for example, 2 per
    /// craft with count 5 gives 10.
    /// </summary>
    private static List<ConfirmedMaterials.Cost> Costs(
        Piece.Requirement[] requirements, int quality, int count, bool upgrader) =>
        requirements.Where(requirement =>
            requirement?.m_resItem != null && requirement.m_upgraderResource == upgrader &&
            requirement.GetAmount(quality) > 0)
              .Select(requirement => new ConfirmedMaterials.Cost
              {
                  Prefab = requirement.m_resItem.name,
                  Amount = checked(requirement.GetAmount(quality) * count)
              }).ToList();

    /// <summary>
    /// Returning true lets Run and the timer reset that follows it execute, while false skips both.
    /// </summary>
    private static bool Ready(InventoryGui gui, Player player)
    {
        // Join confirmation owns the exact-material critical section; its completion
        // re-enters only after the native craft timer reaches zero.
        if (pending != null)
        {
            if (!pending.Valid())
            {
                pending.Reservation?.Refund();
                pending = null;
                Cancel(gui);
                return false;
            }
            // Registers a callback tied to this exact work, so a late confirmation marks it ready
            // only if it is still the pending one.
            if (!pending.Ready && pending.Reservation != null)
            {
                Work waiting = pending;
                waiting.Reservation.PrepareExecution(() =>
                {
                    if (ReferenceEquals(pending, waiting) && waiting.Valid())
                        waiting.Ready = true;
                });
            }
            // Still waiting, so skip both the craft and the timer reset.
            if (pending?.Ready != true) return false;

            Work confirmed = pending;
            // Setting executing makes HaveRequirements see the quoted amounts and ingredient
            // through the prefixes below.
            executing = confirmed;
            bool havingRequirements;
            try
            {
                using (new PrepaidMaterials.Execution(player,
                           confirmed.Reservation!, confirmed.Requirements, false))
                    havingRequirements = player.NoCostCheat() ||
                        ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost) ||
                        player.HaveRequirements(confirmed.Recipe, false, confirmed.Quality, confirmed.Count);
            }
            finally { executing = null; }
            // A new item needs room for the full quoted output; upgrades replace an existing item,
            // so they skip the space check.
            if (!havingRequirements ||
                (confirmed.Upgrade == null && !player.GetInventory().CanAddItem(
                     confirmed.Recipe.m_item.gameObject, confirmed.Output)))
            {
                // Re-check means: all-or-nothing is an intentional fairness rule here, so
                // a count hidden behind past or newly added quantity restores everything
                // and stops the repeated craft rather than consuming what is still visible.
                confirmed.Reservation!.Refund();
                pending = null;
                Cancel(gui);
                return false;
            }
            return true;
        }

        // No pending work, so build a new request from the current GUI state.
        Recipe? recipe = CraftRecipe(gui);
        ItemDrop.ItemData? upgrade = UpgradeItem(gui);
        if (!recipe) return false;
        // An upgrade targets the next quality level; a fresh craft is quality 1.
        int quality = upgrade == null ? 1 : upgrade.m_quality + 1;
        int count = Multiple(gui) ? Count(gui) : 1;
        // The station is intent, not only presentation: it must survive until join confirmation.
        CraftingStation? station = player.GetCurrentCraftingStation();
        bool upgrader = station && station.m_upgrader;
        // Requests beyond max quality (unless at an upgrader station) or for an uninstalled DLC
        // item are cancelled before anything is quoted.
        if ((quality > recipe.m_item.m_itemData.m_shared.m_maxQuality && !upgrader) ||
            (recipe.m_item.m_itemData.m_shared.m_dlc.Length > 0 &&
             !DLCMan.instance.IsDLCInstalled(recipe.m_item.m_itemData.m_shared.m_dlc)))
        {
            Cancel(gui);
            return false;
        }
        if (recipe.m_requireOnlyOneIngredient &&
            player.GetFirstRequiredItem(player.GetInventory(), recipe, quality, out _, out _, count) == null)
        {
            Cancel(gui);
            return false;
        }

        // When the recipe needs only one ingredient, GetAmount chooses it and fills need;
        // otherwise ingredient stays null and per-resource costs apply.
        int output = recipe.GetAmount(quality, out int need, out ItemDrop.ItemData? ingredient, count);
        List<ConfirmedMaterials.Cost> requirements =
            ingredient != null ? new List<ConfirmedMaterials.Cost>
                { new() { Prefab = ingredient.m_dropPrefab.name, Amount = need, Quality = ingredient.m_quality } }
            : Costs(recipe.m_resources, quality, count, upgrader);
        // True when crafting is free, in which case an empty quote is sent.
        bool cost = player.NoCostCheat() ||
            ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        List<ConfirmedMaterials.Cost> quote = cost ? new List<ConfirmedMaterials.Cost>() : requirements;
        if (!cost && ingredient == null)
        {
            // The array lets the prefix's replacement requirement array be read back from
            // arguments[1].
            object[] arguments = { player, recipe.m_resources };
            LuckyRoll.Invoke(null, arguments);
            quote = Costs((Piece.Requirement[])arguments[1], quality, count, upgrader);
        }

        // The work is stored in pending before Begin, so its callbacks can compare against it and
        // ignore a stale confirmation or failure.
        Work work = pending = new Work
        {
            Gui = gui, Player = player, Recipe = recipe, Upgrade = upgrade, Station = station,
            Quality = quality, Count = count, Need = need,
            Ingredient = ingredient?.Clone(), Output = output, Requirements = requirements,
            Cheated = player.GetInventory().ItemCheated(recipe.m_resources)
        };
        // Whether Begin accepts or rejects the request, the craft waits, so Ready always returns
        // false here.
        if (!ConfirmedMaterials.Begin(quote, work.Valid,
            reservation =>
            {
                work.Reservation = reservation;
                reservation.PrepareExecution(() =>
                {
                    if (pending == work && work.Valid())
                        work.Ready = true;
                });
            },
            () => { if (pending == work) { pending = null; Cancel(gui); } }))
        {
            pending = null;
            Cancel(gui);
        }
        return false;
    }

    private static void Cancel(InventoryGui gui)
    {
        // A destroyed GUI is skipped.
        if (!gui) return;
        // A rejected/interrupted upgrade request must cancel its visual timer, but only on the
        // caller path that already knows native consumption did not happen.  Success returns
        // through Run, where native deduction and craft start have both completed authoritatively.
        gui.m_craftCancelButton.onClick.Invoke();
        // Queued repeat crafts are stopped as well, so a refused payment does not roll into the
        // next craft.
        CraftingAmountReset.StopQueuedCrafts();
    }

    /// <summary>
    /// Reaching Run without a ready, still-valid pending work throws instead of crafting unpaid.
    /// </summary>
    private static void Run(InventoryGui gui, Player player)
    {
        Work? work = pending;
        if (work is not { Ready: true } || !work.Valid())
            throw new InvalidOperationException(
                "A native craft reached completion without its confirmed payment.");
        // Clearing pending first means a cancel during the native craft cannot refund a payment
        // that is being spent.
        pending = null;
        executing = work;
        try
        {
            using (new PrepaidMaterials.Execution(player, work.Reservation!, work.Requirements,
                       true))
                NativeCraft(gui, player);
        }
        finally
        {
            executing = null;
            // Saves the profile even if the craft throws.
            Game.instance.SavePlayerProfile(false, false);
        }
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    private static IEnumerable<CodeInstruction> Gate(
        IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        // Expects exactly one DoCrafting call, with ldarg.0 and ldarg.1 before it, then ldarg.0
        // and an m_craftTimer store three instructions later; any other shape throws.
        List<CodeInstruction> code = instructions.ToList();
        MethodInfo craft = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
        int start = code.FindIndex(instruction => instruction.Calls(craft));
        if (start < 2 || code.FindLastIndex(instruction => instruction.Calls(craft)) != start ||
            !code[start - 2].IsLdarg(0) || !code[start - 1].IsLdarg(1) || start + 4 >= code.Count ||
            !code[start + 1].IsLdarg(0) || !code[start + 3].StoresField(
                AccessTools.Field(typeof(InventoryGui), "m_craftTimer")))
            throw new InvalidOperationException(
                "Native crafting completion moved; payment cannot be placed before its output.");
        // Skipping to the instruction after the timer store means a false Ready skips both the
        // craft and the timer reset.
        Label not = generator.DefineLabel();
        code[start + 4].labels.Add(not);
        // Run takes the same (gui, player) arguments already on the stack.
        code[start].opcode = OpCodes.Call;
        code[start].operand = AccessTools.Method(typeof(ConfirmedCrafting), nameof(Run));
        var prefix = new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldarg_1),
            new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(ConfirmedCrafting), nameof(Ready))),
            new CodeInstruction(OpCodes.Brfalse, not)
        };
        // Labels move from the original argument loads to the inserted prefix, so any branch into
        // this spot still passes through Ready.
        prefix[0].labels.AddRange(code[start - 2].labels);
        code[start - 2].labels.Clear();
        code.InsertRange(start - 2, prefix);
        return code;
    }

    /// <summary>
    /// While work is executing for this recipe and quality, answers from the quote for either the
    /// full multiplier or a single craft. With Count 3, Need 9 and Output 6, multiplier 1 gives
    /// need 3 and result 2; integer division truncates.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Recipe), nameof(Recipe.GetAmount))]
    private static bool QuotedAmount(Recipe __instance, int quality, ref int need,
        ref ItemDrop.ItemData? singleReqItem, int craftMultiplier, ref int __result)
    {
        Work? work = executing;
        if (work == null || work.Recipe != __instance || work.Quality != quality ||
            work.Count != craftMultiplier && craftMultiplier != 1) return true;
        need = work.Need / work.Count * craftMultiplier;
        singleReqItem = work.Ingredient;
        __result = work.Output / work.Count * craftMultiplier;
        return false;
    }

    /// <summary>
    /// Matches only the full multiplier. extraAmount is per-craft output minus base amount and
    /// quality bonus; with Output 6, Count 3, m_amount 1 and ingredient quality 1 it is 2-1-0=1.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.GetFirstRequiredItem))]
    private static bool QuotedIngredient(Player __instance, Inventory inventory, Recipe recipe,
        int qualityLevel, ref int amount, ref int extraAmount, int craftMultiplier,
        ref ItemDrop.ItemData? __result)
    {
        Work? work = executing;
        if (work?.Ingredient == null || __instance != work.Player || inventory != work.Player.GetInventory() ||
            recipe != work.Recipe || qualityLevel != work.Quality || craftMultiplier != work.Count)
            return true;
        __result = work.Ingredient;
        amount = work.Need;
        extraAmount = work.Output / work.Count - recipe.m_amount -
            (int)Mathf.Ceil((work.Ingredient.m_quality - 1) * recipe.m_amount * recipe.m_qualityResultAmountMultiplier);
        return false;
    }

    /// <summary>
    /// Replaces Player.ConsumeResources inside DoCrafting. It removes nothing and throws unless
    /// player, requirement array instance, quality and count match, with item quality -1.
    /// </summary>
    private static void Deduct(Player player, Piece.Requirement[] requirements,
        int quality, int itemQuality, int count)
    {
        Work? work = executing;
        if (work == null || work.Player != player || !ReferenceEquals(requirements, work.Recipe.m_resources) ||
            work.Quality != quality || itemQuality != -1 || work.Count != count)
            throw new InvalidOperationException("Native craft consumption does not match its reserved recipe.");
    }

    /// <summary>
    /// Replaces the single-ingredient RemoveItem by name. It removes nothing and throws unless
    /// inventory, name, amount and quality match the quoted ingredient.
    /// </summary>
    private static void DeductSingle(Inventory inventory, string name, int amount,
        int quality, bool worldLevelBased)
    {
        Work? work = executing;
        if (work == null || inventory != work.Player.GetInventory() ||
            work.Ingredient == null || work.Ingredient.m_shared.m_name != name || work.Need != amount ||
            work.Ingredient.m_quality != quality)
            throw new InvalidOperationException(
                "Native single-ingredient consumption does not match its reserved input.");
    }

    /// <summary>
    /// Commits the prepaid reservation before removing the item being upgraded.
    /// </summary>
    private static bool RemoveUpgrade(Inventory inventory, ItemDrop.ItemData item)
    {
        PrepaidMaterials.Current.Commit();
        return inventory.RemoveItem(item);
    }

    /// <summary>
    /// Commits the reservation right before each crafted output is added.
    /// </summary>
    private static ItemDrop.ItemData Create(Inventory inventory, string name, int amount,
        int quality, int variant, long crafter, string author, Vector2i position,
        bool cheated, bool pickedUp, bool dropIfFull)
    {
        PrepaidMaterials.Current.Commit();
        return inventory.AddItem(name, amount, quality, variant, crafter, author, position,
            cheated, pickedUp, dropIfFull);
    }

    /// <summary>
    /// Marks the output cheated if the request was, if any reserved item is, or if the native check
    /// says so.
    /// </summary>
    private static bool CheatedInputs(Inventory inventory, Piece.Requirement[] requirements,
        int quality, bool worldLevelBased)
    {
        return executing!.Cheated ||
            executing.Reservation!.Items.Any(item => item.m_cheated) ||
            inventory.ItemCheated(requirements, quality, worldLevelBased);
    }

    [HarmonyTranspiler, HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static IEnumerable<CodeInstruction> PaidCalls(
        IEnumerable<CodeInstruction> instructions)
    {
        // Each replacement is static and takes the original instance as its first parameter, so
        // the call's stack layout is unchanged.
        MethodInfo consume = AccessTools.Method(typeof(Player), "ConsumeResources");
        MethodInfo allResources = AccessTools.Method(typeof(ConfirmedCrafting),
            nameof(Deduct));
        MethodInfo singleResource = AccessTools.Method(typeof(ConfirmedCrafting),
            nameof(DeductSingle));
        MethodInfo remove = AccessTools.Method(typeof(Inventory), "RemoveItem",
            new[] { typeof(string), typeof(int), typeof(int), typeof(bool) });
        MethodInfo consumeUpgrade = AccessTools.Method(typeof(ConfirmedCrafting),
            nameof(RemoveUpgrade));
        MethodInfo removeUpgrade = AccessTools.Method(typeof(Inventory), "RemoveItem",
            new[] { typeof(ItemDrop.ItemData) });
        MethodInfo itemCheated = AccessTools.Method(typeof(Inventory), "ItemCheated",
            new[] { typeof(Piece.Requirement[]), typeof(int), typeof(bool) });
        MethodInfo inputCheated = AccessTools.Method(typeof(ConfirmedCrafting),
            nameof(CheatedInputs));
        MethodInfo output = AccessTools.Method(typeof(Inventory), "AddItem",
            new[] { typeof(string), typeof(int), typeof(int), typeof(int), typeof(long),
                    typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) });
        MethodInfo replaceOutput = AccessTools.Method(typeof(ConfirmedCrafting),
            nameof(Create));
        return instructions
            .CallInstead(instruction => instruction.Calls(consume), allResources, 1,
                "Native crafting resource deduction moved.")
            .CallInstead(instruction => instruction.Calls(remove), singleResource, 1,
                "Native single-ingredient deduction moved.")
            .CallInstead(instruction => instruction.Calls(removeUpgrade), consumeUpgrade, 1,
                "Native upgrade-item replacement moved.")
            .CallInstead(instruction => instruction.Calls(itemCheated), inputCheated, 1,
                "Native crafting input provenance moved.")
            .CallInstead(instruction => instruction.Calls(output), replaceOutput, 4,
                "Native crafted-output calls moved.");
    }
}
