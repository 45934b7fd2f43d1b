/*
 * Changes three game behaviours. During the tombstone's fit check, the carry limit is raised by
 * the EpicLoot carry-weight bonus of armour and accessories that will be re-equipped, minus the
 * bonus of the worn items they replace, and the finalizer takes the same amount back off. Before a
 * take-all on the player's own grave, carried items that sit in cells the grave items want are
 * moved aside, and saved rows are shifted if the slot plugin now shows more rows. Creature
 * movement is watched per AI: a creature stuck against its waypoint gets one repath, then is
 * marked unreachable along with the collider blocking it, which Stalled reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// Does nothing unless the slot plugin is installed: Initialize returns before patching, so the
    /// prefix never runs with unbound delegates.
    /// </summary>
    internal static class GraveCarryWeight
    {
        /// <summary>
        /// Bound to the slot plugin's IsItemToEquip and called with the player, the grave item and
        /// the profile's player ID as text; only items it accepts are counted.
        /// </summary>
        private static Func<Player, ItemDrop.ItemData, string, bool> willEquip;
        /// <summary>
        /// Returns the plugin's slot object for an item, or null; slotId then reads that slot's ID
        /// string, which is used as a pairing key.
        /// </summary>
        private static Func<ItemDrop.ItemData, object> slotOf;
        private static PropertyInfo slotId;

        /// <summary>
        /// Types are resolved with throwOnError set, so a renamed type throws here, and a renamed
        /// method or property throws the explicit exception; patching happens only after both
        /// delegates are bound.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
        {
            if (!PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out BepInEx.PluginInfo eaqs)) return;

            MethodInfo check = AccessTools.Method(eaqs.Instance.GetType().Assembly
                .GetType("EquipmentAndQuickSlots.DeathPatches", true), "IsItemToEquip");
            Type slots = eaqs.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.Slots", true);
            MethodInfo slot = AccessTools.Method(slots, "GetItemSlot");
            slotId = slots.GetNestedType("Slot").GetProperty("ID");
            if (check == null || slot == null || slotId == null)
                throw new InvalidOperationException("EquipmentAndQuickSlots' grave auto-equip check moved.");

            willEquip = AccessTools.MethodDelegate<Func<Player, ItemDrop.ItemData, string, bool>>(check);
            slotOf = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, object>>(slot);
            // The prefix and finalizer work as a pair: a finalizer runs even when
            // EasyFitInInventory throws, so the carry bonus the prefix adds is removed in every
            // case.
            harmony.Patch(AccessTools.Method(typeof(TombStone), nameof(TombStone.EasyFitInInventory)),
                prefix: new HarmonyMethod(typeof(GraveCarryWeight), nameof(Prefix)),
                finalizer: new HarmonyMethod(typeof(GraveCarryWeight), nameof(Finalizer)));
            log.LogInfo("Grave recovery counts EpicLoot carry enchantments on returned armor and accessories.");
        }

        /// <summary>
        /// Runs before other prefixes, so they already see the raised limit during the fit check.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Player player, Container ___m_container, out float __state)
        {
            // Starting at zero means every early return leaves the finalizer with nothing to
            // subtract.
            __state = 0f;
            // Only the local, living player who is not attacking, dodging or swimming off the
            // ground gets a raised limit.
            if (player != Player.m_localPlayer || player == null || player.IsDead() || player.InAttack() || player.InDodge()
                || (player.IsSwimming() && !player.IsOnGround()))
                return;

            string id = Game.instance.GetPlayerProfile().GetPlayerID().ToString();
            var returning = new System.Collections.Generic.Dictionary<string, ItemDrop.ItemData>();
            // Items are visited top row first, then left to right, and a later item overwrites an
            // earlier one with the same slot key, so of two chest pieces the one furthest down and
            // right is counted.
            foreach (ItemDrop.ItemData item in ___m_container.GetInventory().GetAllItems()
                .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x))
            {
                if (!IsArmorOrAccessory(item.m_shared.m_itemType) || !willEquip(player, item, id)) continue;
                // Broken items without the Indestructible effect, items that need an uninstalled
                // DLC, and Utility or Trinket items below the current world level are left out of
                // the count.
                if (item.m_shared.m_useDurability && item.m_durability <= 0f
                    && item.GetMagicItem()?.HasEffect(MagicEffectType.Indestructible) != true) continue;
                if (item.m_shared.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc)) continue;
                if (Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel
                    && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility
                        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket)) continue;

                // The returning flag lets a Utility item use its saved eaqs_slot so it pairs with
                // the worn item in that same utility slot.
                returning[EquipmentSlot(item, returning: true)] = item;
            }

            // Example: a returning chest with +50 carry, while the player wears a +20 chest under
            // the same Chest key, gives 50 − 20 = 30, so the limit rises by 30; the total can be
            // negative when the worn gear carries more.
            float returned = 0f;
            foreach (ItemDrop.ItemData item in returning.Values) returned += CarryBonus(item);
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (returning.ContainsKey(EquipmentSlot(item, returning: false)) && player.IsItemEquiped(item))
                    returned -= CarryBonus(item);

            player.m_maxCarryWeight += returned;
            // Storing the exact amount lets the finalizer remove what was added rather than
            // recomputing it after the fit check.
            __state = returned;
        }

        /// <summary>
        /// Returns nothing, so an exception from the fit check still propagates after the limit is
        /// lowered again.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Finalizer(Player player, float __state)
        {
            if (player != null) player.m_maxCarryWeight -= __state;
        }

        /// <summary>
        /// A non-magic item gives 0.
        /// </summary>
        private static float CarryBonus(ItemDrop.ItemData item)
            => item.GetMagicItem()?.GetTotalEffectValue(MagicEffectType.AddCarryWeight) ?? 0f;

        /// <summary>
        /// Builds the key that pairs a returning item with the worn item it would replace. Only
        /// Utility items get finer keys: returning ones prefer a saved eaqs_slot starting with
        /// "Utility", otherwise the plugin's slot ID. Every other type, and a Utility item with no
        /// reported slot, uses its type name, such as "Chest".
        /// </summary>
        private static string EquipmentSlot(ItemDrop.ItemData item, bool returning)
        {
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Utility)
            {
                if (returning && item.m_customData.TryGetValue("eaqs_slot", out string saved)
                    && saved.StartsWith("Utility", StringComparison.Ordinal)) return saved;
                object reported = slotOf(item);
                if (reported != null) return (string)slotId.GetValue(reported);
            }
            return item.m_shared.m_itemType.ToString();
        }

        /// <summary>
        /// Weapons, tools, consumables and ammo never count; only these six worn types take part.
        /// </summary>
        private static bool IsArmorOrAccessory(ItemDrop.ItemData.ItemType type)
            => type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest
                || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder
                || type == ItemDrop.ItemData.ItemType.Utility || type == ItemDrop.ItemData.ItemType.Trinket;
    }

    /// <summary>
    /// Makes room in the player's inventory so grave items return to the cells they were saved in.
    /// </summary>
    internal static class GraveSlotRecovery
    {
        /// <summary>
        /// ZDO key under which a grave stores how many plugin rows were visible when it was
        /// created.
        /// </summary>
        private const string GraveRows = "valheim.epiclootprogressionfix.grave-rows";
        /// <summary>
        /// These delegates are bound once when the class is initialised, so each later call avoids
        /// reflection.
        /// </summary>
        private static readonly Func<TombStone, bool> OwnGrave = AccessTools.MethodDelegate<Func<TombStone, bool>>(
            AccessTools.Method(typeof(TombStone), nameof(TombStone.IsOwner)));
        private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed)));
        private static readonly Action<Container> Save = AccessTools.MethodDelegate<Action<Container>>(
            AccessTools.Method(typeof(Container), nameof(Container.Save)));

        /// <summary>
        /// Only graves owned by the local player store a row count; other graves read back 0, which
        /// turns off the row shift in Prepare.
        /// </summary>
        [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
        private static class RecordRows
        {
            private static void Postfix(long ownerUID, ZNetView ___m_nview)
            {
                if (VisibleRows == null || !___m_nview.IsValid() || !Game.instance
                    || ownerUID != Game.instance.GetPlayerProfile().GetPlayerID()) return;
                ___m_nview.GetZDO().Set(GraveRows, VisibleRows());
            }
        }

        /// <summary>
        /// The original response runs only if Prepare succeeds; a denied request or no local player
        /// passes straight through. Running last with __runOriginal keeps any earlier prefix's
        /// cancellation in force.
        /// </summary>
        [HarmonyPatch(typeof(Container), "RPC_TakeAllResponse")]
        private static class AutomaticPickup
        {
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(Container __instance, bool granted, bool __runOriginal)
                => __runOriginal && (!granted || Player.m_localPlayer == null || Prepare(__instance));
        }

        /// <summary>
        /// Same gate for the take-all button, which is skipped while teleporting or when no
        /// container is open.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
        private static class TakeAll
        {
            [HarmonyPriority(Priority.Last)]
            private static bool Prefix(Container ___m_currentContainer, bool __runOriginal)
                => __runOriginal && (___m_currentContainer == null || Player.m_localPlayer == null
                    || Player.m_localPlayer.IsTeleporting() || Prepare(___m_currentContainer));
        }

        /// <summary>
        /// All stay null when the plugin is not installed; Fits and Ordinary then accept every cell
        /// and InEquipmentSlot rejects every cell.
        /// </summary>
        private static readonly MethodInfo ItemFits;
        private static readonly Func<Vector2i, object> SlotAt;
        private static readonly PropertyInfo Active, QuickSlot, EquipmentSlot;
        private static readonly Func<int> VisibleRows;

        /// <summary>
        /// An exception thrown here surfaces as a TypeInitializationException the first time the
        /// class is used.
        /// </summary>
        static GraveSlotRecovery()
        {
            if (!PluginIds.TryGet("randyknapp.mods.equipmentandquickslots", out BepInEx.PluginInfo eaqs)) return;
            Type layout = eaqs.Instance.GetType().Assembly.GetType("EquipmentAndQuickSlots.Slots", true);
            Type slot = layout.GetNestedType("Slot");
            MethodInfo at = AccessTools.Method(layout, "GetSlotInGrid", new[] { typeof(Vector2i) });
            MethodInfo rows = AccessTools.PropertyGetter(layout, "VisibleRows");
            ItemFits = slot == null ? null : AccessTools.Method(slot, "ItemFits");
            Active = slot == null ? null : AccessTools.Property(slot, "IsActive");
            QuickSlot = slot == null ? null : AccessTools.Property(slot, "IsQuickSlot");
            EquipmentSlot = slot == null ? null : AccessTools.Property(slot, "IsEquipmentSlot");
            if (at == null || rows == null || ItemFits == null || Active == null || QuickSlot == null || EquipmentSlot == null)
                throw new InvalidOperationException("EquipmentAndQuickSlots' slot layout moved.");
            SlotAt = AccessTools.MethodDelegate<Func<Vector2i, object>>(at);
            VisibleRows = AccessTools.MethodDelegate<Func<int>>(rows);
        }

        /// <summary>
        /// Returns false to cancel the take-all. Example: 4 rows stored at death and 5 visible now
        /// give growth 1, so every grave item at row index 4 or more moves down a row before
        /// MakeRoom. If room cannot be made the shift is reversed; on success the new count is
        /// stored and the container saved, so the shift is never applied twice.
        /// </summary>
        private static bool Prepare(Container container)
        {
            TombStone grave = container.GetComponent<TombStone>();
            if (!grave || !OwnGrave(grave)) return true;
            ZDO graveZDO = grave.GetComponent<ZNetView>().GetZDO();
            int previousRows = graveZDO.GetInt(GraveRows);
            int growth = VisibleRows != null && previousRows > 0 ? VisibleRows() - previousRows : 0;

            if (growth > 0) Lower(container.GetInventory(), previousRows, growth);
            if (!MakeRoom(container))
            {
                if (growth > 0) Lower(container.GetInventory(), previousRows + growth, -growth);
                return false;
            }
            if (growth > 0)
            {
                graveZDO.Set(GraveRows, previousRows + growth);
                Save(container);
            }
            return true;
        }

        /// <summary>
        /// A negative row count moves the items back up.
        /// </summary>
        private static void Lower(Inventory grave, int firstSlotRow, int rows)
        {
            foreach (ItemDrop.ItemData item in grave.GetAllItems())
                if (item.m_gridPos.y >= firstSlotRow) item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y + rows);
        }

        /// <summary>
        /// Grave items at an in-bounds cell that no earlier item has claimed and that the cell's
        /// slot accepts go into layout. Each other grave item counts as invalid and is assumed to
        /// need a free cell of its own. Carried items on layout cells must move.
        /// </summary>
        private static bool MakeRoom(Container container)
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player.GetInventory();
            var layout = new System.Collections.Generic.Dictionary<Vector2i, ItemDrop.ItemData>();
            var invalid = 0;
            foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
            {
                Vector2i cell = item.m_gridPos;
                if (cell.x >= 0 && cell.y >= 0 && cell.x < inventory.GetWidth() && cell.y < inventory.GetHeight()
                    && !layout.ContainsKey(cell) && Fits(cell, item))
                    layout[cell] = item;
                else invalid++;
            }

            var moving = inventory.GetAllItems().Where(item => layout.ContainsKey(item.m_gridPos))
                .OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
            if (moving.Count == 0) return true;
            // Spill cells are empty, not wanted by the grave, either plain or an active quick
            // slot, and not held by RecallRecovery.
            var optional = new System.Collections.Generic.List<Vector2i>();
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                {
                    var cell = new Vector2i(x, y);
                    if (!layout.ContainsKey(cell) && inventory.GetItemAt(x, y) == null && Ordinary(cell)
                        && !RecallRecovery.Reserves(inventory, cell)) optional.Add(cell);
                }

            // Example: 6 spill cells and 2 invalid grave items leave 4; with 5 movers, at least
            // one must stack onto a returning item or the take-all is refused.
            int freeCells = optional.Count - invalid;
            var stacked = new System.Collections.Generic.Dictionary<ItemDrop.ItemData, Vector2i>();
            foreach (ItemDrop.ItemData item in moving)
            {
                // Stacking stops once the remaining movers fit, so items stack only when needed. A
                // target must be the mover's own cell or an empty one, and each grave cell takes
                // at most one mover.
                if (moving.Count - stacked.Count <= freeCells) break;
                foreach (var target in layout)
                    if ((target.Key == item.m_gridPos || inventory.GetItemAt(target.Key.x, target.Key.y) == null)
                        && !stacked.ContainsValue(target.Key) && Joins(item, target.Value))
                    {
                        stacked[item] = target.Key;
                        break;
                    }
            }
            if (moving.Count - stacked.Count > freeCells)
            {
                // $inventory_full is a localisation token shown in the centre of the screen.
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return false;
            }

            // The check above keeps unstacked movers at or below optional.Count − invalid, so
            // indexing never runs past the list; cells are handed out in row-major order.
            int nextOptional = 0;
            foreach (ItemDrop.ItemData item in moving)
            {
                Vector2i destination = stacked.TryGetValue(item, out Vector2i existing) ? existing : optional[nextOptional++];
                // An equipped item leaving a plugin equipment slot is unequipped first without
                // effects; an item that stacks in its own cell stays equipped.
                if (destination != item.m_gridPos && player.IsItemEquiped(item) && InEquipmentSlot(item.m_gridPos))
                    player.UnequipItem(item, triggerEquipEffects: false);
                item.m_gridPos = destination;
            }
            // Item positions were set directly, so the inventory is told it changed.
            Changed(inventory, false, false);
            return true;
        }

        /// <summary>
        /// Example: a carried stack of 30 with a maximum of 50 joins a returning 20, but not a
        /// returning 21.
        /// </summary>
        private static bool Joins(ItemDrop.ItemData carried, ItemDrop.ItemData returning)
            => carried.m_shared.m_maxStackSize > 1 && carried.IsSameType(returning)
                && carried.m_stack + returning.m_stack <= carried.m_shared.m_maxStackSize
                && RuneStacks.StacksWith(carried, returning);

        private static bool Fits(Vector2i cell, ItemDrop.ItemData item)
        {
            object slot = SlotAt?.Invoke(cell);
            return slot == null || (bool)ItemFits.Invoke(slot, new object[] { item });
        }

        /// <summary>
        /// Plugin cells count as ordinary spill space only when they are active quick slots, so
        /// equipment slots are never used for it.
        /// </summary>
        private static bool Ordinary(Vector2i cell)
        {
            object slot = SlotAt?.Invoke(cell);
            return slot == null || ((bool)QuickSlot.GetValue(slot) && (bool)Active.GetValue(slot));
        }

        private static bool InEquipmentSlot(Vector2i cell)
        {
            object slot = SlotAt?.Invoke(cell);
            return slot != null && (bool)EquipmentSlot.GetValue(slot);
        }
    }

    [HarmonyPatch]
    internal static class GroundMovementProgress
    {
        /// <summary>
        /// Progress is judged over windows of at least 2 s of counted movement time.
        /// </summary>
        private const float ObservationSeconds = 2f;

        /// <summary>
        /// __state records that the counter was raised, so the finalizer lowers it even when Flee
        /// throws.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Flee))]
        [HarmonyPrefix]
        private static void BeginFlee(out bool __state)
        {
            __state = true;
            fleeing++;
        }

        /// <summary>
        /// Returning __exception passes any exception on unchanged.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.Flee))]
        [HarmonyFinalizer]
        private static Exception EndFlee(Exception __exception, bool __state)
        {
            if (__state) fleeing--;
            return __exception;
        }
        /// <summary>
        /// 8 s of summed no-progress time triggers one repath; a further 8 s marks the target
        /// unreachable.
        /// </summary>
        private const float StalledSeconds = 8f;
        /// <summary>
        /// Counted per thread, so a Flee running on one thread does not hide observations on
        /// another.
        /// </summary>
        [ThreadStatic] private static int fleeing;
        /// <summary>
        /// A weak table lets each state be collected along with its BaseAI.
        /// </summary>
        private static readonly ConditionalWeakTable<BaseAI, State> States = new ConditionalWeakTable<BaseAI, State>();
        private static readonly AccessTools.FieldRef<BaseAI, List<Vector3>> Path = AccessTools.FieldRefAccess<BaseAI, List<Vector3>>("m_path");

        /// <summary>
        /// Attempted sums dt over counted ticks and ObservedAt holds its value at the last check;
        /// Step starts at double.MinValue so the first tick is never taken for a repeat.
        /// </summary>
        private sealed class State
        {
            internal Character Character;
            internal Character Target;
            internal Pathfinding Navigation;
            internal Pathfinding.AgentType Profile;
            internal long Owner;
            internal ushort OwnerRevision;
            internal double Step = double.MinValue;
            internal Vector3 Goal, TargetPosition, Position, Waypoint, BlockerPosition;
            internal Quaternion BlockerRotation;
            internal Collider Blocker;
            internal float Attempted, ObservedAt, NoProgress, LastAttempt;
            internal int Repaths;
            internal bool Unreachable, Flying, Swimming;
        }

        /// <summary>
        /// Clearing the path and setting the last path-find time to negative infinity puts any
        /// elapsed-time throttle on path finding far in the past.
        /// </summary>
        private static void Invalidate(BaseAI ai)
        {
            Path(ai).Clear();
            GameFields.LastFindPathTime(ai) = float.NegativeInfinity;
        }

        /// <summary>
        /// The object cast tests whether a blocker was ever recorded, bypassing Unity's null
        /// overload; then a destroyed, disabled or inactive blocker, or one moved over 0.1 m or
        /// turned over 3°, counts as changed.
        /// </summary>
        private static bool ObstacleChanged(State state) => (object)state.Blocker != null
            && (!state.Blocker || !state.Blocker.enabled || !state.Blocker.gameObject.activeInHierarchy
                || Vector3.Distance(state.BlockerPosition, state.Blocker.transform.position) > 0.1f
                || Quaternion.Angle(state.BlockerRotation, state.Blocker.transform.rotation) > 3f);

        // Targets, routes, movement modes, owner identity, and the proven
        // pathfinder/profile must be unchanged. Failed results retire after 20 s.
        internal static bool Stalled(MonsterAI ai, Character target)
        {
            if (!target || !States.TryGetValue(ai, out State state) || !state.Character) return false;
            bool flying = state.Character.IsFlying(), swimming = state.Character.IsSwimming();
            // A change to flying or swimming drops the whole state and, on the owning peer, the
            // path, so the next MoveTo starts fresh.
            if (state.Flying != flying || state.Swimming != swimming)
            {
                States.Remove(ai);
                if (state.Character.IsOwner()) Invalidate(ai);
                return false;
            }
            // Example: a target that has moved 1.5 m since the failure was recorded gives false,
            // and so does a failure last attempted more than 20 s ago.
            if (!state.Unreachable || state.Target != target || flying || swimming || Time.time - state.LastAttempt > 20f
                || Vector3.Distance(target.transform.position, state.TargetPosition) > 1f
                || state.Navigation != Pathfinding.instance || state.Profile != ai.m_pathAgentType) return false;
            var character = GameFields.CharacterView(state.Character);
            ZDO zdo = character.GetZDO();
            if (zdo == null || state.Owner != zdo.GetOwner() || state.OwnerRevision != zdo.OwnerRevision) return false;
            // A moved or removed blocker clears the failure and the path, so the creature tries
            // again.
            if (ObstacleChanged(state))
            {
                ClearFailure(state);
                Invalidate(ai);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after every MoveTo, including calls that only check start or idle, so repeats in
        /// one step are filtered below.
        /// </summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTo))]
        [HarmonyPostfix]
        private static void Observe(BaseAI __instance, float dt, Vector3 point, bool __result)
        {
            // Do not hide or surrender continuous movement requests made by Flee.
            if (fleeing > 0) return;
            Character character = GameFields.AiCharacter(__instance);
            // Only non-player characters owned by this peer are tracked.
            if (!character || character.IsPlayer() || !character.IsOwner()) return;
            ZDO zdo = GameFields.CharacterView(character).GetZDO();
            Character target = (__instance as MonsterAI)?.GetTargetCreature();
            // State is created on the first observed call.
            if (!States.TryGetValue(__instance, out State state)) States.Add(__instance, state = new State { Character = character });
            bool flying = character.IsFlying(), swimming = character.IsSwimming();
            // A new target, owner, path profile or navigator, a goal moved over 1 m, a change of
            // movement mode, or a gap over 4 s since the last counted attempt starts a fresh
            // observation and drops earlier failures.
            if (state.Target != target || state.Owner != zdo.GetOwner() || state.OwnerRevision != zdo.OwnerRevision
                || state.Profile != __instance.m_pathAgentType || state.Navigation != Pathfinding.instance
                || Vector3.Distance(state.Goal, point) > 1f || state.Flying != flying || state.Swimming != swimming
                || (Time.time - state.LastAttempt) > 4f)
            {
                state.Target = target;
                state.TargetPosition = target ? target.transform.position : point;
                state.Owner = zdo.GetOwner();
                state.OwnerRevision = zdo.OwnerRevision;
                state.Profile = __instance.m_pathAgentType;
                state.Navigation = Pathfinding.instance;
                state.Goal = point;
                state.Position = character.transform.position;
                state.Flying = flying;
                state.Swimming = swimming;
                state.Attempted = state.ObservedAt = 0f;
                ClearFailure(state);
            }
            List<Vector3> path = Path(__instance);
            // During these pauses, such as attacking, staggering, standing still or standing where
            // routes are not yet built, the baseline moves to the current position and the window
            // restarts, so they never count as lack of progress.
            if (__result || path.Count == 0 || flying || swimming || !character.IsOnGround() || character.IsDead()
                || character.HaveRider() || character.InAttack()
                || (character is Humanoid humanoid && GameFields.CurrentAttack(humanoid)?.IsDone() == false)
                || character.IsStaggering() || __instance.IsSleeping() || ((__instance as MonsterAI)?.IsCharging() ?? false)
                || TameRiding.HoldingPosition(character)
                || FreshCreatureSpawns.Waiting(character)
                || GameFields.MoveDirection(character).sqrMagnitude < 0.001f
                || CreatureRouteReadiness.Unbuilt(character.transform.position, __instance.m_pathAgentType)
                || CreatureRouteReadiness.Unbuilt(path[0], __instance.m_pathAgentType))
            {
                state.Position = character.transform.position;
                state.ObservedAt = state.Attempted;
                if (path.Count > 0) state.Waypoint = path[0];
                return;
            }
            state.LastAttempt = Time.time;
            // MoveTo is also called by navigator start/idle checks after patrol or
            // follow AI have already moved. Count only one movement tick as waiting.
            if (state.Step == Time.fixedTimeAsDouble) return;
            state.Step = Time.fixedTimeAsDouble;
            // A blocker that moved during a stall means the old failure no longer holds.
            if (ObstacleChanged(state))
            {
                ClearFailure(state);
                Invalidate(__instance);
                return;
            }
            state.Attempted += dt;
            Vector3 waypoint = path[0];
            // A waypoint moved over 0.25 m means the route advanced, so failure is cleared and the
            // window restarts from here.
            if (Vector3.Distance(waypoint, state.Waypoint) > 0.25f)
            {
                state.NoProgress = 0f;
                state.Unreachable = false;
                state.Waypoint = waypoint;
                state.Position = character.transform.position;
                state.ObservedAt = state.Attempted;
                return;
            }
            // Example: after 2 s at 3 m/s, expected is 6 m and the threshold is max(0.002, 0.12) =
            // 0.12 m; moving 0.05 m toward the waypoint adds 2 s of no progress.
            float elapsed = state.Attempted - state.ObservedAt;
            if (elapsed < ObservationSeconds) return;
            Vector3 direction = Vector3.ProjectOnPlane(waypoint - state.Position, Vector3.up).normalized;
            float travelled = Vector3.Dot(character.transform.position - state.Position, direction);
            float expected = Vector3.ProjectOnPlane(GameFields.CurrentVelocity(character), Vector3.up).magnitude
                * elapsed;
            bool progressed = travelled > Mathf.Max(0.002f, expected * 0.02f);
            if (progressed)
                ClearFailure(state);
            else
                state.NoProgress += elapsed;
            state.Position = character.transform.position;
            state.ObservedAt = state.Attempted;
            if (state.NoProgress < StalledSeconds) return;
            // The first full stall only repaths; a second stall with Repaths already 1 marks the
            // target unreachable.
            if (state.Repaths == 0)
            {
                state.Repaths = 1;
                state.NoProgress = 0f;
                Invalidate(__instance);
                return;
            }
            state.Unreachable = true;
            // The rigidbody is swept 0.5 m along the move direction, keeping the nearest wall-like
            // hit (normal.y below 0.75) that faces against the motion (dot below −0.2); its pose
            // is saved for ObstacleChanged.
            if (!state.Blocker)
            {
                var rigidbody = character.GetComponent<Rigidbody>();
                float nearest = float.PositiveInfinity;
                foreach (RaycastHit hit in rigidbody.SweepTestAll(direction, .5f, QueryTriggerInteraction.Ignore))
                    if (hit.collider && hit.normal.y < .75f && Vector3.Dot(hit.normal, direction) < -.2f
                        && hit.distance < nearest) { state.Blocker = hit.collider; nearest = hit.distance; }
                if (state.Blocker)
                {
                    state.BlockerPosition = state.Blocker.transform.position;
                    state.BlockerRotation = state.Blocker.transform.rotation;
                }
            }
        }

        /// <summary>
        /// Only failure data is reset; the observation window and baseline position are left as
        /// they are.
        /// </summary>
        private static void ClearFailure(State state)
        {
            state.NoProgress = 0f;
            state.Repaths = 0;
            state.Unreachable = false;
            state.Blocker = null;
        }
    }
}
