/*
 * Lets the local player fill every nearby machine of the same prefab with one ore or fuel type in
 * one action, and empty nearby windmills in one action. Begin, reached from the game's add-ore and
 * add-fuel prefixes, picks the ingredient and starts the Load coroutine. Load takes one piece at a
 * time from the pack or a chest, sends it to the machine's owner over AddRpc, and waits for
 * ReplyRpc. The static running flag allows only one such coroutine, and Pending links each request
 * number to its piece until the reply settles it. Chest access goes through methods of another
 * plugin, found by reflection in Initialize.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// The attribute lets Harmony apply the annotated prefixes, postfix and transpiler below; the
    /// other plugin's methods are patched by hand in Initialize.
    /// </summary>
    [HarmonyPatch]
    internal static class BulkProcessing
    {
        /// <summary>
        /// One source of a piece: the inventory it came from and the stack inside it. Chest is null
        /// when the inventory is the player's pack.
        /// </summary>
        internal sealed class Supply
        {
            internal Inventory Inventory;
            internal ItemDrop.ItemData Item;
            /// <summary>
            /// Container object from the other plugin, passed back to its Save method after its
            /// inventory changes.
            /// </summary>
            internal object Chest;
        }

        /// <summary>
        /// A single piece in transit to a machine's owner. It has already left its source, so
        /// either the owner accepts it or Return puts it back.
        /// </summary>
        private sealed class Addition
        {
            internal Component Station;
            internal Supply Source;
            internal ItemDrop.ItemData Item;
            /// <summary>
            /// Owner the request was sent to; a reply from any other peer is ignored.
            /// </summary>
            internal long Owner;
            /// <summary>
            /// Drop point used if the piece cannot go back into its source; it is one unit above
            /// where the player stood when the piece was taken.
            /// </summary>
            internal Vector3 ReturnPosition;
            internal bool Fuel;
            /// <summary>
            /// Null while the owner has not answered, then the owner's verdict.
            /// </summary>
            internal bool? Accepted;
        }

        /// <summary>
        /// One windmill emptying request sent to the station's owner.
        /// </summary>
        private sealed class Collection
        {
            internal Smelter Station;
            internal long Owner;
            /// <summary>
            /// Ids of the spawned outputs, filled in by PickupRpc; Load-style polling waits until
            /// this is non-null.
            /// </summary>
            internal List<ZDOID> Outputs;
        }

        /// <summary>
        /// The members below stay null when the other plugin is absent, so the chest lookups return
        /// nothing and Begin lets the game run.
        /// </summary>
        private static MethodInfo query;
        private static MethodInfo chestInventory;
        private static MethodInfo chestName;
        private static MethodInfo saveChest;
        private static Func<bool> pullingPrevented;
        /// <summary>
        /// Asks the other plugin whether a prefab may be pulled for a station or container, both
        /// given by prefab name.
        /// </summary>
        private static Func<string, string, bool> canPull;
        /// <summary>
        /// Applied to a summed stack count before a chest is used, so a chest is only drawn from
        /// while the result stays above zero.
        /// </summary>
        private static Func<int, int> leaveOne;
        private static ConfigEntry<float> supplyRange;
        private static ConfigEntry<KeyboardShortcut> fillAllKey;
        /// <summary>
        /// True while a Load or CollectNearby coroutine runs; Begin and Collect refuse to start a
        /// second one.
        /// </summary>
        private static bool running;
        /// <summary>
        /// Request numbers only grow and are never reset in this class, so ReceiveAddition can drop
        /// any repeat that is not newer than the last one seen from this peer.
        /// </summary>
        private static int nextRequest;
        /// <summary>
        /// Non-null only while EmptyProcessed runs for a collect request, so RememberOutput records
        /// just those spawns.
        /// </summary>
        private static List<GameObject> collectionOutputs;
        private const string AddRpc = "ProgressionFixMachineAdd";
        private const string ReplyRpc = "ProgressionFixMachineReply";
        private const string CollectRpc = "ProgressionFixMachineCollect";
        private const string PickupRpc = "ProgressionFixMachinePickup";
        private static readonly Func<Smelter, string, bool> ItemAllowed =
            AccessTools.MethodDelegate<Func<Smelter, string, bool>>(
                AccessTools.Method(typeof(Smelter), "IsItemAllowed", new[] { typeof(string) }));
        private static readonly Action<Smelter, long, string, bool> AddOre =
            AccessTools.MethodDelegate<Action<Smelter, long, string, bool>>(
                AccessTools.Method(typeof(Smelter), "RPC_AddOre"));
        private static readonly Action<Smelter, long> AddFuel =
            AccessTools.MethodDelegate<Action<Smelter, long>>(
                AccessTools.Method(typeof(Smelter), "RPC_AddFuel"));
        private static readonly Action<CookingStation, long> AddCookingFuel =
            AccessTools.MethodDelegate<Action<CookingStation, long>>(
                AccessTools.Method(typeof(CookingStation), "RPC_AddFuel"));
        private static readonly Action<Smelter, long> EmptyProcessed =
            AccessTools.MethodDelegate<Action<Smelter, long>>(
                AccessTools.Method(typeof(Smelter), "RPC_EmptyProcessed"));
        private static readonly AccessTools.FieldRef<Smelter, float> AddedOreTime =
            AccessTools.FieldRefAccess<Smelter, float>("m_addedOreTime");
        private static readonly Action<Smelter, bool> Animate =
            AccessTools.MethodDelegate<Action<Smelter, bool>>(
                AccessTools.Method(typeof(Smelter), "SetAnimation"));
        /// <summary>
        /// Last request and verdict per sender for each station. The weak table drops the entry
        /// with the station object.
        /// </summary>
        private static readonly ConditionalWeakTable<Component, Dictionary<long, (int Request, bool Accepted)>> Receipts = new();
        /// <summary>
        /// Same per-sender receipt for windmill collections, with the output ids to resend.
        /// </summary>
        private static readonly ConditionalWeakTable<Smelter, Dictionary<long, (int Request, ZDOID[] Outputs)>> CollectionReceipts = new();
        private static readonly Dictionary<int, Addition> Pending = new();
        private static readonly Dictionary<int, Collection> PendingCollections = new();
        /// <summary>
        /// About three milliseconds in Stopwatch ticks, since Frequency is ticks per second; Load
        /// yields a frame once that much time has passed since its last yield.
        /// </summary>
        private static readonly long FrameBudget = Stopwatch.Frequency * 3L / 1000L;

        /// <summary>
        /// Does nothing when the other plugin is not loaded. When it is loaded, every reflected
        /// member must resolve or an exception is thrown, so the rest of the class never sees a
        /// half-found set.
        /// </summary>
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var plugin)) return;
            var assembly = plugin.Instance.GetType().Assembly;
            Type boxes = assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes", true);
            // Get is generic; it is closed over Component so it can be called with a station or
            // the player as origin.
            query = AccessTools.Method(AccessTools.Inner(boxes, "QueryFrame"), "Get")
                .MakeGenericMethod(typeof(Component));
            Type container = assembly.GetType("AzuCraftyBoxes.IContainers.IContainer", true);
            chestInventory = AccessTools.Method(container, "GetInventory");
            chestName = AccessTools.Method(container, "GetPrefabName");
            saveChest = AccessTools.Method(container, "Save");
            canPull = AccessTools.MethodDelegate<Func<string, string, bool>>(
                AccessTools.Method(assembly.GetType("AzuCraftyBoxes.API", true),
                    "CanItemBePulled", new[] { typeof(string), typeof(string) }));
            leaveOne = AccessTools.MethodDelegate<Func<int, int>>(
                AccessTools.Method(boxes, "CheckAndDecrement"));
            pullingPrevented = AccessTools.MethodDelegate<Func<bool>>(
                AccessTools.Method(assembly.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", true),
                    "ShouldPrevent"));
            fillAllKey = (ConfigEntry<KeyboardShortcut>)AccessTools.Field(plugin.Instance.GetType(), "fillAllModKey")
                ?.GetValue(null);
            if (chestInventory == null || chestName == null || saveChest == null ||
                fillAllKey == null || !plugin.Instance.Config.TryGetEntry("2 - CraftyBoxes", "Container Range", out supplyRange))
                throw new InvalidOperationException("AzuCraftyBoxes' machine supply changed.");
            // The range is read through a delegate, so later config changes reach FrameChests as
            // well.
            FrameChests.Initialize(assembly, () => supplyRange.Value);

            Type hover = assembly.GetType("AzuCraftyBoxes.Patches.OverrideHoverText", true);
            foreach (string name in new[] { "UpdateAddOreSwitchHoverText", "UpdateAddWoodSwitchHoverText" })
            {
                // Both hover-text methods get the same prefix, which decides whether the other
                // plugin's hint is kept.
                harmony.Patch(AccessTools.Method(hover, name),
                    prefix: new HarmonyMethod(typeof(BulkProcessing), nameof(KeepSingleMachineHint)));
            }
            foreach (string name in new[] { "SmelterOnAddOrePatch", "SmelterOnAddFuelPatch", "CookingStationOnAddFuelSwitchPatch" })
            {
                // Those prefixes would supply one machine themselves, so they are bypassed for
                // machines handled here.
                harmony.Patch(AccessTools.Method(assembly.GetType("AzuCraftyBoxes.Patches." + name, true), "Prefix"),
                    prefix: new HarmonyMethod(typeof(BulkProcessing), nameof(SkipSingleMachineSupply)));
            }
        }

        /// <summary>
        /// Runs as a prefix on the other plugin's hover methods; returning false skips them. Its
        /// hint is replaced only when the station is supported, a harvest radius is available, and
        /// the fill-all key is the same key as BulkPickup.Modifier.
        /// </summary>
        private static bool KeepSingleMachineHint(Smelter __0)
        {
            return !Supported(__0) || !BulkPickup.TryGetHarvestRadius(out _, true) ||
                fillAllKey.Value.MainKey != BulkPickup.Modifier;
        }

        /// <summary>
        /// Prefix on the other plugin's own prefixes. Setting __result to true and returning false
        /// makes that prefix report "continue" without running its body, so the game method and the
        /// prefixes in this class decide instead. Heated smelters are always bypassed this way, for
        /// any user; other stations only for the local player on supported stations.
        /// </summary>
        private static bool SkipSingleMachineSupply(Component __0, Humanoid user, ref bool __result)
        {
            if (__0 is Smelter heated && AshlandsHotTubs.Heated(heated))
            {
                __result = true;
                return false;
            }
            if (user != Player.m_localPlayer || !Supported(__0)) return true;
            __result = true;
            return false;
        }

        /// <summary>
        /// Accepts only known prefabs whose component has the expected type. A smelter-type prefab
        /// that carries a CookingStation, or the reverse, is refused; a destroyed or null station
        /// yields false.
        /// </summary>
        internal static bool Supported(Component station)
        {
            return station && Utils.GetPrefabName(station.gameObject) switch
            {
                "piece_spinningwheel" or "windmill" or "smelter" or "blastfurnace"
                    or "eitrrefinery" or "charcoal_kiln" or "piece_FrostKiln" => station is Smelter,
                "piece_oven" or "piece_FrostFoundry" => station is CookingStation,
                _ => false
            };
        }

        /// <summary>
        /// True when the local player is at a supported station, area mode is active, and at least
        /// one same-prefab station in range still has room for ore.
        /// </summary>
        internal static bool AreaAction(Smelter station, Humanoid user)
        {
            return user == Player.m_localPlayer && Supported(station) &&
                BulkPickup.TryGetHarvestRadius(out float radius, false) &&
                Nearby(station, radius).Any(candidate => Room(candidate, false) > 0);
        }

        /// <summary>
        /// Holding interact would call Switch.Interact again every frame. In area mode this returns
        /// false for held presses on supported stations, so one press starts a single Load run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
        private static bool OneOperation(Switch __instance, Humanoid character, bool hold, ref bool __result)
        {
            if (!hold || character != Player.m_localPlayer || !BulkPickup.TryGetHarvestRadius(out _, false))
                return true;
            Component station = (Component)__instance.GetComponentInParent<Smelter>() ??
                __instance.GetComponentInParent<CookingStation>();
            if (!Supported(station)) return true;
            __result = false;
            return false;
        }

        /// <summary>
        /// Only a Smelter or a CookingStation may be passed; any other component fails the cast.
        /// </summary>
        internal static ItemDrop Fuel(Component station)
        {
            return station is Smelter smelter ? smelter.m_fuelItem : ((CookingStation)station).m_fuelItem;
        }

        /// <summary>
        /// Free slots for the next piece, never negative. Fuel is stored as a float, so with
        /// m_maxFuel 20 and 17.5 stored the room is FloorToInt(2.5) = 2. Ore room is m_maxOre minus
        /// the queued count and is always 0 for a CookingStation. An invalid network view gives 0.
        /// </summary>
        internal static int Room(Component station, bool fuel)
        {
            ZNetView view = station.GetComponentInParent<ZNetView>();
            if (!view || !view.IsValid()) return 0;
            return fuel
                ? System.Math.Max(0, Mathf.FloorToInt((station is Smelter smelter ? smelter.m_maxFuel : ((CookingStation)station).m_maxFuel)
                    - view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)))
                : station is Smelter ore ? System.Math.Max(0, ore.m_maxOre - view.GetZDO().GetInt(ZDOVars.s_queued, 0)) : 0;
        }

        /// <summary>
        /// Same-prefab stations of the target's component type within the radius. The HashSet drops
        /// repeats from stations with several colliders. The target sorts first through the key -1,
        /// and the rest follow by squared distance, nearest first.
        /// </summary>
        internal static List<Component> Nearby(Component target, float radius)
        {
            HashSet<Component> result = new HashSet<Component> { target };
            string prefab = Utils.GetPrefabName(target.gameObject);
            foreach (Collider found in Physics.OverlapSphere(target.transform.position, radius))
            {
                Component candidate = found.GetComponentInParent(target.GetType());
                if (candidate && Utils.GetPrefabName(candidate.gameObject) == prefab) result.Add(candidate);
            }
            return result.OrderBy(station => station == target
                ? -1f : (station.transform.position - target.transform.position).sqrMagnitude)
                .ToList();
        }

        /// <summary>
        /// The pull permission for this station is checked before the pack, so a refused prefab is
        /// not taken even from the pack. Favourite pack stacks are skipped. Fuel is then sought in
        /// chests around the station and ore in chests around the player, unless inventoryOnly is
        /// set.
        /// </summary>
        internal static Supply FindSupply(Component station, Player player, ItemDrop ingredient, bool fuel,
            bool inventoryOnly = false)
        {
            string prefab = ingredient.name;
            if (!canPull(Utils.GetPrefabName(station.gameObject), prefab)) return null;
            Inventory bag = player.GetInventory();
            ItemDrop.ItemData item = bag.GetAllItems().FirstOrDefault(candidate =>
                candidate.m_dropPrefab && candidate.m_dropPrefab.name == prefab
                && !FavoriteProtection.IsFavorite(player, candidate));
            if (item != null) return new Supply { Inventory = bag, Item = item };
            if (inventoryOnly) return null;
            var chest = ChestSupply(fuel ? station : player, prefab);
            return chest.Item2 != null ? new Supply { Inventory = chest.Item1, Item = chest.Item2, Chest = chest.Item3 } : null;
        }

        /// <summary>
        /// Single-prefab form, with favourites protected.
        /// </summary>
        internal static (Inventory Inventory, ItemDrop.ItemData Item, object Chest) ChestSupply(Component origin, string prefab)
        {
            return ChestSupply(origin, new[] { prefab }, true);
        }

        /// <summary>
        /// Returns the first chest, in the order the query yields them, that may give any listed
        /// prefab, with its first matching stack; default means none. During hover previews the
        /// per-frame chest cache is read instead of querying chests.
        /// </summary>
        internal static (Inventory Inventory, ItemDrop.ItemData Item, object Chest) ChestSupply(Component origin, string[] prefabs,
            bool protectFavorites)
        {
            if (query == null || pullingPrevented()) return default;
            if (HoverPreviews.Computing) return PreviewSupply(origin, prefabs, protectFavorites);
            foreach (object chest in (IEnumerable)query.Invoke(null, new object[] { origin, supplyRange.Value }))
                foreach (string prefab in prefabs)
                if (canPull((string)chestName.Invoke(chest, null), prefab))
                {
                    Inventory inventory = (Inventory)chestInventory.Invoke(chest, null);
                    if (inventory == null) continue;
                    List<ItemDrop.ItemData> stacks = inventory.GetAllItems().Where(candidate =>
                        candidate.m_dropPrefab && candidate.m_dropPrefab.name == prefab
                        && (!protectFavorites || !FavoriteProtection.IsFavoriteInStorage(candidate))).ToList();
                    // The whole chest's matching count passes through leaveOne, not the chosen
                    // stack's.
                    if (stacks.Count > 0
                        && leaveOne(stacks.Sum(candidate => candidate.m_stack)) > 0)
                        return (inventory, stacks[0], chest);
                }
            return default;
        }

        /// <summary>
        /// Same search as ChestSupply, but reads the cached stacks and counts from FrameChests.
        /// </summary>
        private static (Inventory, ItemDrop.ItemData, object) PreviewSupply(Component origin, string[] prefabs,
            bool protectFavorites)
        {
            foreach (FrameChests.Chest chest in FrameChests.Around(origin))
            foreach (string prefab in prefabs)
            {
                if (!canPull(chest.Name, prefab)) continue;
                FrameChests.Stacks stacks = FrameChests.Of(chest, prefab);
                ItemDrop.ItemData item = protectFavorites ? stacks?.FirstUnprotected : stacks?.First;
                if (item != null && leaveOne(protectFavorites ? stacks.Unprotected : stacks.All) > 0)
                    return (chest.Inventory, item, chest.Source);
            }
            return default;
        }

        /// <summary>
        /// Sum of matching pack stacks, optionally leaving out favourites.
        /// </summary>
        internal static int BagStock(Player player, string prefab, bool protectFavorites)
        {
            return player.GetInventory().GetAllItems().Where(item => item.m_dropPrefab
                && item.m_dropPrefab.name == prefab && (!protectFavorites || !FavoriteProtection.IsFavorite(player, item)))
                .Sum(item => item.m_stack);
        }

        /// <summary>
        /// Total that chests could give around all origins. The counted set keeps a chest seen from
        /// several overlapping origins from being counted twice, and each chest's leaveOne result
        /// is clamped at zero before it is added.
        /// </summary>
        internal static int ChestStock(IEnumerable<Component> origins, string prefab, bool protectFavorites)
        {
            if (query == null || pullingPrevented()) return 0;
            HashSet<Inventory> counted = new HashSet<Inventory>();
            int total = 0;
            if (HoverPreviews.Computing)
            {
                foreach (Component origin in origins)
                foreach (FrameChests.Chest chest in FrameChests.Around(origin))
                {
                    if (chest.Inventory == null || !counted.Add(chest.Inventory) || !canPull(chest.Name, prefab)) continue;
                    FrameChests.Stacks stacks = FrameChests.Of(chest, prefab);
                    total += Math.Max(0, leaveOne(stacks == null ? 0
                        : protectFavorites ? stacks.Unprotected : stacks.All));
                }
                return total;
            }
            foreach (Component origin in origins)
            foreach (object chest in (IEnumerable)query.Invoke(null, new object[] { origin, supplyRange.Value }))
            {
                Inventory inventory = (Inventory)chestInventory.Invoke(chest, null);
                if (inventory == null || !counted.Add(inventory)
                    || !canPull((string)chestName.Invoke(chest, null), prefab)) continue;
                total += Math.Max(0, leaveOne(inventory.GetAllItems().Where(item => item.m_dropPrefab
                    && item.m_dropPrefab.name == prefab
                    && (!protectFavorites || !FavoriteProtection.IsFavoriteInStorage(item))).Sum(item => item.m_stack)));
            }
            return total;
        }

        /// <summary>
        /// For fuel, chests around every nearby station count; for ore only those around the
        /// player, matching where FindSupply looks.
        /// </summary>
        internal static int Stock(Component station, Player player, ItemDrop ingredient, bool fuel, float radius)
        {
            if (!CanPull(station, ingredient.name)) return 0;
            int bag = BagStock(player, ingredient.name, true);
            return bag + ChestStock(fuel ? Nearby(station, radius) : new List<Component> { player }, ingredient.name, true);
        }

        /// <summary>
        /// False when the other plugin is absent, unlike the canPull delegate, which would throw.
        /// </summary>
        internal static bool CanPull(Component station, string prefab)
        {
            return canPull != null && canPull(Utils.GetPrefabName(station.gameObject), prefab);
        }

        internal static void SaveChest(object chest)
        {
            saveChest.Invoke(chest, null);
        }

        /// <summary>
        /// Lets other code see whether a run is in progress.
        /// </summary>
        internal static bool Busy => running;

        /// <summary>
        /// Fuel is fixed per station. For ore, it takes the first allowed conversion input that the
        /// pack can supply, and only then one that a chest can supply, each in m_conversion order.
        /// </summary>
        internal static ItemDrop SelectIngredient(Component station, Player player, bool fuel)
        {
            if (fuel) return Fuel(station);
            List<ItemDrop> recipes = ((Smelter)station).m_conversion.Where(recipe => recipe.m_from
                && ItemAllowed((Smelter)station, recipe.m_from.name)).Select(recipe => recipe.m_from).ToList();
            return recipes.FirstOrDefault(choice => FindSupply(station, player, choice, false, true) != null)
                ?? recipes.FirstOrDefault(choice => FindSupply(station, player, choice, false) != null);
        }

        /// <summary>
        /// Single-machine choice. BagPiece matches any stack, favourites included, and the chest
        /// search runs around the player.
        /// </summary>
        private static ItemDrop SelectSingle(Component station, Player player, bool fuel)
        {
            if (fuel) return Fuel(station);
            List<ItemDrop> recipes = ((Smelter)station).m_conversion.Where(recipe => recipe.m_from
                && ItemAllowed((Smelter)station, recipe.m_from.name)).Select(recipe => recipe.m_from).ToList();
            Inventory bag = player.GetInventory();
            return recipes.FirstOrDefault(choice => BagPiece(bag, choice.name) != null)
                ?? recipes.FirstOrDefault(choice => CanPull(station, choice.name)
                    && ChestSupply(player, choice.name).Item2 != null);
        }

        private static ItemDrop.ItemData BagPiece(Inventory inventory, string prefab)
        {
            return inventory.GetAllItems().FirstOrDefault(candidate =>
                candidate.m_dropPrefab && candidate.m_dropPrefab.name == prefab);
        }

        /// <summary>
        /// Returning true lets the game method run; false replaces it and __result comes from
        /// result. result is cleared before the running check, so an interaction during a run is
        /// consumed with false. When no station has room, the game method runs and shows its own
        /// message. Without area mode, only the clicked station is used and at most one piece is
        /// added.
        /// </summary>
        private static bool Begin(Component station, Humanoid user, ItemDrop.ItemData explicitItem, bool fuel, ref bool result)
        {
            if (user != Player.m_localPlayer || !Supported(station) || canPull == null) return true;
            bool multiple = BulkPickup.TryGetHarvestRadius(out float radius, false);
            List<Component> stations = multiple ? Nearby(station, radius) : new List<Component> { station };
            result = false;
            if (running) return false;
            if (!stations.Any(candidate => Room(candidate, fuel) > 0)) return true;
            Player player = (Player)user;
            ItemDrop ingredient = fuel ? Fuel(station)
                : explicitItem != null ? explicitItem.m_dropPrefab.GetComponent<ItemDrop>() : null;
            // An explicit item must be this station's fuel prefab, or an ore the smelter allows.
            // Anything else goes to the game method.
            if (explicitItem != null && (ingredient == null
                || (fuel ? explicitItem.m_dropPrefab.name != ingredient.name
                    : !ItemAllowed((Smelter)station, ingredient.name))))
                return true;
            ingredient ??= multiple ? SelectIngredient(station, player, fuel)
                : SelectSingle(station, player, fuel);
            // In area mode, only the pull permission is checked here; whether pieces exist is
            // found piece by piece in Load. In single mode, one piece must be available now.
            if (ingredient == null || (multiple
                ? !canPull(Utils.GetPrefabName(station.gameObject), ingredient.name)
                : SinglePiece(station, player, ingredient, fuel, explicitItem) == null))
            {
                // A named shortage message is used only for single-machine fuel; every other miss
                // gets the generic message.
                player.Message(MessageHud.MessageType.Center,
                    fuel && ingredient != null && !multiple
                        ? "$msg_donthaveany " + ingredient.m_itemData.m_shared.m_name
                        : "$msg_noprocessableitems");
                return false;
            }
            result = true;
            // The coroutine runs on the player, so it stops with the player object.
            player.StartCoroutine(Load(stations, player, ingredient, fuel, !multiple, explicitItem));
            return false;
        }

        /// <summary>
        /// Prefers the exact stack the player chose when it is still in the pack, then any pack
        /// stack, then a chest once pulling is allowed.
        /// </summary>
        private static Supply SinglePiece(Component station, Player player, ItemDrop ingredient, bool fuel,
            ItemDrop.ItemData chosen)
        {
            Inventory bag = player.GetInventory();
            if (chosen != null && bag.ContainsItem(chosen)) return new Supply { Inventory = bag, Item = chosen };
            ItemDrop.ItemData item = BagPiece(bag, ingredient.name);
            if (item != null) return new Supply { Inventory = bag, Item = item };
            if (!CanPull(station, ingredient.name)) return null;
            var chest = ChestSupply(fuel ? station : player, ingredient.name);
            return chest.Item2 != null ? new Supply { Inventory = chest.Item1, Item = chest.Item2, Chest = chest.Item3 } : null;
        }

        /// <summary>
        /// __runOriginal is false when an earlier prefix already cancelled the call; these prefixes
        /// then return true and leave that decision alone. Priority First - 1 orders this prefix
        /// just after those at First.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First - 1)]
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
        private static bool Ore(Smelter __instance, Humanoid user, ItemDrop.ItemData item,
            ref bool __result, bool __runOriginal)
        {
            return !__runOriginal || Begin(__instance, user, item, false, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        private static bool FuelSwitch(Smelter __instance, Humanoid user, ItemDrop.ItemData item,
            ref bool __result, bool __runOriginal)
        {
            return !__runOriginal || Begin(__instance, user, item, true, ref __result);
        }

        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
        private static bool CookingFuel(CookingStation __instance, Humanoid user, ItemDrop.ItemData item,
            ref bool __result, bool __runOriginal)
        {
            return !__runOriginal || Begin(__instance, user, item, true, ref __result);
        }

        private static IEnumerator Fill(Component target, Player player, ItemDrop ingredient, bool fuel, float radius)
        {
            return Load(Nearby(target, radius), player, ingredient, fuel, false);
        }

        /// <summary>
        /// Adds pieces to each station until its room, its supply or the owner's acceptance runs
        /// out. Every piece waits for its reply before the next is taken, so at most one piece is
        /// in transit. The finally block clears running even when the coroutine is stopped early.
        /// </summary>
        private static IEnumerator Load(List<Component> stations, Player player, ItemDrop ingredient, bool fuel,
            bool single, ItemDrop.ItemData chosen = null)
        {
            running = true;
            try
            {
                long lastYield = Stopwatch.GetTimestamp();
                foreach (Component station in stations)
                {
                    // In single mode the loop still stops on the first station, because an
                    // accepted piece ends the coroutine.
                    int limit = single ? 1 : Room(station, fuel);
                    for (int index = 0; index < limit; ++index)
                    {
                        // Re-checks every piece, because the station, the player or the station's
                        // fill level can change while replies are awaited.
                        if (!station || !player || player.IsDead() || Room(station, fuel) == 0
                            || (!fuel && !ItemAllowed((Smelter)station, ingredient.name))) break;
                        Supply supply = single ? SinglePiece(station, player, ingredient, fuel, chosen)
                            : FindSupply(station, player, ingredient, fuel);
                        if (supply == null) break;
                        ZNetView view = station.GetComponent<ZNetView>();
                        StationOwnership.TakeOver(view);
                        // The clone with a stack of 1 is what travels and what Return gives back,
                        // so the source stack is never referenced after removal.
                        Addition addition = new Addition {
                            Station = station, Source = supply, Item = supply.Item.Clone(),
                            Owner = view.GetZDO().GetOwner(), ReturnPosition = player.transform.position + Vector3.up,
                            Fuel = fuel
                        };
                        addition.Item.m_stack = 1;
                        // The piece leaves its source before the request is sent; a failed removal
                        // ends this station.
                        if (!supply.Inventory.RemoveOneItem(supply.Item)) break;
                        if (supply.Chest != null) saveChest.Invoke(supply.Chest, null);
                        // The number is stored in Pending before the call, because a local owner's
                        // reply can settle it during InvokeRPC, which is why Accepted is checked
                        // before waiting.
                        int request = ++nextRequest;
                        Pending.Add(request, addition);
                        view.InvokeRPC(addition.Owner, AddRpc, request, ingredient.name, fuel, addition.Item.m_cheated);
                        if (!addition.Accepted.HasValue)
                        {
                            // Waits up to five seconds of game time, one frame at a time.
                            float deadline = Time.time + 5f;
                            while (!addition.Accepted.HasValue && Time.time < deadline) yield return null;
                            lastYield = Stopwatch.GetTimestamp();
                        }
                        if (!addition.Accepted.HasValue)
                        {
                            // On timeout the piece is returned only if the owner has left.
                            // Otherwise the Pending entry stays, so a late reply can still settle
                            // it. Either way the whole run ends.
                            if (StationOwnership.Gone(addition.Owner)) { Pending.Remove(request); Return(addition); }
                            if (player) player.Message(MessageHud.MessageType.Center, "The machine did not respond.");
                            yield break;
                        }
                        Pending.Remove(request);
                        // On refusal the reply handler has already returned the piece, so the run
                        // moves on to the next station.
                        if (!addition.Accepted.Value)
                        {
                            break;
                        }
                        if (single)
                        {
                            if (player) player.Message(MessageHud.MessageType.Center, "$msg_added " + addition.Item.m_shared.m_name);
                            yield break;
                        }
                        // Lets many quickly accepted pieces run in one frame while keeping each
                        // frame's work near FrameBudget.
                        if (Stopwatch.GetTimestamp() - lastYield > FrameBudget)
                        {
                            yield return null;
                            lastYield = Stopwatch.GetTimestamp();
                        }
                    }
                }
            }
            finally { running = false; }
        }

        /// <summary>
        /// Tries the source inventory first. If it is full, the piece is dropped at ReturnPosition,
        /// and a chest is saved only after a successful re-add.
        /// </summary>
        private static void Return(Addition addition)
        {
            if (!addition.Source.Inventory.AddItem(addition.Item))
                ItemDrop.DropItem(addition.Item, 1, addition.ReturnPosition, Quaternion.identity);
            else if (addition.Source.Chest != null)
                saveChest.Invoke(addition.Source.Chest, null);
        }

        /// <summary>
        /// Every supported smelter gets the add RPCs. Windmills also get the two collection RPCs:
        /// CollectRpc runs on the owner, and PickupRpc runs on the requester with the ids it should
        /// pick up.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.Awake))]
        private static void RegisterSmelter(Smelter __instance, ZNetView ___m_nview)
        {
            Register(__instance, ___m_nview);
            if (Utils.GetPrefabName(__instance.gameObject) != "windmill" || !___m_nview.IsValid()) return;
            ___m_nview.Register<int>(CollectRpc, (sender, request) =>
                HarvestOutputPickup.ReceiveCollection(___m_nview,
                    CollectionReceipts.GetOrCreateValue(__instance), sender, request, PickupRpc, outputs =>
                    {
                        // EmptyProcessed spawns the outputs through Smelter.Spawn, where
                        // RememberOutput adds each to this list. The finally block clears it so
                        // later spawns are not recorded.
                        collectionOutputs = outputs;
                        try { EmptyProcessed(__instance, sender); }
                        finally { collectionOutputs = null; }
                    }));
            ___m_nview.Register<int, ZPackage>(PickupRpc, (sender, request, package) =>
            {
                // Accepts ids only for a pending request on this windmill from the owner it was
                // sent to.
                if (PendingCollections.TryGetValue(request, out Collection collection)
                    && collection.Station == __instance && collection.Owner == sender)
                    collection.Outputs = HarvestOutputPickup.ReadIds(package);
            });
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.Awake))]
        private static void RegisterCooking(CookingStation __instance, ZNetView ___m_nview)
        {
            Register(__instance, ___m_nview);
        }

        /// <summary>
        /// Every peer registers both RPCs on each supported station. AddRpc is answered by
        /// whichever peer owns the station, and ReplyRpc settles the requester's Pending entry.
        /// </summary>
        private static void Register(Component station, ZNetView view)
        {
            if (!Supported(station) || !view || !view.IsValid()) return;
            view.Register<int, string, bool, bool>(AddRpc, (sender, request, ingredient, fuel, cheated) =>
                ReceiveAddition(station, view, sender, request, ingredient, fuel, cheated));
            view.Register<int, bool>(ReplyRpc, (sender, request, accepted) =>
            {
                // Stale, foreign or repeated replies find no matching entry and are ignored;
                // removing the entry makes the first valid reply the only one.
                if (!Pending.TryGetValue(request, out Addition addition)
                    || addition.Station != station || addition.Owner != sender) return;
                Pending.Remove(request);
                addition.Accepted = accepted;
                if (accepted)
                {
                    if (!addition.Fuel && station is Smelter smelter)
                    {
                        // The game method ran on the owner, so the requester sets its own add-ore
                        // time and animation locally.
                        AddedOreTime(smelter) = Time.time;
                        if (smelter.m_addOreAnimationDuration > 0f) Animate(smelter, true);
                    }
                }
                else Return(addition);
            });
        }

        /// <summary>
        /// Runs on the receiving peer. The per-sender receipt makes repeats idempotent: the same
        /// request number gets the stored answer again without adding, and an older one is dropped
        /// silently.
        /// </summary>
        private static void ReceiveAddition(Component station, ZNetView view, long sender, int request,
            string ingredient, bool fuel, bool cheated)
        {
            Dictionary<long, (int Request, bool Accepted)> receipts = Receipts.GetOrCreateValue(station);
            if (receipts.TryGetValue(sender, out var previous) && request <= previous.Request)
            {
                if (request == previous.Request) view.InvokeRPC(sender, ReplyRpc, request, previous.Accepted);
                return;
            }
            int room = view.IsValid() ? Room(station, fuel) : 0;
            // Only the current owner accepts, and only when there is room and the ingredient is
            // this station's fuel or an ore the smelter allows.
            bool accepted = view.IsValid() && view.IsOwner() && room > 0
                && (fuel ? Fuel(station) && Fuel(station).name == ingredient
                    : station is Smelter smelter && ItemAllowed(smelter, ingredient));
            if (accepted)
            {
                if (!fuel) AddOre((Smelter)station, sender, ingredient, cheated);
                else if (station is Smelter fueled) AddFuel(fueled, sender);
                else AddCookingFuel((CookingStation)station, sender);
                // The game method may still refuse, so success is judged by the room shrinking:
                // room 3 before and 2 after means accepted, and 3 after means refused.
                accepted = Room(station, fuel) < room;
            }
            receipts[sender] = (request, accepted);
            view.InvokeRPC(sender, ReplyRpc, request, accepted);
        }

        /// <summary>
        /// For windmills in area mode, this replaces emptying with collecting from every nearby
        /// windmill. When a run is already going, the press is consumed and __result is false.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnEmpty))]
        private static bool Collect(Smelter __instance, Humanoid user, ref bool __result)
        {
            if (user != Player.m_localPlayer
                || Utils.GetPrefabName(__instance.gameObject) != "windmill"
                || !BulkPickup.TryGetHarvestRadius(out float radius, false)) return true;
            __result = !running;
            if (!running) ((Player)user).StartCoroutine(CollectNearby(__instance, (Player)user, radius));
            return false;
        }

        /// <summary>
        /// A prefix runs before the new player becomes local. Unless it is the same player, it
        /// clears the run flag and the pending requests, whose pieces and coroutines belonged to
        /// the previous player.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
        [HarmonyPrefix]
        private static void ResetForNewPlayer(Player __instance)
        {
            if (Player.m_localPlayer == __instance) return;
            running = false;
            Pending.Clear();
            PendingCollections.Clear();
        }

        /// <summary>
        /// Adds the area-collect hint to the windmill's hover text.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverEmptyOre))]
        private static void CollectHint(Smelter __instance, ref string __result)
        {
            if (Utils.GetPrefabName(__instance.gameObject) == "windmill")
                __result += BulkPickup.Hint("Collect finished output nearby");
        }

        /// <summary>
        /// Empties nearby windmills one after another. An unowned station is claimed first so the
        /// request has an owner to reach. A missing reply within five seconds ends the whole run,
        /// and each pickup coroutine finishes before the next station is asked.
        /// </summary>
        private static IEnumerator CollectNearby(Smelter target, Player player, float radius)
        {
            running = true;
            try
            {
                foreach (Smelter station in Nearby(target, radius))
                {
                    if (!station || !player || player.IsDead()) yield break;
                    ZNetView view = station.GetComponent<ZNetView>();
                    if (!view || !view.IsValid()) continue;
                    if (view.GetZDO().GetOwner() == 0) view.ClaimOwnership();
                    int request = ++nextRequest;
                    Collection collection = new Collection { Station = station, Owner = view.GetZDO().GetOwner() };
                    PendingCollections.Add(request, collection);
                    view.InvokeRPC(collection.Owner, CollectRpc, request);
                    float deadline = Time.time + 5f;
                    while (collection.Outputs == null && Time.time < deadline) yield return null;
                    PendingCollections.Remove(request);
                    if (collection.Outputs == null) yield break;
                    yield return HarvestOutputPickup.Pickup(player, collection.Outputs, false);
                }
            }
            finally { running = false; }
        }

        /// <summary>
        /// Routes each Instantiate call in Smelter.Spawn through RememberOutput so the created
        /// objects can be recorded. If the expected call is not found, the given message is
        /// reported.
        /// </summary>
        [HarmonyTranspiler]
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
        private static IEnumerable<CodeInstruction> CaptureOutputs(IEnumerable<CodeInstruction> instructions)
        {
            return HarvestOutputPickup.CaptureInstantiate<GameObject>(instructions,
                AccessTools.Method(typeof(BulkProcessing), nameof(RememberOutput)),
                "Smelter's output creation changed.");
        }

        /// <summary>
        /// The list is null outside a collect request, so ordinary spawns are ignored.
        /// </summary>
        private static void RememberOutput(GameObject output)
        {
            collectionOutputs?.Add(output);
        }

    }
}
