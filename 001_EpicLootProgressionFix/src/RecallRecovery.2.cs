/*
 * Tracks the local player's thrown recalling weapons from projectile setup, through the landed
 * drop, until the weapon is back in the inventory. Each tracked item carries an identity string in
 * its custom data. Sources maps the live projectile or drop object to that item, Reserved maps the
 * identity to its original cell, and Recovered holds per-character copies that Write encodes into
 * the character's custom data. Death, logout, save and object-destruction hooks call Take to copy
 * a lost item into Recovered, and Tick later puts stored copies back into the inventory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // Keeps thrown recalling weapons recoverable. When the projectile or its drop is
    // lost, a copy is stored in the character's custom data and returned to the
    // inventory, preferably into the cell it was thrown from.
    internal static class RecallRecovery
    {
        /// <summary>
        /// Custom data key on the character that holds the base64 list of stored copies.
        /// </summary>
        private const string StateKey = "valheim.epiclootprogressionfix.recall-recovery";
        /// <summary>
        /// Per-item identity; Identity and Contains compare this value, so deduplication and
        /// reservation lookups all depend on it.
        /// </summary>
        private const string ItemKey = "valheim.epiclootprogressionfix.recall-item";
        /// <summary>
        /// Original grid cell, stored as text in the form x,y and parsed back by PreferredCell.
        /// </summary>
        private const string CellKey = "valheim.epiclootprogressionfix.recall-cell";

        /// <summary>
        /// Bound once so that TrackDrop can persist a drop's changed item data.
        /// </summary>
        private static readonly Action<ItemDrop> SaveDrop = AccessTools.MethodDelegate<Action<ItemDrop>>(
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Save)));
        /// <summary>
        /// Keyed by the projectile or drop GameObject; an entry stays until Landed, Take or
        /// BeforeDestroy removes it.
        /// </summary>
        private static readonly Dictionary<GameObject, Source> Sources = new Dictionary<GameObject, Source>();
        /// <summary>
        /// Stored copies per player ID; Load creates the entry for a character.
        /// </summary>
        private static readonly Dictionary<long, List<ItemDrop.ItemData>> Recovered = new Dictionary<long, List<ItemDrop.ItemData>>();
        /// <summary>
        /// Identity to reserved cell; it is emptied on death and logout, and one entry is released
        /// when its item returns.
        /// </summary>
        private static readonly Dictionary<string, Vector2i> Reserved = new Dictionary<string, Vector2i>();
        /// <summary>
        /// Remembers which character Recovered was loaded for, so Load reads that character's
        /// custom data only once.
        /// </summary>
        private static Player loadedPlayer;
        /// <summary>
        /// Limits the no-room message to one showing until an item is added or another character
        /// loads.
        /// </summary>
        private static bool showedNoRoom;
        /// <summary>
        /// Set when the saved data fails to load; while it is set, Take, Capture and Write do
        /// nothing, so the stored string is never overwritten.
        /// </summary>
        internal static string Problem { get; private set; }

        private sealed class Source
        {
            internal Player Player;
            internal ItemDrop.ItemData Item;
        }

        /// <summary>
        /// The death prefix runs first so that recalling weapons leave the inventory before the
        /// game's own death handling, and the projectile postfix runs last so it sees the final
        /// spawn item.
        /// </summary>
        internal static void Initialize(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
                postfix: new HarmonyMethod(typeof(RecallRecovery), nameof(TrackProjectile)) { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnDeath)),
                prefix: new HarmonyMethod(typeof(RecallRecovery), nameof(BeforeDeath)) { priority = Priority.First });
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
                prefix: new HarmonyMethod(typeof(RecallRecovery), nameof(BeforeLogout)));
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Destroy)),
                prefix: new HarmonyMethod(typeof(RecallRecovery), nameof(BeforeDestroy)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Save)),
                prefix: new HarmonyMethod(typeof(RecallRecovery), nameof(BeforeSave)));
        }

        /// <summary>
        /// Clears all static state; because loadedPlayer becomes null, the next Load rereads the
        /// character's data.
        /// </summary>
        internal static void Forget()
        {
            Sources.Clear();
            Recovered.Clear();
            Reserved.Clear();
            loadedPlayer = null;
            Problem = null;
        }

        /// <summary>
        /// Requires the item to carry ItemKey, because the indexer has no fallback.
        /// </summary>
        private static string Identity(ItemDrop.ItemData item) => item.m_customData[ItemKey];

        /// <summary>
        /// Matches by identity rather than by reference, so a clone returned from storage counts as
        /// the same weapon.
        /// </summary>
        private static bool Contains(Inventory inventory, ItemDrop.ItemData item) =>
            inventory.GetAllItems().Any(other => other.m_customData.TryGetValue(ItemKey, out var id) && id == Identity(item));

        /// <summary>
        /// Only spawn items that carry the recall effect and belong to the local player are
        /// tracked.
        /// </summary>
        private static void TrackProjectile(Projectile __instance, Character owner)
        {
            var pending = __instance.m_spawnItem;
            if (owner != Player.m_localPlayer ||
                owner is not Player player ||
                pending == null ||
                !pending.HasMagicEffect(MagicEffectType.RecallWeapon, true))
                return;

            if (player.GetInventory().ContainsItem(pending))
            {
                // The weapon is still in the inventory: give it a fresh identity and
                // reserve its cell until it returns.
                if (pending.m_customData.TryGetValue(ItemKey, out var duplicate))
                    Reserved.Remove(duplicate);
                pending.m_customData[ItemKey] = Guid.NewGuid().ToString("N");
                // Stored as text so that the cell survives in custom data; a weapon in column 3,
                // row 0 writes 3,0.
                pending.m_customData[CellKey] = pending.m_gridPos.x.ToString() + "," + pending.m_gridPos.y.ToString();
                Reserved[Identity(pending)] = pending.m_gridPos;
            }
            else if (!pending.m_customData.ContainsKey(ItemKey))
            {
                // The weapon is no longer in the inventory: an existing identity is kept so that a
                // copy already stored is still recognized; otherwise a new one is assigned.
                pending.m_customData[ItemKey] = Guid.NewGuid().ToString("N");
            }

            // Tracked under the projectile object until Landed moves the tracking over to the
            // drop.
            Sources[__instance.gameObject] = new Source { Player = player, Item = pending };
        }

        /// <summary>
        /// Reservations apply only to the local player's own inventory, never to any other
        /// container.
        /// </summary>
        private static bool Local(Inventory inventory)
        {
            var player = Player.m_localPlayer;
            return inventory != null && player != null && player.GetInventory() == inventory;
        }

        /// <summary>
        /// True when a different item holds a reservation on this cell and the cell is still empty.
        /// Passing the returning item excludes its own reservation, so it can land in its own cell.
        /// Once something fills the cell, the reservation no longer blocks it.
        /// </summary>
        internal static bool Reserves(Inventory inventory, Vector2i cell, ItemDrop.ItemData item = null)
        {
            if (Reserved.Count == 0 || !Local(inventory)) return false;
            var own = item != null && item.m_customData.TryGetValue(ItemKey, out var id) ? id : null;
            return Reserved.Any(entry => entry.Value == cell && entry.Key != own) && inventory.GetItemAt(cell.x, cell.y) == null;
        }

        /// <summary>
        /// Counts distinct reserved empty cells that lie inside the first rows rows and within the
        /// width; two items reserving the same cell count once.
        /// </summary>
        internal static int ReservedFreeCells(Inventory inventory, int rows)
        {
            if (Reserved.Count == 0 || !Local(inventory)) return 0;
            return Reserved.Values.Distinct()
                .Count(cell => cell.y < rows && cell.x < inventory.GetWidth() && inventory.GetItemAt(cell.x, cell.y) == null);
        }

        /// <summary>
        /// Accepts the stored cell only if it is on the grid, empty and not reserved for a
        /// different item. Text such as 3 or a,b returns false and leaves the cell at (-1,-1).
        /// </summary>
        internal static bool PreferredCell(Inventory inventory, ItemDrop.ItemData item, out Vector2i cell)
        {
            cell = new Vector2i(-1, -1);
            if (item == null || !item.m_customData.TryGetValue(CellKey, out var text) || !Local(inventory))
                return false;
            var parts = text.Split(',');
            if (parts.Length != 2 || !int.TryParse(parts[0], out var x) || !int.TryParse(parts[1], out var y))
                return false;
            cell = new Vector2i(x, y);
            return x >= 0 && y >= 0 && x < inventory.GetWidth() && y < inventory.GetHeight() &&
                inventory.GetItemAt(x, y) == null && !Reserves(inventory, cell, item);
        }

        /// <summary>
        /// Removing CellKey stops later AddItem calls from steering the item to its old cell.
        /// </summary>
        internal static void Returned(Inventory inventory, ItemDrop.ItemData item)
        {
            if (!Local(inventory)) return;
            item.m_customData.Remove(CellKey);
            if (item.m_customData.TryGetValue(ItemKey, out var id))
                Reserved.Remove(id);
        }

        /// <summary>
        /// Moves tracking from the projectile to the drop it left.
        /// </summary>
        internal static void Landed(ItemDrop drop, Projectile projectile, Player player)
        {
            Sources.Remove(projectile.gameObject);
            projectile.m_spawnItem = null;
            TrackDrop(drop, player);
        }

        internal static void TrackDrop(ItemDrop drop, Player player)
        {
            if (player != Player.m_localPlayer)
                return;
            // A drop that already has an identity is not saved again.
            if (!drop.m_itemData.m_customData.ContainsKey(ItemKey))
            {
                drop.m_itemData.m_customData[ItemKey] = Guid.NewGuid().ToString("N");
                // The drop can be taken by another player before another Save runs; its
                // custom data reaches that player through Valheim's serialized drop.
                SaveDrop(drop);
            }

            // Tracked by the drop object so that BeforeDestroy can store the item when the drop is
            // destroyed.
            Sources[drop.gameObject] = new Source { Player = player, Item = drop.m_itemData };
        }

        /// <summary>
        /// Dying mode also pulls tracked weapons that are still in the inventory out of it;
        /// afterwards all reservations are dropped so no cell stays held.
        /// </summary>
        private static void BeforeDeath(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Capture(__instance, true);
            Reserved.Clear();
        }

        /// <summary>
        /// Before shutdown, anything still tracked is stored, and then the held cells are released.
        /// </summary>
        private static void BeforeLogout()
        {
            var player = Player.m_localPlayer;
            if (player) Capture(player);
            Reserved.Clear();
        }

        /// <summary>
        /// Only sources whose network view this client owns are taken. An item still in the
        /// inventory is skipped on save or logout, but on death it is unequipped and removed first,
        /// so Contains fails and Take stores it. ToArray is needed because Take removes entries
        /// from Sources during the loop.
        /// </summary>
        private static void Capture(Player player, bool dying = false)
        {
            Load(player);
            if (Problem != null) return;
            foreach (var entry in Sources.Where(entry => entry.Value.Player == player).ToArray())
            {
                // A destroyed Unity object compares as false, so a stale key yields no view.
                var view = entry.Key ? entry.Key.GetComponent<ZNetView>() : null;
                if (view && view.IsValid() && view.IsOwner())
                {
                    if (player.GetInventory().ContainsItem(entry.Value.Item))
                    {
                        if (!dying) continue;
                        player.UnequipItem(entry.Value.Item, false);
                        player.GetInventory().RemoveItem(entry.Value.Item);
                    }
                    Take(entry.Key, entry.Value.Item, player, true);
                }
            }
        }

        /// <summary>
        /// Calls Take with destroy set to false because the object is already being destroyed by
        /// this call; the entry is removed even when Take refuses it.
        /// </summary>
        private static void BeforeDestroy(GameObject go)
        {
            if (Sources.TryGetValue(go, out var source))
            {
                Take(go, source.Item, source.Player, false);
                Sources.Remove(go);
            }
        }

        /// <summary>
        /// Returns false without changing anything unless the player is the local one and this
        /// client owns the object. A copy is stored only when neither the inventory nor the stored
        /// list already has that identity, so repeated hooks for one weapon store it once.
        /// </summary>
        internal static bool Take(GameObject source, ItemDrop.ItemData item, Player player, bool destroy = true)
        {
            if (!source || !player || player.GetPlayerID() != Player.m_localPlayer?.GetPlayerID()) return false;
            var view = source.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return false;

            Load(player);
            if (Problem != null) return false;
            if (!item.m_customData.ContainsKey(ItemKey)) return false;
            var stored = Recovered[player.GetPlayerID()];
            if (!Contains(player.GetInventory(), item) && !stored.Any(other => Identity(other) == Identity(item)))
            {
                // The stored copy starts unequipped and holds no projectile reference.
                var copy = item.Clone();
                copy.m_equipped = false;
                copy.m_lastProjectile = null;
                stored.Add(copy);
                // Written at once so that the character's custom data already holds the copy when
                // the next save runs.
                Write(player);
            }
            Sources.Remove(source);
            var projectile = source.GetComponent<Projectile>();
            if (projectile) projectile.m_spawnItem = null;
            if (destroy) ZNetScene.instance.Destroy(source);
            return true;
        }

        /// <summary>
        /// Merges the stored list into Recovered, skipping identities that are already held. On any
        /// failure Problem is set, and the custom data string is left as it was.
        /// </summary>
        private static void Load(Player player)
        {
            if (loadedPlayer == player) return;
            loadedPlayer = player;
            showedNoRoom = false;
            Problem = null;
            var id = player.GetPlayerID();
            if (!Recovered.TryGetValue(id, out var recovered)) Recovered[id] = recovered = new List<ItemDrop.ItemData>();
            if (!player.m_customData.TryGetValue(StateKey, out var encoded)) return;
            try
            {
                var package = new ZPackage(Convert.FromBase64String(encoded));
                package.ReadInt();
                // Peeks at the count, then rewinds so that Inventory.Load reads the whole package
                // from the start.
                var count = package.ReadUShort();
                package.SetPos(0);
                // The grid is 8 columns by (count + 7) / 8 rows: 9 items need 2 rows, and 0 items
                // still get 1 row.
                var loaded = new Inventory("Recalling weapons", null, 8, Math.Max(1, (count + 7) / 8));
                loaded.Load(package);
                // A count mismatch or leftover bytes means the data is not one complete inventory,
                // so nothing is merged.
                if (loaded.NrOfItems() != count || package.GetPos() != package.Size())
                    throw new InvalidDataException("A saved recalling weapon could not be loaded.");
                foreach (var item in loaded.GetAllItems())
                    if (!recovered.Any(other => Identity(other) == Identity(item))) recovered.Add(item);
            }
            catch (Exception error)
            {
                Problem = "Recalling weapons: " + error.GetBaseException().Message;
                Debug.LogError(Problem + " The character's saved recovery data was left unchanged.");
            }
        }

        /// <summary>
        /// Encodes the list in the layout Load reads back: an int header, the count as a ushort,
        /// then each item. An empty list removes the key instead.
        /// </summary>
        private static void Write(Player player)
        {
            if (Problem != null || !Recovered.TryGetValue(player.GetPlayerID(), out var recovered)) return;
            if (recovered.Count == 0) { player.m_customData.Remove(StateKey); return; }
            var package = new ZPackage();
            package.Write(109);
            package.Write((ushort)recovered.Count);
            for (int i = 0; i < recovered.Count; ++i)
            {
                // Cloned so that setting grid positions does not change the stored item; index i
                // goes to column i % 8, row i / 8, so index 9 lands at (1,1) in the 8-wide grid
                // that Load builds.
                var item = recovered[i].Clone();
                item.m_gridPos = new Vector2i(i % 8, i / 8);
                item.Save(package);
            }
            player.m_customData[StateKey] = Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// Captures without removing carried items, then writes, so the saved custom data matches
        /// Recovered.
        /// </summary>
        private static void BeforeSave(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Capture(__instance, false);
            Load(__instance);
            Write(__instance);
        }

        /// <summary>
        /// Items without ItemKey always report false.
        /// </summary>
        internal static bool AlreadyCarried(Player player, ItemDrop.ItemData item)
            => item.m_customData.ContainsKey(ItemKey) && Contains(player.GetInventory(), item);

        /// <summary>
        /// First releases the reservations of items already back in the inventory, then tries to
        /// return stored copies. It waits while Problem is set, while the player is dead, or while
        /// the game awaits a respawn.
        /// </summary>
        internal static void Tick()
        {
            var player = Player.m_localPlayer;
            if (!player || player.GetPlayerID() == 0) return;
            if (Reserved.Count > 0)
                foreach (var item in player.GetInventory().GetAllItems().ToArray())
                    if (item.m_customData.TryGetValue(ItemKey, out var id) && Reserved.ContainsKey(id))
                        Returned(player.GetInventory(), item);
            Load(player);
            if (Problem != null || player.IsDead() || Game.instance == null || Game.instance.WaitingForRespawn()) return;
            var stored = Recovered[player.GetPlayerID()];
            foreach (var item in stored.ToArray())
            {
                // The weapon is already carried, so the stored copy is discarded rather than
                // duplicated.
                if (Contains(player.GetInventory(), item)) { stored.Remove(item); Write(player); continue; }
                // CanAddItem is patched to accept a free preferred cell, so this check also covers
                // the original cell.
                if (!player.GetInventory().CanAddItem(item))
                {
                    if (!showedNoRoom) { player.Message(MessageHud.MessageType.Center, "$msg_noroom"); showedNoRoom = true; }
                    continue;
                }
                // The patched AddItem tries the preferred cell first.
                if (!player.GetInventory().AddItem(item)) continue;
                stored.Remove(item); Write(player); showedNoRoom = false;
                // Re-equipping is handed to a coroutine in RecallPriority.
                player.StartCoroutine(RecallPriority.EquipReturnedWeapon(player, item));
            }
        }
    }
}
