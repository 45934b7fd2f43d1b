/*
 * Tracks every recall-enchanted weapon the local player throws, first through its projectile and
 * later through the drop it lands as, and tags each one with a random identity in its custom data.
 * While a thrown weapon is away, its old inventory cell and its weight stay reserved. The
 * RecallSlots patches make empty-slot counts, placement, capacity checks and automatic pickup
 * respect those reservations. On death, logout or save, or when the tracked object is destroyed,
 * Take copies the weapon into a per-player recovery list, which is serialized into the player's
 * custom data. Tick then puts listed weapons back into the inventory as room allows, and releases
 * each reservation once its weapon is carried again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using EpicLoot;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
    internal static class RecallRecovery
    {
        /// <summary>
        /// Player custom-data key holding the Base64 text of a ZPackage with every weapon awaiting
        /// return; Load reads it, and Write replaces or removes it.
        /// </summary>
        internal const string StateKey = "valheim.epiclootprogressionfix.recall-recovery";
        /// <summary>
        /// Item custom-data key for a 32-digit hex GUID; every lookup below matches weapons by this
        /// value rather than by reference, because recovered items are clones.
        /// </summary>
        private const string ItemKey = "valheim.epiclootprogressionfix.recall-item";
        /// <summary>
        /// Item custom-data key for the "x,y" cell the weapon was thrown from, which PreferredCell
        /// parses back.
        /// </summary>
        private const string CellKey = "valheim.epiclootprogressionfix.recall-cell";
        /// <summary>
        /// Live projectiles and drops still carrying a tracked weapon, keyed by their game object;
        /// destroyed objects test false, so Outstanding ignores them.
        /// </summary>
        private static readonly Dictionary<GameObject, Source> Sources =
            new Dictionary<GameObject, Source>();
        /// <summary>
        /// Weapons awaiting return, per player ID; Load always creates the entry before anything
        /// indexes it.
        /// </summary>
        private static readonly Dictionary<long, List<ItemDrop.ItemData>> Recovered =
            new Dictionary<long, List<ItemDrop.ItemData>>();
        /// <summary>
        /// Cells held empty for weapons in flight, keyed by identity; several entries may share one
        /// cell.
        /// </summary>
        private static readonly Dictionary<string, (Vector2i Cell, ItemDrop.ItemData Item)> Reserved =
            new Dictionary<string, (Vector2i Cell, ItemDrop.ItemData Item)>();
        /// <summary>
        /// Bound once as a delegate, so TrackDrop can store a newly added identity on the drop.
        /// </summary>
        private static readonly Action<ItemDrop> SaveDrop =
            AccessTools.MethodDelegate<Action<ItemDrop>>(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Save)));
        /// <summary>
        /// Highest item version the game defines, written as the header that Inventory.Load reads
        /// back inside Load.
        /// </summary>
        private static readonly int ItemVersion = ((Version.Item[])Enum.GetValues(typeof(Version.Item)))
            .Cast<int>().Max();
        /// <summary>
        /// Player whose saved state Load last read; Load does nothing while the same player stays
        /// current, so Forget must reset this.
        /// </summary>
        private static Player loadedPlayer;
        /// <summary>
        /// Limits the no-room message in Tick to once, until an item gets placed or another player
        /// loads.
        /// </summary>
        private static bool showedNoRoom;
        /// <summary>
        /// Set when saved data cannot be read; while it is set, Capture, Take, Write and Tick all
        /// stop, so the unreadable text in the player's data is never overwritten.
        /// </summary>
        internal static string Problem { get; private set; }

        private sealed class Source
        {
            internal Player Player;
            internal ItemDrop.ItemData Item;
        }

        /// <summary>
        /// The death prefix gets priority 800, so it runs before prefixes at the default priority
        /// and Capture can take weapons out of the inventory first; the projectile postfix runs
        /// after all other postfixes.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.Setup)),
                postfix: new HarmonyMethod(typeof(RecallRecovery), nameof(TrackProjectile)) { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.OnDeath)),
                prefix: new HarmonyMethod(typeof(RecallRecovery), nameof(BeforeDeath)) { priority = 800 });
            harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.Shutdown)),
                prefix: new HarmonyMethod(typeof(RecallRecovery), nameof(BeforeLogout)));
            harmony.Patch(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.Destroy)),
                prefix: new HarmonyMethod(typeof(RecallRecovery), nameof(BeforeDestroy)));
            harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Save)),
                prefix: new HarmonyMethod(typeof(RecallRecovery), nameof(BeforeSave)));
        }

        /// <summary>
        /// Drops all tracking and cached state; the next Load rereads the player's saved data.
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
        /// True while the player still has a live projectile or drop carrying a tracked weapon.
        /// </summary>
        internal static bool Outstanding(Player player)
        {
            return Sources.Any(entry => entry.Key && entry.Value.Player == player);
        }

        /// <summary>
        /// The indexer throws if the item has no identity, so callers check ItemKey first or pass
        /// only tracked items.
        /// </summary>
        private static string Identity(ItemDrop.ItemData item)
        {
            return item.m_customData[ItemKey];
        }

        /// <summary>
        /// Matches by identity, so a returned clone counts as the same weapon as the one that was
        /// thrown.
        /// </summary>
        private static bool Contains(Inventory inventory, ItemDrop.ItemData item)
        {
            return inventory.GetAllItems().Any(other =>
                other.m_customData.TryGetValue(ItemKey, out string id) && id == Identity(item));
        }

        /// <summary>
        /// Harmony postfix on Projectile.Setup that registers the local player's throws of weapons
        /// with the recall effect.
        /// </summary>
        private static void TrackProjectile(Projectile __instance, Character owner)
        {
            ItemDrop.ItemData item = __instance.m_spawnItem;
            if (owner != Player.m_localPlayer || !(owner is Player player) ||
                item == null || !item.HasMagicEffect(MagicEffectType.RecallWeapon))
                return;
            // A weapon still in the inventory is thrown from a cell: it gets a fresh identity, and
            // its current cell is reserved in place of any reservation left by an earlier throw of
            // the same item.
            if (player.GetInventory().ContainsItem(item))
            {
                if (item.m_customData.TryGetValue(ItemKey, out string previous))
                    Reserved.Remove(previous);
                item.m_customData[ItemKey] = Guid.NewGuid().ToString("N");
                item.m_customData[CellKey] = item.m_gridPos.x + "," + item.m_gridPos.y;
                Reserved[Identity(item)] = (item.m_gridPos, item);
            }
            else if (!item.m_customData.ContainsKey(ItemKey))
                item.m_customData[ItemKey] = Guid.NewGuid().ToString("N");
            // Registered in both cases, so a later destroy, death, logout or save can recover the
            // weapon from this projectile.
            Sources[__instance.gameObject] = new Source { Player = player, Item = item };
        }

        /// <summary>
        /// Reservations only ever apply to the local player's own inventory.
        /// </summary>
        private static bool Local(Inventory inventory)
        {
            Player local = Player.m_localPlayer;
            return inventory != null && local != null && local.GetInventory() == inventory;
        }

        /// <summary>
        /// True when the cell is empty and reserved for a weapon other than the given item, so a
        /// weapon can always re-enter its own cell. Example: weapon A reserves (2,0); Reserves(inv,
        /// (2,0), A) is false, while any other item, or none, gets true until A returns.
        /// </summary>
        internal static bool Reserves(Inventory inventory, Vector2i cell, ItemDrop.ItemData item = null)
        {
            if (Reserved.Count == 0 || !Local(inventory)) return false;
            string own = item != null && item.m_customData.TryGetValue(ItemKey, out string id)
                ? id : null;
            return Reserved.Any(entry => entry.Value.Cell == cell && entry.Key != own) &&
                inventory.GetItemAt(cell.x, cell.y) == null;
        }

        /// <summary>
        /// Counts distinct empty reserved cells inside the first rows rows and the inventory width;
        /// two weapons thrown from the same cell count once, and a reserved cell that is already
        /// filled counts zero.
        /// </summary>
        internal static int ReservedFreeCells(Inventory inventory, int rows)
        {
            return Reserved.Count == 0 || !Local(inventory) ? 0
                : Reserved.Values.Select(entry => entry.Cell).Distinct()
                    .Count(cell => cell.y < rows && cell.x < inventory.GetWidth() &&
                        inventory.GetItemAt(cell.x, cell.y) == null);
        }

        /// <summary>
        /// Weight of every reserved weapon except the item itself; unlike the cell checks, this
        /// does not test which inventory is involved.
        /// </summary>
        internal static float ReservedWeight(ItemDrop.ItemData item)
        {
            if (Reserved.Count == 0) return 0f;
            string own = item.m_customData.TryGetValue(ItemKey, out string id) ? id : null;
            return Reserved.Where(entry => entry.Key != own).Sum(entry => entry.Value.Item.GetWeight());
        }

        /// <summary>
        /// True only when the saved cell parses, lies inside this inventory, is empty and is not
        /// reserved for another weapon; cell keeps the parsed value even when the result is false.
        /// Example: "3,1" in an 8-wide inventory with (3,1) empty gives true and (3,1).
        /// </summary>
        internal static bool PreferredCell(Inventory inventory, ItemDrop.ItemData item, out Vector2i cell)
        {
            cell = new Vector2i(-1, -1);
            if (item == null || !item.m_customData.TryGetValue(CellKey, out string raw) ||
                !Local(inventory)) return false;
            string[] parts = raw.Split(',');
            if (parts.Length != 2 || !int.TryParse(parts[0], out int x) ||
                !int.TryParse(parts[1], out int y)) return false;
            cell = new Vector2i(x, y);
            return x >= 0 && y >= 0 && x < inventory.GetWidth() && y < inventory.GetHeight() &&
                inventory.GetItemAt(x, y) == null && !Reserves(inventory, cell, item);
        }

        /// <summary>
        /// Once a weapon is back in the local inventory, forgetting its saved cell and its
        /// reservation frees that cell and weight for other items.
        /// </summary>
        internal static void Returned(Inventory inventory, ItemDrop.ItemData item)
        {
            if (!Local(inventory)) return;
            item.m_customData.Remove(CellKey);
            if (item.m_customData.TryGetValue(ItemKey, out string id)) Reserved.Remove(id);
        }

        /// <summary>
        /// The projectile stops being tracked and loses its spawn item, so from here the weapon is
        /// followed only through the drop.
        /// </summary>
        internal static void Landed(ItemDrop drop, Projectile projectile, Player player)
        {
            Sources.Remove(projectile.gameObject);
            projectile.m_spawnItem = null;
            TrackDrop(drop, player);
        }

        /// <summary>
        /// Gives an untracked drop an identity and saves it onto the drop before registering the
        /// drop for recovery.
        /// </summary>
        internal static void TrackDrop(ItemDrop drop, Player player)
        {
            if (player != Player.m_localPlayer) return;
            if (!drop.m_itemData.m_customData.ContainsKey(ItemKey))
            {
                drop.m_itemData.m_customData[ItemKey] = Guid.NewGuid().ToString("N");
                SaveDrop(drop);
            }
            Sources[drop.gameObject] = new Source { Player = player, Item = drop.m_itemData };
        }

        /// <summary>
        /// Harmony prefix on Player.OnDeath: tracked weapons, carried ones included, move to the
        /// recovery list, and every reservation is dropped.
        /// </summary>
        private static void BeforeDeath(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Capture(__instance, true);
            Reserved.Clear();
        }

        /// <summary>
        /// Harmony prefix on Game.Shutdown: weapons still away are recorded before leaving, and all
        /// reservations end.
        /// </summary>
        private static void BeforeLogout()
        {
            Player player = Player.m_localPlayer;
            if (player) Capture(player);
            Reserved.Clear();
        }

        /// <summary>
        /// Moves each tracked weapon of the player whose object this client owns into the recovery
        /// list; ToArray is needed because Take removes entries from Sources during the loop.
        /// Outside death, a weapon still in the inventory is left alone. When dying, it is
        /// unequipped and removed first, so Take, whose inventory check would otherwise skip it,
        /// records it.
        /// </summary>
        private static void Capture(Player player, bool dying = false)
        {
            Load(player);
            if (Problem != null) return;
            foreach (KeyValuePair<GameObject, Source> entry in Sources
                .Where(source => source.Value.Player == player).ToArray())
            {
                ZNetView view = entry.Key ? entry.Key.GetComponent<ZNetView>() : null;
                if (!view || !view.IsValid() || !view.IsOwner()) continue;
                if (player.GetInventory().ContainsItem(entry.Value.Item))
                {
                    if (!dying) continue;
                    player.UnequipItem(entry.Value.Item);
                    player.GetInventory().RemoveItem(entry.Value.Item);
                }
                Take(entry.Key, entry.Value.Item, player);
            }
        }

        /// <summary>
        /// Harmony prefix on ZNetScene.Destroy: a tracked object destroyed by any path still hands
        /// its weapon to Take, with destroy false because the object is already being destroyed.
        /// </summary>
        private static void BeforeDestroy(GameObject go)
        {
            if (!Sources.TryGetValue(go, out Source source)) return;
            Take(go, source.Item, source.Player, false);
            // Removed even when Take refused, for example when another client owns the object, so
            // Sources never keeps a destroyed key.
            Sources.Remove(go);
        }

        /// <summary>
        /// Records the weapon for return, then untracks and optionally destroys its carrier.
        /// Returns false without change when the object is gone, the player is not the local one,
        /// this client does not own the object, saved data is unreadable or the item has no
        /// identity.
        /// </summary>
        internal static bool Take(GameObject source, ItemDrop.ItemData item, Player player, bool destroy = true)
        {
            if (!source || !player || player.GetPlayerID() != Player.m_localPlayer?.GetPlayerID())
                return false;
            ZNetView view = source.GetComponent<ZNetView>();
            if (!view || !view.IsValid() || !view.IsOwner()) return false;
            Load(player);
            if (Problem != null || !item.m_customData.ContainsKey(ItemKey)) return false;
            List<ItemDrop.ItemData> list = Recovered[player.GetPlayerID()];
            // A weapon already carried or already listed is not added again, but its object is
            // still untracked and destroyed, so the weapon ends up in one place only.
            if (!Contains(player.GetInventory(), item) &&
                !list.Any(other => Identity(other) == Identity(item)))
            {
                // The stored clone is unequipped and has no last projectile, so the listed item
                // does not point at the object being destroyed or count as equipped.
                ItemDrop.ItemData copy = item.Clone();
                copy.m_equipped = false;
                copy.m_lastProjectile = null;
                list.Add(copy);
                // Written at once, so the player's custom data holds the weapon even if a save
                // comes before Tick returns it.
                Write(player);
            }
            Sources.Remove(source);
            Projectile projectile = source.GetComponent<Projectile>();
            if (projectile) projectile.m_spawnItem = null;
            if (destroy) ZNetScene.instance.Destroy(source);
            return true;
        }

        /// <summary>
        /// Reads the player's saved recovery data once per player change, and merges it by identity
        /// into the in-memory list so weapons already recorded this session are not doubled.
        /// </summary>
        private static void Load(Player player)
        {
            if (loadedPlayer == player) return;
            loadedPlayer = player;
            showedNoRoom = false;
            Problem = null;
            long id = player.GetPlayerID();
            if (!Recovered.TryGetValue(id, out List<ItemDrop.ItemData> list))
                Recovered[id] = list = new List<ItemDrop.ItemData>();
            if (!player.m_customData.TryGetValue(StateKey, out string raw)) return;
            try
            {
                // The header is peeked for the item count and the position rewound, because
                // Inventory.Load reads the whole package, header included.
                ZPackage package = new ZPackage(Convert.FromBase64String(raw));
                package.ReadInt();
                int count = package.ReadUShort();
                package.SetPos(0);
                // The holding inventory is 8 wide with enough rows for count items, at least one:
                // count 9 gives (9+7)/8 = 2 rows, which matches the positions Write assigns.
                Inventory storage = new Inventory("Recalling weapons", null, 8, Math.Max(1, (count + 7) / 8));
                storage.Load(package);
                // A wrong item count or leftover bytes are treated as corrupt data instead of
                // loading part of it.
                if (storage.NrOfItems() != count || package.GetPos() != package.Size())
                    throw new InvalidDataException("A saved recalling weapon could not be loaded.");
                foreach (ItemDrop.ItemData item in storage.GetAllItems())
                    if (!list.Any(other => Identity(other) == Identity(item))) list.Add(item);
            }
            catch (Exception error)
            {
                // Problem stays set until Forget runs or another player loads, so the stored text
                // is kept as it was.
                Problem = "Recalling weapons: " + error.GetBaseException().Message;
                UnityEngine.Debug.LogError(Problem + " The character's saved recovery data was left unchanged.");
            }
        }

        /// <summary>
        /// Serializes the whole list in the layout Inventory.Load expects: version, ushort count,
        /// then each item.
        /// </summary>
        private static void Write(Player player)
        {
            if (Problem != null || !Recovered.TryGetValue(player.GetPlayerID(),
                out List<ItemDrop.ItemData> list)) return;
            // An empty list removes the key instead of saving an empty package.
            if (list.Count == 0)
            {
                player.m_customData.Remove(StateKey);
                return;
            }
            ZPackage package = new ZPackage();
            package.Write(ItemVersion);
            package.Write((ushort)list.Count);
            for (int index = 0; index < list.Count; index++)
            {
                // Positions are set on clones, so the listed items keep their own m_gridPos; item
                // 10 goes to (2,1) in the 8-wide layout that Load rebuilds.
                ItemDrop.ItemData item = list[index].Clone();
                item.m_gridPos = new Vector2i(index % 8, index / 8);
                item.Save(package);
            }
            player.m_customData[StateKey] = Convert.ToBase64String(package.GetArray());
        }

        /// <summary>
        /// Harmony prefix on Player.Save: before the character is written, every owned tracked
        /// object whose weapon is not carried is recorded and destroyed, and the list goes into
        /// custom data so the save includes it.
        /// </summary>
        private static void BeforeSave(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            Capture(__instance);
            Load(__instance);
            Write(__instance);
        }

        /// <summary>
        /// True when a copy of this tracked weapon, matched by identity, is already in the player's
        /// inventory.
        /// </summary>
        internal static bool AlreadyCarried(Player player, ItemDrop.ItemData item)
        {
            return item.m_customData.ContainsKey(ItemKey) && Contains(player.GetInventory(), item);
        }

        /// <summary>
        /// First releases reservations for weapons that came back into the inventory by any route,
        /// then returns listed weapons while the local player is alive and not waiting to respawn.
        /// </summary>
        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // A player ID of 0 is treated as no player.
            long id = player ? player.GetPlayerID() : 0;
            if (id == 0) return;
            if (Reserved.Count > 0)
                foreach (ItemDrop.ItemData equipped in player.GetInventory().GetAllItems())
                    if (equipped.m_customData.TryGetValue(ItemKey, out string tracked) &&
                        Reserved.ContainsKey(tracked))
                        Returned(player.GetInventory(), equipped);
            Load(player);
            if (Problem != null || player.IsDead() || Game.instance == null ||
                Game.instance.WaitingForRespawn()) return;
            List<ItemDrop.ItemData> list = Recovered[id];
            if (list.Count == 0) return;
            // Iterates over a copy because entries are removed inside the loop.
            foreach (ItemDrop.ItemData item in list.ToArray())
            {
                // A weapon already carried under the same identity, for example one picked up by
                // hand, is dropped from the list instead of being duplicated.
                if (Contains(player.GetInventory(), item))
                {
                    list.Remove(item);
                    Write(player);
                    continue;
                }
                // When there is no room, the weapon stays listed for a later tick and the no-room
                // message shows only once.
                if (!player.GetInventory().CanAddItem(item))
                {
                    if (!showedNoRoom)
                    {
                        player.Message(MessageHud.MessageType.Center, "$msg_noroom");
                        showedNoRoom = true;
                    }
                    continue;
                }
                // AddItem passes through the Return patch, which tries the weapon's saved cell
                // first; a failure leaves the weapon listed for the next tick.
                if (!player.GetInventory().AddItem(item)) continue;
                list.Remove(item);
                Write(player);
                showedNoRoom = false;
                player.StartCoroutine(RecallPriority.EquipReturnedWeapon(player, item));
            }
        }
    }

    /// <summary>
    /// Harmony patches that make the game's inventory counting, placement and capacity checks treat
    /// empty cells as occupied when they are reserved for a thrown weapon or locked by
    /// PersistentFavorites.
    /// </summary>
    internal static class RecallSlots
    {
        /// <summary>
        /// Never placed anywhere; Occupant returns it only as a non-null marker for kept cells.
        /// </summary>
        private static readonly ItemDrop.ItemData Kept = new ItemDrop.ItemData();

        private static int CountedRows(Inventory inventory)
        {
            // Only the rows reported by the quick-slot integration count; without it, the full
            // height counts.
            return EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight();
        }

        /// <summary>
        /// Stands in for GetItemAt inside FindEmptySlot: a real item is returned as is, and a
        /// reserved or locked empty cell reports Kept so the search passes over it.
        /// </summary>
        private static ItemDrop.ItemData Occupant(Inventory inventory, int x, int y)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(x, y);
            if (item != null) return item;
            return !RecallRecovery.Reserves(inventory, new Vector2i(x, y)) &&
                !PersistentFavorites.Locked(inventory, new Vector2i(x, y))
                ? null : Kept;
        }

        /// <summary>
        /// Sum of empty reserved cells and empty locked cells within the counted rows.
        /// </summary>
        private static int KeptFreeCells(Inventory inventory)
        {
            int rows = CountedRows(inventory);
            return RecallRecovery.ReservedFreeCells(inventory, rows) +
                PersistentFavorites.EmptyLockedCells(inventory, rows);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
        private static class AutomaticPlacement
        {
            /// <summary>
            /// Swaps the GetItemAt calls in FindEmptySlot for Occupant, so automatic placement
            /// never chooses a kept cell.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return Transpilers.CallInstead(instructions,
                    instruction => instruction.Calls(AccessTools.Method(
                        typeof(Inventory), nameof(Inventory.GetItemAt))),
                    AccessTools.Method(typeof(RecallSlots), nameof(Occupant)), 2,
                    "Inventory.FindEmptySlot changed; recalling weapons cannot keep their cells.");
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.AutoPickup))]
        private static class AutomaticPickupWeight
        {
            /// <summary>
            /// Swaps the GetWeight call in AutoPickup for PickupWeight.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return Transpilers.CallInstead(instructions,
                    instruction => instruction.Calls(AccessTools.Method(
                        typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeight))),
                    AccessTools.Method(typeof(AutomaticPickupWeight), nameof(PickupWeight)), 1,
                    "Player.AutoPickup changed; recalling weapons cannot keep their carry weight.");
            }

            /// <summary>
            /// Takes the item as its first argument so it can replace the instance call
            /// GetWeight(stackOverride); adding reserved weight makes automatic pickup stop earlier
            /// while weapons are away. Example: a 4-weight item with 12 reserved counts as 16.
            /// </summary>
            private static float PickupWeight(ItemDrop.ItemData item, int stackOverride)
            {
                return item.GetWeight(stackOverride) + RecallRecovery.ReservedWeight(item);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[]
            { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static class ChosenCell
        {
            // Placing into an explicit cell that is reserved for another weapon is refused without
            // running the original, unless the caller skips the position check.
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int x, int y,
                bool skipValidPositionCheck, ref bool __result)
            {
                if (skipValidPositionCheck ||
                    !RecallRecovery.Reserves(__instance, new Vector2i(x, y), item)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        private static class EmptyCells
        {
            /// <summary>
            /// Runs after other postfixes and subtracts kept cells: 6 empty cells, one reserved and
            /// one locked, are reported as 4.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ref int __result)
            {
                __result -= KeptFreeCells(__instance);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        private static class AnyEmptyCell
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ref bool __result)
            {
                // Recounted only when kept cells exist, because the patched GetEmptySlots already
                // leaves them out.
                if (__result && KeptFreeCells(__instance) > 0)
                    __result = __instance.GetEmptySlots() > 0;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new Type[]
            { typeof(ItemDrop.ItemData), typeof(int) })]
        private static class Capacity
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                // A weapon whose saved cell is free always fits, even when every other empty cell
                // is kept.
                if (RecallRecovery.PreferredCell(__instance, item, out _))
                {
                    __result = true;
                    return;
                }
                // Otherwise capacity is recomputed without kept cells: with stack 20, max stack
                // 50, no free stack space and 0 usable empty cells, 0 + 0*50 >= 20 is false.
                if (__result && KeptFreeCells(__instance) > 0)
                    __result = __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) +
                        __instance.GetEmptySlots() * item.m_shared.m_maxStackSize >=
                        (stack > 0 ? stack : item.m_stack);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new Type[] { typeof(ItemDrop.ItemData) })]
        private static class Return
        {
            // Puts a returning weapon back into its saved cell through the positional AddItem
            // overload; if the cell is unusable or that add fails, the original runs.
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!RecallRecovery.PreferredCell(__instance, item, out Vector2i cell) ||
                    !__instance.AddItem(item, cell)) return true;
                __result = true;
                return false;
            }

            // Harmony runs this postfix even when the prefix skipped the original, so any
            // successful add into the local inventory releases the weapon's reservation.
            private static void Postfix(Inventory __instance, ItemDrop.ItemData item, bool __result)
            {
                if (__result) RecallRecovery.Returned(__instance, item);
            }
        }

        [HarmonyPatch]
        internal static class QuickSlots
        {
            /// <summary>
            /// The patch applies only when the quick-slot plugin is loaded.
            /// </summary>
            private static bool Prepare()
            {
                return PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out _);
            }

            /// <summary>
            /// Targets the IsFree getter of that plugin's nested Slot type, found by name; GetType
            /// with true throws if the type is missing.
            /// </summary>
            private static System.Reflection.MethodBase TargetMethod()
            {
                return PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out PluginInfo plugin)
                    ? AccessTools.PropertyGetter(plugin.Instance.GetType().Assembly
                        .GetType("EquipmentAndQuickSlots.Slots+Slot", true), "IsFree")
                    : null;
            }

            /// <summary>
            /// ____gridPos is Harmony's injection of the slot's _gridPos field; a reserved empty
            /// cell reports not free, so the plugin leaves it alone.
            /// </summary>
            private static void Postfix(Vector2i ____gridPos, ref bool __result)
            {
                if (__result &&
                    RecallRecovery.Reserves(Player.m_localPlayer?.GetInventory(), ____gridPos))
                    __result = false;
            }
        }
    }
}
