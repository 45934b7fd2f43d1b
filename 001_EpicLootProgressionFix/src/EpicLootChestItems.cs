/*
 * Patches two of EpicLoot's own postfixes. After the inventory pass, every item in that inventory
 * is marked in a weak table. Before the chest pass, a prefix lets it run only if some item has no
 * mark, and once it has run the chest's items are marked as well. An empty chest has no unmarked
 * item, so its pass is skipped too.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using static ItemDrop;

namespace EpicLootProgressionFix
{
    // Items that have already been through one of EpicLoot's inventory passes are remembered,
    // and EpicLoot's chest pass is skipped when a chest holds no other items, so items that
    // were already rolled are not rolled again.
    internal static class EpicLootChestItems
    {
        /// <summary>
        /// The table is used as a set: only whether a key is present matters, and every value is
        /// Mark.
        /// </summary>
        private static readonly ConditionalWeakTable<ItemData, object> Prepared = new();
        private static readonly object Mark = new();

        internal static void Initialize(IntegrationPatches harmony)
        {
            var invite = AccessTools.Method(typeof(EpicLoot.Inventory_Load_Patch), "Postfix", [typeof(Inventory)])
                ?? throw new InvalidOperationException("EpicLoot's chest item passes changed.");
            var open = AccessTools.Method(typeof(EpicLoot.Container_Load_Patch), "Postfix", [typeof(Container)])
                ?? throw new InvalidOperationException("EpicLoot's chest item passes changed.");
            harmony.Patch(invite, postfix: new HarmonyMethod(typeof(EpicLootChestItems), nameof(AfterInventoryPass)));
            harmony.Patch(open,
                prefix: new HarmonyMethod(typeof(EpicLootChestItems), nameof(ChestHasNewItems)),
                postfix: new HarmonyMethod(typeof(EpicLootChestItems), nameof(AfterChestPass)));
        }

        private static void AfterInventoryPass(Inventory __0) => MarkPrepared(__0);

        /// <summary>
        /// Returning true lets the chest pass run, and a missing inventory lets it run as usual.
        /// </summary>
        private static bool ChestHasNewItems(Container __0)
        {
            Inventory inventory = GameFields.ContainerInventory.Invoke(__0);
            return inventory == null || inventory.GetAllItems().Exists(
                item => !Prepared.TryGetValue(item, out _));
        }

        private static void AfterChestPass(Container __0, bool __runOriginal)
        {
            // __runOriginal is false when the prefix skipped the pass, and nothing is marked in
            // that case.
            if (__runOriginal)
            {
                MarkPrepared(GameFields.ContainerInventory.Invoke(__0));
            }
        }

        private static void MarkPrepared(Inventory inventory)
        {
            if (inventory == null)
            {
                return;
            }
            foreach (var item in inventory.GetAllItems())
            {
                // The check comes first because ConditionalWeakTable.Add throws on a key that is
                // already present.
                if (!Prepared.TryGetValue(item, out _))
                {
                    Prepared.Add(item, Mark);
                }
            }
        }
    }
}
