/*
 * Wraps the augment dialog's completion callback so that, before a rerolled effect is applied,
 * socketed shardstones the new effect would make incompatible are rebuilt as items and put into
 * the local player's inventory, and the dialog is held open when that fails. ReturnIncompatible
 * checks the reroll and finds the affected sockets, with the replacement swapped in only for that
 * check. It then hands the rebuilt shards to Deliver. Deliver snapshots the inventory items and
 * the item's sockets, adds the shards and removes the sockets, and on any failure puts every
 * snapshot back. blockedDialog is the only state shared between the wrapped callback and the
 * OnClose prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Rerolling one effect can make socketed shardstones incompatible. Return those shards before the new
    // effect is applied, and keep the dialog open when they cannot be returned.
    [HarmonyPatch]
    internal static class RerollShardstones
    {
        /// <summary>
        /// Private members bound once as delegates through reflection. Compatible uses
        /// AllowMatchingEffect to accept a ConflictingEffect failure whose conflict is the socket's
        /// own effect type.
        /// </summary>
        private static readonly Func<ShardType, bool> AllowMatchingEffect = AccessTools
            .MethodDelegate<Func<ShardType, bool>>(AccessTools.Method(typeof(ShardSocketManager), "AllowMatchingItemEffect"));
        private static readonly Action<Inventory, bool, bool> NotifyInventory = AccessTools
            .MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
        private static readonly Action<InventoryGui> CloseSockets = AccessTools
            .MethodDelegate<Action<InventoryGui>>(AccessTools.Method(typeof(InventoryGui), "CloseContainer"));
        /// <summary>
        /// Set by the wrapped callback when a reroll is refused, and read by Close so that the next
        /// OnClose of that dialog is skipped. Null means no close is blocked.
        /// </summary>
        private static AugmentChoiceDialog? blockedDialog;

        [HarmonyPatch(typeof(AugmentChoiceDialog), nameof(AugmentChoiceDialog.Show))]
        [HarmonyPrefix]
        private static void Show(AugmentChoiceDialog __instance, ref Action<ItemDrop.ItemData?, int, MagicItemEffect?>? onCompleteCallback)
        {
            // Cleared on every Show so a refusal left over from an earlier dialog cannot block
            // this one.
            blockedDialog = null;
            Action<ItemDrop.ItemData?, int, MagicItemEffect?> complete = onCompleteCallback;
            var dialog = __instance;
            onCompleteCallback = (item, index, effect) =>
            {
                var selected = item?.GetMagicItem();
                // The socket count is taken before anything changes, so the difference after
                // complete runs is the number of shards returned. For example, 3 sockets before
                // and 1 after reports 2.
                var sockets = selected?.Sockets.Count ?? 0;
                var successful = ReturnIncompatible(item, index, effect);
                // On refusal the original callback is never called, so the effect stays as it was
                // and the dialog is marked so that its OnClose is skipped.
                if (!successful)
                {
                    blockedDialog = dialog;
                    return;
                }
                blockedDialog = null;
                complete(item, index, effect);
                // item is not null here, because ReturnIncompatible returns false for a null item.
                var returned = sockets - item!.GetMagicItem().Sockets.Count;
                if (returned <= 0)
                    return;
                // Deliver calls Changed only when it rolls back, so on success the inventory is
                // told of the added shards here.
                NotifyInventory(Player.m_localPlayer.GetInventory(), false, false);
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Returned incompatible shardstones: " + returned + ".");
            };
        }

        [HarmonyPatch(typeof(AugmentChoiceDialog), "OnClose")]
        [HarmonyPrefix]
        private static bool Close(AugmentChoiceDialog __instance)
        {
            // Any other dialog closes normally. The blocked one skips OnClose once and is then
            // cleared, so a second close goes through.
            if (__instance != blockedDialog)
                return true;
            blockedDialog = null;
            return false;
        }

        /// <summary>
        /// A socket with no shard type or no effect never counts as incompatible, and an effect
        /// with no known definition always does. Otherwise the item must meet the effect's
        /// requirements, or the failure must be a conflict with that same effect type on a shard
        /// type that AllowMatchingItemEffect accepts.
        /// </summary>
        internal static bool Compatible(ItemDrop.ItemData item, MagicItem magic, SocketedEffect? socket)
        {
            if (socket is null || socket.ShardType == ShardType.Unknown || socket.Effect is null)
                return true;
            if (!MagicItemEffectDefinitions.TryGet(socket.Effect.EffectType, out var definition))
                return false;
            return definition.Requirements.CheckRequirements(item, magic, out var failure, out var conflict,
                    socket.Effect.EffectType, false, false, true, false) ||
                (failure == RequirementFailure.ConflictingEffect && conflict == socket.Effect.EffectType &&
                    AllowMatchingEffect(socket.ShardType));
        }

        internal static void CloseOpenSockets(ItemDrop.ItemData? item)
        {
            // Closes the container view only when the sockets view shows this exact item instance,
            // so its sockets are not changed while that view is open.
            if (ReferenceEquals(SocketsUI.OpenEquipment, item))
                CloseSockets(InventoryGui.instance);
        }

        internal static bool ReturnIncompatible(ItemDrop.ItemData? item, int index, MagicItemEffect? replacement)
        {
            var player = Player.m_localPlayer;
            var inventory = player?.GetInventory();
            var magic = item?.GetMagicItem();
            // Refuses when the item has left the local player's inventory, is not magic, has no
            // replacement, or the index no longer points at an effect.
            if (inventory is null || !inventory.ContainsItem(item) || magic is null || replacement is null || index < 0 || index >= magic.Effects.Count)
            {
                player?.Message(MessageHud.MessageType.Center, "The item is no longer available for this reroll.");
                return false;
            }
            var oldEffect = magic.Effects[index];
            // A reroll to the same type and value changes nothing, so no shard needs returning.
            if (oldEffect.EffectType == replacement.EffectType && oldEffect.EffectValue == replacement.EffectValue)
                return true;
            // A conflict found here is shown with the item's rarity and ends the reroll before
            // anything is touched.
            var conflict = SocketConflicts.ReplacementConflict(replacement.EffectType, magic, index);
            if (conflict is not null)
            {
                player!.Message(MessageHud.MessageType.Center, SocketConflicts.Describe(conflict, magic.Rarity));
                return false;
            }
            CloseOpenSockets(item);
            var removed = new List<SocketedEffect>();
            var returned = new List<ItemDrop.ItemData>();
            // The replacement is swapped in only so that SocketConflicts.Returns judges the
            // sockets against the rerolled item. The finally puts the old effect back on every
            // path, which leaves the real change to the original callback.
            magic.Effects[index] = replacement;
            try
            {
                // Sockets with ShardType.Unknown stay in place. If any shard cannot be rebuilt,
                // the whole reroll is refused; no inventory or socket has changed yet, so nothing
                // needs undoing.
                foreach (var socket in SocketConflicts.Returns(item, magic).Where(socket => socket.ShardType != ShardType.Unknown))
                {
                    var shard = ShardSocketManager.ReconstructShardItem(socket);
                    if (shard is null)
                    {
                        player!.Message(MessageHud.MessageType.Center, "This shardstone cannot be returned. Choose another effect.");
                        return false;
                    }
                    removed.Add(socket);
                    returned.Add(shard);
                }
            }
            finally
            {
                magic.Effects[index] = oldEffect;
            }
            // With nothing to return, the reroll proceeds. A null overflow position makes Deliver
            // refuse rather than drop shards that do not fit.
            if (removed.Count == 0)
                return true;
            return Deliver(item, magic, removed, returned, inventory, null);
        }

        // ReconstructShardItem can recurse into nested sockets, so restore every affected container if the
        // reroll/socket update fails.
        internal static bool Deliver(ItemDrop.ItemData? item, MagicItem magic, List<SocketedEffect> removed,
            List<ItemDrop.ItemData> returned, Inventory? inventory, Vector3? overflowPosition)
        {
            // A null inventory gives an empty list, so the snapshot and rollback code runs
            // unchanged and every shard takes the overflow branch.
            var inventoryItems = inventory?.GetAllItems() ?? new List<ItemDrop.ItemData>();
            var storedItems = inventoryItems.ToArray();
            var storedStacks = storedItems.Select(stored => stored.m_stack).ToArray();
            // Custom data is copied into new dictionaries, so the rollback restores the contents
            // as they were even if an item's dictionary is changed in place.
            var storedData = storedItems.Select(stored => new Dictionary<string, string>(stored.m_customData)).ToArray();
            var storedCheating = storedItems.Select(stored => stored.m_cheated).ToArray();
            var sockets = magic.Sockets.ToArray();
            var storedEffects = sockets.Select(socket => socket?.Effect).ToArray();
            // Null sockets keep a null effect and a multiplier of 1, and are skipped on restore.
            var storedMultipliers = sockets.Select(socket => socket?.StackMultiplier ?? 1f).ToArray();
            var contents = inventory is null ? null : GameFields.InventoryChanged(inventory);
            var createdDrops = new List<ItemDrop>();
            var completed = false;
            // The value behind GameFields.InventoryChanged is cleared for the whole delivery and
            // put back in the finally, on success and failure alike.
            if (inventory is not null)
                GameFields.InventoryChanged(inventory) = null;
            try
            {
                foreach (var shard in returned)
                {
                    // CanAddItem is checked first so a shard that would not fit is not added. Any
                    // return false inside the try still reaches the finally with completed false,
                    // which rolls everything back.
                    if (inventory is null || !inventory.CanAddItem(shard, 1) || !inventory.AddItem(shard))
                    {
                        if (overflowPosition is null)
                        {
                            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                                "Make room for the returned shardstones or choose another effect.");
                            return false;
                        }
                        // With an overflow position, a shard that does not fit is dropped in the
                        // world there. The drops are kept so that a later failure can destroy
                        // them.
                        var drop = ItemDrop.DropItem(shard, 1, overflowPosition.Value, Quaternion.identity);
                        if (drop == null)
                            return false;
                        createdDrops.Add(drop);
                    }
                }
                // Sockets equal to an entry in removed leave the list. Socket values are then
                // recomputed, and SocketPositions.Retain gets both the old socket array and the
                // remaining list.
                magic.Sockets.RemoveAll(removed.Contains);
                ShardSocketManager.RecomputeSocketValues(item, magic);
                SocketPositions.Retain(item, sockets, magic.Sockets);
                completed = true;
            }
            finally
            {
                // Rollback restores the inventory list and each stored item's stack, custom data
                // and cheated flag. It also restores the socket list and each socket's effect and
                // multiplier, destroys any dropped shards, and calls Changed on the inventory.
                if (!completed)
                {
                    inventoryItems.Clear();
                    inventoryItems.AddRange(storedItems);
                    for (var i = 0; i < storedItems.Length; i++)
                    {
                        storedItems[i].m_stack = storedStacks[i];
                        storedItems[i].m_customData = storedData[i];
                        storedItems[i].m_cheated = storedCheating[i];
                    }
                    magic.Sockets.Clear();
                    magic.Sockets.AddRange(sockets);
                    for (var i = 0; i < sockets.Length; i++)
                    {
                        if (sockets[i] is null)
                            continue;
                        sockets[i]!.Effect = storedEffects[i]!;
                        sockets[i]!.StackMultiplier = storedMultipliers[i];
                    }
                    foreach (var drop in createdDrops)
                        ZNetScene.instance.Destroy(drop.gameObject);
                    if (inventory is not null)
                        NotifyInventory(inventory, false, false);
                }
                if (inventory is not null)
                    GameFields.InventoryChanged(inventory) = contents;
            }
            // Only the success path reaches this line; each failure returns false from inside the
            // try.
            return true;
        }

        /// <summary>
        /// Calls the inventory's private Changed method, and does nothing for a null inventory.
        /// </summary>
        internal static void NotifyReturns(Inventory? inventory)
        {
            if (inventory is not null)
                NotifyInventory(inventory, false, false);
        }
    }
}
