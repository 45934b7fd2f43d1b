/*
 * Moves an item from an open shared chest into a chosen hotbar slot by sending a MultiUserChest
 * remove request through ChestWithdrawal, and keeps that transfer alive across saves, restarts and
 * death. Start picks a receiving cell, records a single static pending transfer in the player's
 * custom data, and sends only after a character checkpoint save succeeds; Recover resends every
 * two seconds until Receive handles the reply. Receive places the item, swapping it with the old
 * hotbar occupant when nothing changed meanwhile, or parks it in a serialized holding inventory
 * that Recover later empties into free bag cells. The AddItem prefix keeps the reserved bag cell
 * empty until then.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class ChestHotbarTransfer
    {
        /// <summary>
        /// Player custom data key whose value is a base64 ZPackage of items that could not be
        /// placed; while it exists, Start refuses new transfers.
        /// </summary>
        const string HeldKey = "valheim.epiclootprogressionfix.chest-hotbar-held";
        /// <summary>
        /// Player custom data key holding the JSON Saved record of the transfer in flight; it
        /// outlives the session so Recover can resume it.
        /// </summary>
        const string PendingKey = "valheim.epiclootprogressionfix.chest-hotbar-pending";
        static readonly AccessTools.FieldRef<InventoryGui, Container> OpenContainer =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        /// <summary>
        /// Delegate to Inventory's private Changed method, raised by hand after items are added
        /// straight to the item list.
        /// </summary>
        static readonly Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed"));
        /// <summary>
        /// Reflected MultiUserChest members; they stay null when that plugin is absent, and a null
        /// requestConstructor makes Start do nothing.
        /// </summary>
        static MethodInfo writeRequest, blockGet, slotBlocked;
        static ConstructorInfo requestConstructor;
        static PropertyInfo responseSuccess, responseAmount;
        static FieldInfo responseItem;
        /// <summary>
        /// The one transfer in flight; at most one exists at a time, and Busy reports it.
        /// </summary>
        static Pending pending;
        /// <summary>
        /// Local player last seen by Recover; when it changes, all per-player state is rebuilt.
        /// </summary>
        static Player activePlayer;
        /// <summary>
        /// Decoded copy of the HeldKey value, reloaded only when heldSerialized no longer matches
        /// the stored string.
        /// </summary>
        static Inventory heldInventory;
        static string heldSerialized;
        /// <summary>
        /// Set by Leaving at shutdown to stop sends and to ignore late replies and save callbacks.
        /// </summary>
        static bool leaving;
        /// <summary>
        /// Realtime moment before which Recover will not retry; each save or send attempt pushes it
        /// two seconds ahead.
        /// </summary>
        static float nextQuery;

        internal static bool Busy => pending != null;

        /// <summary>
        /// Live state of one transfer: Receiving is where the item first lands, Hotbar the target
        /// slot, Occupant what that slot held at start, and Expected a clone of the chest item used
        /// to match the reply.
        /// </summary>
        sealed class Pending
        {
            public Player Player;
            public Inventory Inventory;
            public Vector2i Receiving, Hotbar;
            public ItemDrop.ItemData Occupant, Expected;
            public ChestWithdrawal.Withdrawal Withdrawal;
            /// <summary>
            /// Exchange is cleared once the hotbar slot changes, the GUI closes or the game shuts
            /// down, and the item then goes to the bag instead of being swapped in. Saved marks a
            /// successful checkpoint; Saving blocks overlapping ones.
            /// </summary>
            public bool Exchange = true;
            public bool Saved, Saving;
        }
        /// <summary>
        /// JSON form of Pending; World and the withdrawal's Character limit resumption to the same
        /// world and character. Occupant and Exchange are not stored, so a resumed transfer never
        /// swaps.
        /// </summary>
        sealed class Saved
        {
            public ChestWithdrawal.Withdrawal Withdrawal;
            public long World;
            public int ReceivingX, ReceivingY, Hotbar;
        }

        /// <summary>
        /// Resolves MultiUserChest's request, response and block types by name; GetType with true
        /// throws if a type is missing, while a missing member leaves its field null. Receive is
        /// then subscribed to delivered withdrawals.
        /// </summary>
        internal static void Initialize()
        {
            if (!PluginIds.TryGet("com.maxsch.valheim.MultiUserChest", out BepInEx.PluginInfo plugin)) return;
            Assembly assembly = plugin.Instance.GetType().Assembly;
            Type requestType = assembly.GetType("MultiUserChest.RequestChestRemove", true);
            Type responseType = assembly.GetType("MultiUserChest.RequestChestRemoveResponse", true);
            Type blockType = assembly.GetType("MultiUserChest.InventoryBlock", true);
            requestConstructor = AccessTools.Constructor(requestType, new[]{typeof(Vector2i),
                typeof(Vector2i), typeof(int), typeof(ItemDrop.ItemData), typeof(Inventory),
                typeof(Inventory)});
            writeRequest = AccessTools.Method(requestType, "WriteToPackage");
            blockGet = AccessTools.Method(blockType, "Get");
            slotBlocked = AccessTools.Method(blockType, "IsSlotBlocked");
            responseSuccess = AccessTools.Property(responseType, "Success");
            responseAmount = AccessTools.Property(responseType, "Amount");
            responseItem = AccessTools.Field(responseType, "responseItem");
            ChestWithdrawal.Delivered += Receive;
        }

        /// <summary>
        /// The receiving cell counts as reserved only in bag rows (y &gt; 0) and only when
        /// RecallRecovery has not claimed it; a hotbar receiving cell is never reserved here.
        /// </summary>
        internal static bool Reserves(Inventory inventory, Vector2i cell) =>
            pending != null && pending.Inventory == inventory && pending.Receiving == cell &&
            cell.y > 0 && !RecallRecovery.Reserves(inventory, cell);

        /// <summary>
        /// Gives 1 when the reserved cell is still empty and its row index is below rows, so
        /// callers counting free space can subtract it; otherwise 0.
        /// </summary>
        internal static int ReservedFreeCells(Inventory inventory, int rows) =>
            pending != null && Reserves(inventory, pending.Receiving) &&
            pending.Receiving.y < rows && inventory.GetItemAt(pending.Receiving.x, pending.Receiving.y) == null ? 1 : 0;

        /// <summary>
        /// Runs on every change to the player inventory during a transfer; once the hotbar slot
        /// holds anything other than the original occupant, swapping stays off for that transfer.
        /// </summary>
        static void HotbarChanged()
        {
            if (pending != null && pending.Inventory.GetItemAt(pending.Hotbar.x, 0) != pending.Occupant)
                pending.Exchange = false;
        }

        /// <summary>
        /// Unhooks the change listener, drops the saved record and clears the pending slot so Start
        /// may run again.
        /// </summary>
        static void Finish(Pending operation)
        {
            operation.Inventory.m_onChanged -= HotbarChanged;
            operation.Player.m_customData.Remove(PendingKey);
            pending = null;
        }

        /// <summary>
        /// A cell is free when it is empty, unclaimed by RecallRecovery or by this transfer, and,
        /// with MultiUserChest loaded, not blocked by its InventoryBlock for this inventory.
        /// </summary>
        static bool Free(Inventory inventory, Vector2i cell) =>
            inventory.GetItemAt(cell.x, cell.y) == null && !RecallRecovery.Reserves(inventory, cell) &&
            !Reserves(inventory, cell) &&
            (blockGet == null || !(bool)slotBlocked.Invoke(blockGet.Invoke(null, new object[]{inventory}), new object[]{cell}));

        /// <summary>
        /// Scans bag rows from row 1 up to the visible row count (or the full height), left to
        /// right, and returns the first free cell; hotbar row 0 is never chosen. With width 8 and
        /// row 1 full, (0,2) comes next if free.
        /// </summary>
        static bool BagCell(Inventory inventory, out Vector2i cell)
        {
            int rows = EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight();
            for (int y = 1; y < rows; y++)
            for (int x = 0; x < inventory.GetWidth(); x++)
                if (Free(inventory, new Vector2i(x, y)))
                {
                    cell = new Vector2i(x, y);
                    return true;
                }
            cell = default;
            return false;
        }

        /// <summary>
        /// Bails out silently unless the container grid shows this container's inventory, the
        /// container is not a tombstone, and its network view is valid, has an owner and still
        /// holds the item.
        /// </summary>
        internal static void Start(InventoryGui gui, ItemDrop.ItemData item, int slot)
        {
            Player player = Player.m_localPlayer;
            Container container = OpenContainer(gui);
            if (requestConstructor == null || pending != null ||
                !container || container.GetComponent<TombStone>() || !gui.IsContainerOpen() ||
                !GameFields.ContainerGrid(gui).gameObject.activeInHierarchy ||
                GameFields.ContainerGrid(gui).GetInventory() != container.GetInventory()) return;
            ZNetView view = GameFields.ContainerView(container);
            if (!view || !view.IsValid() || !view.HasOwner() || !container.GetInventory().ContainsItem(item)) return;
            Inventory inventory = player.GetInventory();
            Vector2i hotbar = new Vector2i(slot, 0);
            // A transfer saved but not finished blocks new ones, even after a restart.
            if (player.m_customData.ContainsKey(PendingKey))
            {
                player.Message(MessageHud.MessageType.Center,
                    "A previous chest transfer is still waiting to finish.");
                return;
            }
            if (player.m_customData.ContainsKey(HeldKey))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return;
            }
            if (RecallRecovery.Reserves(inventory, hotbar)) return;
            ItemDrop.ItemData occupant = inventory.GetItemAt(slot, 0);
            // An empty hotbar slot receives the item directly; an occupied one sends it first to a
            // free bag cell, from which Receive swaps it in.
            Vector2i receiving = hotbar;
            if (occupant == null && !Free(inventory, hotbar)) return;
            if (occupant != null && !BagCell(inventory, out receiving))
            {
                player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                return;
            }

            Pending operation = new Pending{Player = player, Inventory = inventory,
                Receiving = receiving, Hotbar = hotbar, Occupant = occupant,
                Expected = item.Clone()};
            // Hooked before the request is built, so any hotbar change from here on clears
            // Exchange.
            pending = operation;
            inventory.m_onChanged += HotbarChanged;
            try
            {
                // Asks the chest to move the whole stack from its grid position to the receiving
                // cell of the player inventory.
                object request = requestConstructor.Invoke(new object[]{item.m_gridPos, receiving,
                    item.m_stack, null, container.GetInventory(), inventory});
                operation.Withdrawal = ChestWithdrawal.Create(view.GetZDO().m_uid, item,
                    (ZPackage)writeRequest.Invoke(request, null));
                // The record is written before the checkpoint save, so the saved character already
                // knows about the transfer it is about to send.
                SavePending(operation);
                SaveBeforeSending(operation);
            }
            catch
            {
                // Before a withdrawal exists nothing can be sent, so the transfer is undone; after
                // that it stays pending and Recover retries the save and send.
                if (operation.Withdrawal == null) { inventory.m_onChanged -= HotbarChanged; pending = null; }
                throw;
            }
        }

        static void SavePending(Pending operation)
        {
            operation.Player.m_customData[PendingKey] = JsonConvert.SerializeObject(new Saved{
                Withdrawal = operation.Withdrawal, World = ZNet.instance.GetWorldUID(),
                ReceivingX = operation.Receiving.x, ReceivingY = operation.Receiving.y,
                Hotbar = operation.Hotbar.x});
        }

        /// <summary>
        /// Sends only after a checkpoint save succeeds; on failure Saved stays false and Recover
        /// calls this again once nextQuery passes. The callback does nothing if the transfer was
        /// replaced or the game is leaving.
        /// </summary>
        static void SaveBeforeSending(Pending operation)
        {
            if (operation.Saving) return;
            operation.Saving = true;
            nextQuery = Time.realtimeSinceStartup + 2f;
            CharacterCheckpoints.SaveBeforeAction(success =>
            {
                operation.Saving = false;
                if (pending != operation || leaving) return;
                operation.Saved = success;
                if (success) ChestWithdrawal.Send(operation.Withdrawal);
            });
        }

        /// <summary>
        /// Acts only on the reply to the pending withdrawal, for the same local player and not
        /// during shutdown. A refusal just ends the transfer and saves the profile.
        /// </summary>
        static void Receive(string id, object response)
        {
            if (pending?.Withdrawal.Id != id || leaving || !Player.m_localPlayer ||
                pending.Player != Player.m_localPlayer) return;
            Pending operation = pending;
            if (!(bool)responseSuccess.GetValue(response)) { Finish(operation); Game.instance.SavePlayerProfile(false, false); return; }
            ItemDrop.ItemData item = (ItemDrop.ItemData)responseItem.GetValue(response);
            int amount = (int)responseAmount.GetValue(response);
            if (item == null || amount <= 0) throw new InvalidOperationException("A confirmed chest withdrawal returned no item.");
            // The clone carries the confirmed amount, which may differ from the requested stack.
            item = item.Clone();
            item.m_stack = amount;
            Player player = operation.Player;
            Inventory inventory = player.GetInventory();
            Vector2i receiving = operation.Receiving;
            bool returned = ChestWithdrawal.SameItem(operation.Expected, item);
            // A swap needs the returned item to match Expected, Exchange still set, the same
            // inventory object and the hotbar slot unchanged since Start.
            bool exchange = returned && operation.Exchange &&
                ReferenceEquals(inventory, operation.Inventory) &&
                inventory.GetItemAt(operation.Hotbar.x, 0) == operation.Occupant;
            bool dead = player.IsDead();
            // Falls back to a bag cell when the item differs, the inventory was replaced, the
            // receiving cell is taken or claimed, or a direct hotbar landing lost its swap; with
            // no free cell, or a dead player, the item is held.
            if (!dead)
            {
                if (!returned || !ReferenceEquals(inventory, operation.Inventory) ||
                    inventory.GetItemAt(receiving.x, receiving.y) != null ||
                    RecallRecovery.Reserves(inventory, receiving) ||
                    (!exchange && receiving == operation.Hotbar))
                {
                    exchange = false;
                    dead = !BagCell(inventory, out receiving);
                }
            }
            if (dead) Hold(player, item);
            else
            {
                item.m_gridPos = receiving;
                // Added to the raw list so the AddItem prefix cannot reject the reserved cell. For
                // a swap with slot 3 holding a sword and receiving (0,1), the new item ends at
                // (3,0) and the sword at (0,1).
                inventory.GetAllItems().Add(item);
                if (exchange && operation.Occupant != null)
                {
                    operation.Occupant.m_gridPos = receiving;
                    item.m_gridPos = operation.Hotbar;
                }
            }
            // Finish runs first so the reservation is gone and HotbarChanged is unhooked before
            // Changed fires; the profile is saved even if Changed throws.
            Finish(operation);
            try { if (!dead) Changed(inventory, false, false); }
            finally { Game.instance.SavePlayerProfile(false, false); }
        }

        /// <summary>
        /// Appends the item to the held inventory decoded from HeldKey, using the current item
        /// count as its row so positions stay distinct in the 1x1 inventory.
        /// </summary>
        static void Hold(Player player, ItemDrop.ItemData item)
        {
            Inventory held = new Inventory("Chest transfers", null, 1, 1);
            if (player.m_customData.TryGetValue(HeldKey, out string serialized))
                held.Load(new ZPackage(Convert.FromBase64String(serialized)));
            item.m_gridPos = new Vector2i(0, held.NrOfItems());
            held.GetAllItems().Add(item);
            WriteHeld(player, held);
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
        }
        /// <summary>
        /// Removing the key once nothing is held lifts Start's block.
        /// </summary>
        static void WriteHeld(Player player, Inventory held)
        {
            if (held.NrOfItems() == 0) player.m_customData.Remove(HeldKey);
            else
            {
                ZPackage package = new ZPackage();
                held.Save(package);
                player.m_customData[HeldKey] = Convert.ToBase64String(package.GetArray());
            }
        }

        /// <summary>
        /// Runs each frame for the local player. On a player change it drops the old transfer and
        /// restores a saved one only when world and character match, with Exchange off and Saved
        /// true so it resends without a new checkpoint.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Update"), HarmonyPostfix]
        static void Recover(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            if (activePlayer != __instance)
            {
                if (pending != null) pending.Inventory.m_onChanged -= HotbarChanged;
                activePlayer = __instance;
                pending = null;
                leaving = false;
                heldInventory = null;
                heldSerialized = null;
                if (__instance.m_customData.TryGetValue(PendingKey, out string serializedPending))
                {
                    Saved saved = JsonConvert.DeserializeObject<Saved>(serializedPending);
                    if (saved.World == ZNet.instance.GetWorldUID() &&
                        saved.Withdrawal.Character == __instance.GetPlayerID())
                    {
                        Inventory expected = new Inventory("Chest transfer", null, 1, 1);
                        expected.Load(new ZPackage(Convert.FromBase64String(saved.Withdrawal.Expected)));
                        pending = new Pending{Player = __instance, Inventory = __instance.GetInventory(),
                            Withdrawal = saved.Withdrawal, Receiving = new Vector2i(saved.ReceivingX, saved.ReceivingY),
                            Hotbar = new Vector2i(saved.Hotbar, 0), Expected = expected.GetItemAt(0, 0),
                            Exchange = false, Saved = true};
                    }
                }
            }
            if (pending != null && !leaving && Time.realtimeSinceStartup >= nextQuery)
            {
                nextQuery = Time.realtimeSinceStartup + 2f;
                if (!pending.Saved) SaveBeforeSending(pending);
                else ChestWithdrawal.Send(pending.Withdrawal);
            }
            if (__instance.IsDead()) return;
            if (!__instance.m_customData.TryGetValue(HeldKey, out string serialized))
            {
                heldInventory = null;
                heldSerialized = null;
                return;
            }
            if (heldInventory == null || heldSerialized != serialized)
            {
                heldInventory = new Inventory("Chest transfers", null, 1, 1);
                heldInventory.Load(new ZPackage(Convert.FromBase64String(serialized)));
                heldSerialized = serialized;
            }
            Inventory inventory = __instance.GetInventory();
            // Iterates a copy because items are removed inside, and stops at the first item with
            // no free cell. HeldKey is rewritten before each item enters the inventory, and
            // heldSerialized follows it so the cache is not reloaded next frame.
            foreach (ItemDrop.ItemData loaded in heldInventory.GetAllItems().ToArray())
            {
                if (!BagCell(inventory, out Vector2i receiving)) break;
                heldInventory.GetAllItems().Remove(loaded);
                WriteHeld(__instance, heldInventory);
                heldSerialized = __instance.m_customData.TryGetValue(HeldKey, out string held) ? held : null;
                loaded.m_gridPos = receiving;
                inventory.GetAllItems().Add(loaded);
                Changed(inventory, false, false);
            }
        }

        /// <summary>
        /// Closing the inventory GUI cancels any swap, so the item goes to a bag cell.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Hide"), HarmonyPostfix]
        static void Closed() { if (pending != null) pending.Exchange = false; }
        [HarmonyPatch(typeof(Game), "Shutdown"), HarmonyPrefix]
        static void Leaving()
        {
            if (pending == null) return;
            pending.Exchange = false;
            SavePending(pending);
            leaving = true;
            pending.Inventory.m_onChanged -= HotbarChanged;
        }
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i)), HarmonyPrefix]
        static bool KeepReceivingCell(Inventory __instance, Vector2i pos, ref bool __result)
        {
            if (!Reserves(__instance, pos)) return true;
            __result = false;
            return false;
        }
    }
}
