/*
 * When an effect reroll completes, works out which socketed shardstones and runes no longer fit
 * the item and gives them back before the game's own completion runs. The Show prefix wraps the
 * dialog's completion callback and uses the shared blockedDialog field to stop the dialog from
 * closing while Apply runs. Apply tries the new effect, repeatedly drops sockets that cannot
 * coexist with the rest, then restores the item. DeliverAndComplete snapshots the inventory and
 * the item, stores or drops the returned items, commits the socket removal, runs the completion,
 * and undoes everything if any step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Crafting;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// Returns rerolled shards and runes together through one inventory staging point.
[HarmonyPatch]
internal static class RerollShardstones
{
    private static readonly System.Func<ShardType, bool> AllowMatchingEffect =
        AccessTools.MethodDelegate<System.Func<ShardType, bool>>(
            AccessTools.Method(typeof(ShardSocketManager), "AllowMatchingItemEffect"));
    /// <summary>
    /// Open-instance delegate to Inventory.Changed. It fires one notification after delivery,
    /// because DeliverAndComplete mutes the inventory's callback while it works.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> NotifyInventory =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));

    /// Pauses the native roll so its cancel callback cannot close the replacement window.
    [HarmonyPatch(typeof(AugmentChoiceDialog), "Show")]
    [HarmonyPrefix]
    private static void Show(AugmentChoiceDialog __instance, ref Action<ItemDrop.ItemData, int, MagicItemEffect> onCompleteCallback)
    {
        // Cleared each time a dialog opens, so a block left by an earlier failed reroll does not
        // carry over.
        blockedDialog = null;
        Action<ItemDrop.ItemData, int, MagicItemEffect> complete = onCompleteCallback;
        AugmentChoiceDialog dialog = __instance;
        onCompleteCallback = (item, index, effect) =>
        {
            // Counted before Apply, because a successful delivery removes sockets. For example, 4
            // sockets before and 2 after reports 2.
            int previousSockets = item?.GetMagicItem()?.Sockets.Count ?? 0;
            blockedDialog = dialog;
            // On failure, blockedDialog still holds this dialog, so the close that follows the
            // choice is refused and the player can choose another effect. The native completion is
            // skipped.
            if (!Apply(item, index, effect, () => complete(item, index, effect))) return;
            blockedDialog = null;
            int returned = previousSockets - item.GetMagicItem().Sockets.Count;
            if (returned <= 0) return;
            // The inventory's own change callback was muted during delivery, so it is fired once
            // here.
            NotifyInventory(Player.m_localPlayer.GetInventory(), false, false);
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Returned incompatible runes and shardstones: " + returned + ".");
        };
    }

    private static AugmentChoiceDialog blockedDialog;

    [HarmonyPatch(typeof(AugmentChoiceDialog), "OnClose")]
    [HarmonyPrefix]
    private static bool Close(AugmentChoiceDialog __instance)
    {
        // A Harmony prefix that returns false skips the original OnClose, so only the blocked
        // dialog stays open. The block is used up by that one close, so the player can still
        // close the dialog afterwards.
        if (__instance != blockedDialog) return true;
        blockedDialog = null;
        return false;
    }

    private static readonly Action SaveSockets =
        AccessTools.MethodDelegate<Action>(AccessTools.Method(typeof(ShardUI), "SaveSockets"));

    /// <summary>
    /// Empty sockets, rune extraction sockets and sockets without an effect always pass, and an
    /// effect type with no definition always fails. Otherwise the effect's requirements are checked
    /// with the armor check skipped. A failed check still passes if it is a blacklist-tag failure
    /// naming the socket's own effect type and AllowMatchingEffect allows that shard type.
    /// </summary>
    internal static bool Compatible(ItemDrop.ItemData item, MagicItem magic, SocketedEffect socket)
    {
        if (socket == null || socket.ShardType == ShardType.RuneExtractionPower || socket.Effect == null) return true;
        if (!MagicItemEffectDefinitions.TryGet(socket.Effect.EffectType, out MagicItemEffectDefinition definition)) return false;
        return definition.Requirements.CheckRequirements(item, magic, out RequirementFailure failure, out string missing,
                   socket.Effect.EffectType, hasOrRequirement: false, skipDisabledChecks: false, skipArmorCheck: true,
                   isShardstone: false) ||
               failure == RequirementFailure.BlacklistTags && missing == socket.Effect.EffectType &&
               AllowMatchingEffect(socket.ShardType);
    }

    internal static void CloseOpenSockets(ItemDrop.ItemData item)
    {
        if (ShardUI.IsOpenFor(item)) ShardUI.Close();
    }

    /// Returns whether the open editor changed before the roll consumes its input.
    internal static bool SaveOpenSockets(ItemDrop.ItemData item)
    {
        if (!ShardUI.IsOpenFor(item)) return false;
        SaveSockets();
        return true;
    }

    /// Returns incompatible shards and runes through the same inventory overflow policy as extraction.
    internal static bool ReturnIncompatible(ItemDrop.ItemData item, int index, MagicItemEffect replacement)
    {
        // Runs the same trial and delivery with no completion, so the item's effect itself is
        // never changed on this path.
        return Apply(item, index, replacement, null);
    }

    private static bool Apply(ItemDrop.ItemData item, int index, MagicItemEffect replacement, Action complete)
    {
        Player player = Player.m_localPlayer;
        Inventory inventory = player?.GetInventory();
        MagicItem magic = item?.GetMagicItem();
        // Fails if the item has left the inventory or the index no longer names an effect, for
        // example index 3 on an item with 3 effects.
        if (inventory == null || !inventory.ContainsItem(item) || magic == null || replacement == null ||
            index < 0 || index >= magic.Effects.Count)
        {
            player?.Message(MessageHud.MessageType.Center, "The item is no longer available for this reroll.");
            return false;
        }

        MagicItemEffect original = magic.Effects[index];
        // An identical effect cannot change compatibility, so the native completion runs at once.
        if (original.EffectType == replacement.EffectType && original.EffectValue == replacement.EffectValue)
        { complete?.Invoke(); return true; }
        // Rejects a replacement type that AugmentEffects no longer offers for this slot, before
        // any state is touched.
        if (!AffixReplacements.AugmentEffects(item, magic, index, false, true, false, index).Any(definition => definition.Type == replacement.EffectType))
        { player.Message(MessageHud.MessageType.Center, "This effect is no longer available for this reroll."); return false; }
        CloseOpenSockets(item);
        // Read again after the editor closes, so the trial starts from the item as it stands after
        // that close.
        magic = item.GetMagicItem();
        original = magic.Effects[index];

        List<SocketedEffect> removed = [];
        List<ItemDrop.ItemData> returned = [];
        List<SocketedEffect> sockets = magic.Sockets;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        // The replacement is in place only for the trial. The finally block puts the original
        // back, so only the completion commits the new effect.
        magic.Effects[index] = replacement;
        try
        {
            Dictionary<SocketedEffect, ItemDrop.ItemData> occupants = [];
            foreach (SocketedEffect socket in sockets)
            {
                // Each occupant is rebuilt from a copy of its socket and effect, not from the
                // item's own socket objects.
                ItemDrop.ItemData occupant = ShardSocketManager.ReconstructShardItem(socket == null
                    ? null : new SocketedEffect(socket.Effect == null ? null
                        : RuneExtractionPower.CopyEffect(socket.Effect.EffectType, socket.Effect.EffectValue, socket.Effect),
                        socket.SourcePrefab, socket.SourceRarity) { ShardType = socket.ShardType, StackMultiplier = socket.StackMultiplier });
                if (occupant == null)
                {
                    player.Message(MessageHud.MessageType.Center, "This socket cannot be replaced. Choose another effect.");
                    return false;
                }
                SocketFavorites.RestoreReturned(item, sockets.IndexOf(socket), occupant);
                occupants.Add(socket, occupant);
            }

            // OrderBy is stable and puts rune extraction sockets first. Because the pass below
            // walks backwards, other sockets are tested and dropped before them.
            List<SocketedEffect> retained = sockets.OrderBy(socket => socket.ShardType != ShardType.RuneExtractionPower).ToList();
            bool removedAny;
            // Repeats until a full pass removes nothing, because dropping one socket can change
            // whether another still fits. Walking from the end keeps RemoveAt from shifting
            // entries not yet visited.
            do
            {
                removedAny = false;
                for (int i = retained.Count - 1; i >= 0; i--)
                {
                    SocketedEffect socket = retained[i];
                    magic.Sockets = retained.Where(other => !ReferenceEquals(other, socket)).ToList();
                    item.m_shared = shared;
                    // If the trial item lacks Indestructible but originally used durability,
                    // durability is switched on in a clone of the shared data. The check then sees
                    // that state, and the real shared data is left unchanged.
                    if (!shared.m_useDurability && !magic.HasEffect(MagicEffectType.Indestructible, true, false) &&
                        MagicItemEffects.Indestructible.OriginallyUsesDurability(item))
                    { item.m_shared = RestoreEffectAfterPreview.CloneShared(shared); item.m_shared.m_useDurability = true; }
                    if (!EnchantmentApplicability.KeepingOccupants(() =>
                            ShardSocketManager.CanCoexist(item, occupants[socket],
                                magic.Sockets.Select(other => occupants[other]), out _)))
                    {
                        retained.RemoveAt(i);
                        removedAny = true;
                    }
                }
            } while (removedAny);

            foreach (SocketedEffect socket in sockets.Where(socket => !retained.Contains(socket)))
            {
                removed.Add(socket);
                returned.Add(occupants[socket]);
            }
        }
        finally
        {
            // Runs on every return or exception, putting back the shared data, the original socket
            // list object and the original effect.
            item.m_shared = shared;
            magic.Sockets = sockets;
            magic.Effects[index] = original;
        }
        if (removed.Count == 0) { complete?.Invoke(); return true; }
        // Items that do not fit are dropped one unit in front of the player and one unit up.
        return DeliverAndComplete(item, magic, removed, returned, inventory, player.transform.position + player.transform.forward + Vector3.up, complete);
    }

    internal static bool Deliver(ItemDrop.ItemData item, MagicItem magic, List<SocketedEffect> removed,
        List<ItemDrop.ItemData> returned, Inventory inventory, Vector3? overflowPosition)
    {
        return DeliverAndComplete(item, magic, removed, returned, inventory, overflowPosition, null);
    }

    private static bool DeliverAndComplete(ItemDrop.ItemData item, MagicItem magic, List<SocketedEffect> removed,
        List<ItemDrop.ItemData> returned, Inventory inventory, Vector3? overflowPosition, Action complete)
    {
        // Snapshots everything delivery can change. For the inventory, that is each item with its
        // stack, a copy of its custom data and its cheated flag. For the item, that is each
        // socket's effect and multiplier, plus the effects, augment and temper indices and display
        // name.
        List<ItemDrop.ItemData> storedItems = inventory?.GetAllItems() ?? [];
        ItemDrop.ItemData[] stored = storedItems.ToArray();
        int[] stacks = stored.Select(stored => stored.m_stack).ToArray();
        Dictionary<string, string>[] data = stored.Select(stored => new Dictionary<string, string>(stored.m_customData)).ToArray();
        bool[] cheated = stored.Select(stored => stored.m_cheated).ToArray();
        SocketedEffect[] sockets = magic.Sockets.ToArray();
        MagicItemEffect[] effects = sockets.Select(socket => socket == null ? null : socket.Effect).ToArray();
        float[] multipliers = sockets.Select(socket => socket == null ? 1f : socket.StackMultiplier).ToArray();
        MagicItemEffect[] magicEffects = magic.Effects.ToArray();
        int[] augmentedIndices = magic.AugmentedEffectIndices.ToArray();
        int[] temperedIndices = magic.TemperedEffectIndices.ToArray();
        int augmentedIndex = magic.AugmentedEffectIndex; string displayName = magic.DisplayName;
        // The native change callback is cleared for the whole delivery and restored in the finally
        // block, whether or not delivery succeeds.
        Action nativeInventoryChanged = inventory == null ? null : GameFields.InventoryChanged(inventory);
        List<ItemDrop> overflow = [];
        bool delivered = false;
        if (inventory != null) GameFields.InventoryChanged(inventory) = null;
        try
        {
            foreach (ItemDrop.ItemData remainder in returned)
            {
                // An item that cannot be added is dropped at the overflow position. With no
                // position, delivery fails so the player can make room.
                if (inventory == null || !inventory.CanAddItem(remainder, 1) || !inventory.AddItem(remainder))
                {
                    if (overflowPosition == null) { Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Make room for the returned shardstones or choose another effect."); return false; }
                    ItemDrop dropped = ItemDrop.DropItem(remainder, 1, overflowPosition.Value, Quaternion.identity);
                    // Returning inside the try leaves delivered false, so the finally block rolls
                    // back every earlier add and drop.
                    if (dropped == null) return false;
                    overflow.Add(dropped);
                }
            }
            magic.Sockets.RemoveAll(removed.Contains);
            ShardSocketManager.RecomputeSocketValues(item, magic);
            SocketPositions.Retain(item, sockets, magic.Sockets);
            // Completion runs inside the try, so if it throws, the returns and the socket removal
            // are undone too.
            complete?.Invoke();
            delivered = true;
        }
        finally
        {
            if (!delivered)
            {
                // Rollback refills the item list from the snapshot and restores every saved field.
                // It then destroys items already dropped and fires one inventory change.
                storedItems.Clear(); storedItems.AddRange(stored);
                for (int i = 0; i < stored.Length; i++)
                { stored[i].m_stack = stacks[i]; stored[i].m_customData = data[i]; stored[i].m_cheated = cheated[i]; }
                magic.Sockets.Clear(); magic.Sockets.AddRange(sockets);
                magic.Effects.Clear(); magic.Effects.AddRange(magicEffects);
                magic.AugmentedEffectIndices.Clear(); magic.AugmentedEffectIndices.AddRange(augmentedIndices);
                magic.TemperedEffectIndices.Clear(); magic.TemperedEffectIndices.AddRange(temperedIndices);
                magic.AugmentedEffectIndex = augmentedIndex; magic.DisplayName = displayName;
                for (int i = 0; i < sockets.Length; i++) if (sockets[i] != null)
                { sockets[i].Effect = effects[i]; sockets[i].StackMultiplier = multipliers[i]; }
                foreach (ItemDrop drop in overflow) ZNetScene.instance.Destroy(drop.gameObject);
                if (inventory != null) NotifyInventory(inventory, false, false);
            }
            if (inventory != null) GameFields.InventoryChanged(inventory) = nativeInventoryChanged;
        }
        return true;
    }

    /// <summary>
    /// For callers of Deliver and ReturnIncompatible, which leave the inventory callback muted and
    /// do not notify on success.
    /// </summary>
    internal static void NotifyReturns(Inventory inventory)
    {
        if (inventory != null) NotifyInventory(inventory, false, false);
    }
}
