/*
 * Lets the local player put shard stones or runes into the sockets of an equipment item that sits
 * in their own backpack, from clicks and drags in the sockets panel. Place does the work for every
 * path. It checks the panel with Open, validates the slot and the socket rules, takes one unit
 * from the source stack and puts one crystal into the slot. A replaced occupant goes back to the
 * backpack, and the edits are undone if it cannot fit. QuickSwap handles Ctrl-clicks when every
 * socket is full. The three Harmony prefixes pass each click through SocketClick.Fresh, then
 * either let the native SocketsUI handler run or replace it.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot.ShardStones;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class ShardstoneShortcuts
{
    /// <summary>
    /// Bound to Inventory's non-public Changed method, so the inventory raises its update after its
    /// item lists are edited directly below.
    /// </summary>
    private static readonly System.Action<Inventory, bool, bool> NotifyInventory =
        AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "Changed"));
    private static readonly System.Action<string> ShowMessage =
        AccessTools.MethodDelegate<System.Action<string>>(
            AccessTools.Method(typeof(SocketsUI), "ShowSocketMessage"));
    private static readonly AccessTools.FieldRef<InventoryGui, EffectList> MoveEffects =
        AccessTools.FieldRefAccess<InventoryGui, EffectList>("m_moveItemEffects");

    /// <summary>
    /// Every entry point calls this first, so later code can dereference SocketsUI.OpenInventory,
    /// OpenEquipment and the local player. It also requires the equipment to still be in the player
    /// inventory shown in the grid.
    /// </summary>
    internal static bool Open(InventoryGui gui) => gui != null && InventoryGui.IsVisible() &&
        SocketsUI.OpenInventory is not null && SocketsUI.OpenEquipment is not null &&
        Player.m_localPlayer != null && gui.m_playerGrid.GetInventory() ==
        Player.m_localPlayer.GetInventory() &&
        Player.m_localPlayer.GetInventory().ContainsItem(SocketsUI.OpenEquipment);

    /// <summary>
    /// Shards match by source prefab name, so two separate stacks of one stone type count as the
    /// same. A rune never matches, so a rune is never treated as already placed.
    /// </summary>
    private static bool SameStone(ItemDrop.ItemData left, ItemDrop.ItemData right) =>
        left is not null && right is not null && Shards.IsShard(left) && Shards.IsShard(right) &&
        ShardSocketManager.GetSourcePrefabName(left) == ShardSocketManager.GetSourcePrefabName(right);

    // Rechecks both socket contents and backpack ownership. The source stack decreases by exactly one,
    // then a single crystal is inserted into the socket.
    internal static bool Place(InventoryGui gui, ItemDrop.ItemData input, int slot, bool playEffect = true)
    {
        if (!Open(gui) || (!Shards.IsShard(input) && !RuneStacks.IsRune(input)))
        {
            return false;
        }

        Inventory socketsInventory = SocketsUI.OpenInventory;
        Inventory playerInventory = Player.m_localPlayer.GetInventory();
        // Sockets form a single row at y = 0, so a width of 3 allows slots 0 to 2.
        if (!playerInventory.ContainsItem(input) || input.m_stack < 1 ||
            slot < 0 || slot >= socketsInventory.GetWidth())
        {
            return false;
        }

        ItemDrop.ItemData occupant = socketsInventory.GetItemAt(slot, 0);
        // Dropping a stone onto the same kind already socketed reports success without consuming
        // anything.
        if (SameStone(input, occupant))
        {
            return true;
        }

        if (occupant is null)
        {
            if (!ShardSocketManager.CanSocket(SocketsUI.OpenEquipment, input, out string why))
            {
                ShowMessage(why);
                return false;
            }
        }
        else
        {
            // Any removal policy other than None means the occupant cannot come out, so the swap
            // is refused and the policy's description is shown.
            SocketRemoval fate = ShardSocketManager.GetRemovalPolicy(SocketsUI.OpenEquipment, occupant);
            if (fate != SocketRemoval.None)
            {
                ShowMessage(ShardSocketManager.DescribeRemovalPolicy(fate));
                return false;
            }

            // The occupant being replaced is left out of the coexistence check.
            if (!ShardSocketManager.CanCoexist(SocketsUI.OpenEquipment,
                input, socketsInventory.GetAllItems().Where(item => item != occupant), out string why))
            {
                ShowMessage(why);
                return false;
            }

            // A source stack above one keeps its cell, so the occupant needs free room elsewhere.
            // A last single stone frees its own cell, and that case is handled after the removal.
            if (input.m_stack > 1 && !playerInventory.CanAddItem(occupant, 1))
            {
                ShowMessage("$inventory_full");
                return false;
            }
        }

        // Only the clone enters the socket. The original item object stays in the backpack with
        // one fewer in its stack.
        ItemDrop.ItemData crystal = input.Clone();
        crystal.m_stack = 1;
        crystal.m_gridPos = new Vector2i(slot, 0);
        List<ItemDrop.ItemData> playerItems = playerInventory.GetAllItems();
        List<ItemDrop.ItemData> socketItems = socketsInventory.GetAllItems();
        // Recorded before any edit so a rollback can put the occupant back at its old list index
        // and grid position.
        int sourceIndex = playerItems.IndexOf(input);
        int occupantIndex = occupant is null ? -1 : socketItems.IndexOf(occupant);
        Vector2i occupantPosition = occupant?.m_gridPos ?? default;
        // The player inventory's change callback is held back while the lists are half-edited. The
        // finally restores it on every exit, including the early return.
        System.Action sourceChanged = GameFields.InventoryChanged(playerInventory);
        GameFields.InventoryChanged(playerInventory) = null;
        try
        {
            if (--input.m_stack == 0)
            {
                playerItems.Remove(input);
            }

            if (occupant is not null)
            {
                socketItems.Remove(occupant);
                bool occupantReachable = playerInventory.AddItem(occupant);
                // When the last source stone is gone, the occupant takes over its grid cell. If
                // AddItem found no room, the occupant is inserted at the source's old list index,
                // so a full backpack still completes the swap. For example, the last stone at
                // (4,2) is replaced by the occupant at (4,2).
                if (input.m_stack == 0 && (!occupantReachable || playerItems.Contains(occupant)))
                {
                    occupant.m_gridPos = input.m_gridPos;
                    if (!occupantReachable)
                    {
                        playerItems.Insert(sourceIndex, occupant);
                    }
                    occupantReachable = true;
                }

                // Reached only while the source stack is still above zero, so input is still in
                // the list. Adding the unit back and reinserting the occupant undoes every edit.
                if (!occupantReachable)
                {
                    input.m_stack += 1;
                    occupant.m_gridPos = occupantPosition;
                    socketItems.Insert(occupantIndex, occupant);
                    NotifyInventory(playerInventory, false, false);
                    ShowMessage("$inventory_full");
                    return false;
                }
            }

            socketItems.Add(crystal);
        }
        finally
        {
            GameFields.InventoryChanged(playerInventory) = sourceChanged;
        }
        // Sent after the callback is restored, so the player inventory's listener sees one final
        // change.
        NotifyInventory(socketsInventory, false, false);
        NotifyInventory(playerInventory, true, false);
        if (playEffect)
        {
            MoveEffects(gui).Create(gui.transform.position, Quaternion.identity);
        }

        return true;
    }

    // Empty sockets keep normal entry; when all are filled, the first differing shard is exchanged.
    internal static bool QuickSwap(InventoryGui gui, ItemDrop.ItemData input)
    {
        if (!Open(gui) || !Shards.IsShard(input))
        {
            return false;
        }

        Inventory sockets = SocketsUI.OpenInventory;
        // Any empty socket makes this return false, so the caller lets the native quick-socket
        // fill it.
        if (Enumerable.Range(0, sockets.GetWidth())
            .Any(slot => sockets.GetItemAt(slot, 0) is null))
        {
            return false;
        }
        // Scans left to right and replaces the first shard of a different kind. With sockets [A,
        // B, A] and input A, slot 1 is replaced. Runes are skipped, and all-matching sockets
        // return false.
        for (int slot = 0; slot < sockets.GetWidth(); ++slot)
        {
            ItemDrop.ItemData occupant = sockets.GetItemAt(slot, 0);
            if (occupant is not null && Shards.IsShard(occupant) && !SameStone(input, occupant))
            {
                return Place(gui, input, slot);
            }
        }
        return false;
    }
}

// Accepts a click only when it is pressed, and at most once per frame.
internal static class SocketClick
{
    /// <summary>
    /// Shared by all three prefixes, so one click triggers at most one socket action.
    /// </summary>
    private static int lastFrame = -1;

    internal static bool Fresh()
    {
        bool held = Input.GetKey(KeyCode.Mouse0) || ZInput.GetMouseButton(0);
        bool pressed = Input.GetKeyDown(KeyCode.Mouse0) || ZInput.GetMouseButtonDown(0);
        // Rejects a button held from an earlier frame. A call with the button neither held nor
        // pressed still passes.
        if (held && !pressed)
        {
            return false;
        }
        if (lastFrame == Time.frameCount)
        {
            return false;
        }
        lastFrame = Time.frameCount;
        return true;
    }
}

[HarmonyPatch(typeof(SocketsUI), nameof(SocketsUI.QuickSocket))]
internal static class ShardstoneQuickSwap
{
    /// <summary>
    /// The native QuickSocket is skipped when the click is stale, or when Control is held and
    /// QuickSwap succeeded. Otherwise it runs.
    /// </summary>
    private static bool Prefix(InventoryGui invGui, ItemDrop.ItemData item) =>
        SocketClick.Fresh() && (!(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) ||
            !ShardstoneShortcuts.QuickSwap(invGui, item));
}

[HarmonyPatch(typeof(SocketsUI), nameof(SocketsUI.QuickRemoveFromSocket))]
internal static class ShardstoneQuickRemoval
{
    private static bool Prefix() => SocketClick.Fresh();
}

[HarmonyPatch(typeof(SocketsUI), nameof(SocketsUI.SwapIntoSocket))]
internal static class ShardstoneDragSwap
{
    private static bool Prefix(Inventory source, ItemDrop.ItemData input, Vector2i pos,
        ItemDrop.ItemData occupant, ref bool __result)
    {
        InventoryGui gui = InventoryGui.instance;
        // Anything other than a shard dragged from the player's own inventory into the socket row
        // falls back to the native swap. So does a drag whose given occupant differs from what
        // actually sits at pos.
        if (!ShardstoneShortcuts.Open(gui) || source != Player.m_localPlayer.GetInventory() ||
            !Shards.IsShard(input) || pos.y != 0 || SocketsUI.OpenInventory.GetItemAt(pos.x, pos.y) != occupant)
        {
            return true;
        }

        // Place's answer becomes the native method's return value. The move effect is suppressed
        // on this path.
        __result = ShardstoneShortcuts.Place(gui, input, pos.x, false);
        return false;
    }
}
