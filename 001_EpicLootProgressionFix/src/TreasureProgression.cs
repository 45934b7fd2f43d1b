/*
 * Makes Epic Loot treasure chests use the buyer's unlocked equipment. At purchase time the buyer's
 * unlocked equipment set is encoded onto the spawner's network data. It is then carried through
 * chest spawning and setup in the thread-static Current, and written onto the chest. Spawners that
 * lack a stored set are held until their buyer's set can be captured. Chests that were never
 * checked are corrected the first time an open or take-all response reaches this client.
 * Initialize must run before any patched method, because it sets the logger and the
 * treasure-reading delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

internal static class TreasureProgression
{
    /// <summary>
    /// Written by name, and read back either by this name or by HistoryHash, its precomputed stable
    /// hash.
    /// </summary>
    private const string HistoryKey = "valheim.epiclootprogressionfix.treasure-history";
    /// <summary>
    /// Set to 1 once a chest has been set up or corrected in crafting mode, so Legacy skips it
    /// afterwards.
    /// </summary>
    private const string CheckedKey = "valheim.epiclootprogressionfix.treasure-checked";
    /// <summary>
    /// Encode writes this first, and Decode rejects any other value.
    /// </summary>
    private const int Version = 1;
    private static readonly int HistoryHash = HistoryKey.GetStableHashCode();
    /// <summary>
    /// Legacy uses these chest entries: a non-empty biome marks a treasure chest, and the found
    /// flag excludes chests already found.
    /// </summary>
    private static readonly int TreasureBiomeKey = "TreasureMapChest.Biome".GetStableHashCode();
    private static readonly int FoundKey = "TreasureMapChest.HasBeenFound".GetStableHashCode();
    /// <summary>
    /// Delegates to non-public game methods that Repair calls to reload a chest, persist it and
    /// signal that its inventory changed.
    /// </summary>
    private static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));
    private static readonly Action<Container> Save = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "Save"));
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
    /// <summary>
    /// Ids of chests or spawners already logged as waiting, so each warning or error is logged once
    /// until that entry is resolved.
    /// </summary>
    private static readonly HashSet<ZDOID> Waiting = new();
    /// <summary>
    /// Caches TryReadTreasure per ZDO, keyed with the data revision. A null Info means the read
    /// failed, and it is cached too.
    /// </summary>
    private static readonly Dictionary<ZDOID, (uint Revision, TreasureMapChestInfo Info)> LegacyTreasures = new();
    private static ReadTreasure readTreasure;
    private static ManualLogSource logger;
    /// <summary>
    /// The history for the spawn or setup in progress on this thread. Prefixes save the previous
    /// value in __state, and the EndScope finalizer restores it even when the call throws. While it
    /// is set, Legacy reports false.
    /// </summary>
    [ThreadStatic]
    internal static BuyerHistory Current;

    /// <summary>
    /// A buyer id plus the equipment prefab names that buyer had unlocked, compared ordinally.
    /// </summary>
    internal sealed class BuyerHistory
    {
        internal readonly long BuyerId;
        internal readonly HashSet<string> Unlocked;

        internal BuyerHistory(long buyerId, IEnumerable<string> unlocked)
        {
            BuyerId = buyerId;
            Unlocked = new HashSet<string>(unlocked, StringComparer.Ordinal);
        }

        /// <summary>
        /// Layout is version, buyer id, count, then names in ordinal order, so equal sets always
        /// encode to equal bytes.
        /// </summary>
        internal byte[] Encode()
        {
            ZPackage package = new();
            package.Write(Version);
            package.Write(BuyerId);
            package.Write(Unlocked.Count);
            foreach (string item in Unlocked.OrderBy(item => item, StringComparer.Ordinal)) package.Write(item);
            return package.GetArray();
        }

        /// <summary>
        /// Returns null for null input. It throws InvalidDataException on a mismatched version or
        /// buyer, a count outside 0..4096, an empty name or one over 128 characters, or leftover
        /// bytes. For example, bytes encoded for buyer 42 but decoded with buyerId 7 throw.
        /// </summary>
        internal static BuyerHistory Decode(byte[] bytes, long buyerId)
        {
            if (bytes is null) return null;
            // The size limit is checked before any parsing begins.
            if (bytes.Length > 65536) throw new InvalidDataException("Treasure crafting history is too large.");
            ZPackage package = new(bytes);
            if (package.ReadInt() != Version || package.ReadLong() != buyerId) throw new InvalidDataException("Treasure crafting history does not match its buyer or version.");
            int count = package.ReadInt();
            if (count is < 0 or > 4096) throw new InvalidDataException("Invalid treasure crafting-history count.");
            List<string> unlocked = new(count);
            for (int i = 0; i < count; i++)
            {
                string item = package.ReadString();
                if (string.IsNullOrEmpty(item) || item.Length > 128) throw new InvalidDataException("Invalid treasure equipment name.");
                unlocked.Add(item);
            }
            // Every byte must have been consumed; trailing data is treated as corrupt.
            if (package.GetPos() != package.Size()) throw new InvalidDataException("Unexpected treasure crafting-history data.");
            return new BuyerHistory(buyerId, unlocked);
        }
    }

    /// <summary>
    /// The controller type is looked up by name with throwOnError set, so a missing type fails
    /// initialization instead of leaving patches half-applied.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        logger = log;
        Type spawnController = typeof(TreasureMapChest).Assembly.GetType("EpicLoot.Adventure.AdventureSpawnController", true);
        readTreasure = AccessTools.MethodDelegate<ReadTreasure>(AccessTools.Method(spawnController, "TryReadTreasure"));
        harmony.Patch(AccessTools.Method(typeof(TreasureMapsAdventureFeature), nameof(TreasureMapsAdventureFeature.CreateTreasureSpawner)), new HarmonyMethod(typeof(TreasureProgression), nameof(BeforePurchase)));
        harmony.Patch(AccessTools.Method(spawnController, "SetTreasure"), new HarmonyMethod(typeof(TreasureProgression), nameof(RecordBuyer)));
        harmony.Patch(AccessTools.Method(spawnController, "Update"), new HarmonyMethod(typeof(TreasureProgression), nameof(PrepareLegacySpawner)));
        // The finalizer restores Current whether SpawnChest returns, is skipped or throws.
        harmony.Patch(AccessTools.Method(spawnController, "SpawnChest"), new HarmonyMethod(typeof(TreasureProgression), nameof(BeforeSpawn)), finalizer: new HarmonyMethod(typeof(TreasureProgression), nameof(EndScope)));
        harmony.Patch(AccessTools.Method(typeof(TreasureMapChest), nameof(TreasureMapChest.Setup)), new HarmonyMethod(typeof(TreasureProgression), nameof(BeforeSetup)), new HarmonyMethod(typeof(TreasureProgression), nameof(AfterSetup)), finalizer: new HarmonyMethod(typeof(TreasureProgression), nameof(EndScope)));
        // Runs first so that a cleared granted flag is seen before any other prefix.
        foreach (string method in new[] { "RPC_OpenResponse", "RPC_TakeAllResponse" })
            harmony.Patch(AccessTools.Method(typeof(Container), method), new HarmonyMethod(typeof(TreasureProgression), nameof(BeforeCollection)) { priority = Priority.First });
    }

    /// <summary>
    /// Only the local player's history can be captured. The result is null unless CraftingHistory
    /// is ready and buyerId is the local player's id.
    /// </summary>
    internal static BuyerHistory Capture(long buyerId) => CraftingHistory.Ready && Player.m_localPlayer.GetPlayerID() == buyerId ? new BuyerHistory(buyerId, EpicLoot.GatedItemType.GatedItemTypeHelper.AllItemsWithDetails.Keys.Where(CraftingHistory.IsUnlocked)) : null;

    /// <summary>
    /// In crafting mode, when the local player's history cannot be captured, this shows a message,
    /// forces the result to false and skips the original, so no treasure spawner is created. With
    /// no local player, id 0 is checked.
    /// </summary>
    private static bool BeforePurchase(ref bool __result)
    {
        if (!Eligibility.CraftingMode || Capture(Player.m_localPlayer?.GetPlayerID() ?? 0L) is not null) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Treasure purchase is waiting for your crafting history to load.");
        logger.LogError("Treasure purchase refused before payment: the buyer's crafting history is unavailable.");
        __result = false;
        return false;
    }

    /// <summary>
    /// __0 is the treasure info passed to SetTreasure. The method throws instead of leaving a
    /// spawner with no stored history.
    /// </summary>
    private static void RecordBuyer(MonoBehaviour __instance, TreasureMapChestInfo __0)
    {
        if (!Eligibility.CraftingMode) return;
        BuyerHistory history = Capture(__0.PlayerID) ?? throw new InvalidOperationException("Treasure spawner must capture its actual buyer's crafting history.");
        __instance.GetComponent<ZNetView>().GetZDO().Set(HistoryKey, history.Encode());
    }

    /// <summary>
    /// Lets Update run for spawners that already hold history bytes or have no valid view.
    /// Otherwise it reads the treasure info through the cache, and info that is unreadable or has a
    /// zero PlayerID passes through. If the buyer's history is unavailable, Update is skipped, so
    /// the spawner waits frame by frame.
    /// </summary>
    private static bool PrepareLegacySpawner(MonoBehaviour __instance)
    {
        if (!Eligibility.CraftingMode) return true;
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view && view.IsValid())
        {
            byte[] bytes = view.GetZDO().GetByteArray(HistoryHash);
            if (bytes is { Length: > 0 }) return true;
        }
        else return true;
        ZDO data = view.GetZDO();
        // The treasure is re-read only when the ZDO's data revision differs from the cached one.
        if (!LegacyTreasures.TryGetValue(data.m_uid, out (uint Revision, TreasureMapChestInfo Info) cached) || cached.Revision != data.DataRevision) LegacyTreasures[data.m_uid] = cached = (data.DataRevision, readTreasure(data, out TreasureMapChestInfo info) ? info : null);
        TreasureMapChestInfo loaded = cached.Info;
        if (loaded == null || loaded.PlayerID == 0L) return true;
        BuyerHistory captured = Capture(loaded.PlayerID);
        if (captured == null)
        {
            // Only the owner logs, and only the first time this spawner starts waiting.
            if (view.IsOwner() && Waiting.Add(data.m_uid)) logger.LogWarning($"Legacy {loaded.Biome} treasure {loaded.Interval + 1} waits for buyer {loaded.PlayerID}'s crafting history.");
            return false;
        }
        // Takes ownership of the spawner before writing its history and clearing the caches.
        view.ClaimOwnership();
        data.Set(HistoryKey, captured.Encode());
        Waiting.Remove(data.m_uid);
        LegacyTreasures.Remove(data.m_uid);
        return true;
    }

    /// <summary>
    /// A missing or empty history skips SpawnChest. This is the same empty state that
    /// PrepareLegacySpawner treats as needing a capture.
    /// </summary>
    private static bool BeforeSpawn(MonoBehaviour __instance, TreasureMapChestInfo __0, out BuyerHistory __state)
    {
        __state = Current;
        if (!Eligibility.CraftingMode) return true;
        ZDO data = __instance.GetComponent<ZNetView>().GetZDO();
        try
        {
            byte[] bytes = data.GetByteArray(HistoryKey);
            if (bytes is null || bytes.Length == 0) return false;
            Current = BuyerHistory.Decode(bytes, __0.PlayerID);
            return true;
        }
        catch (Exception error)
        {
            // Clearing to an empty array makes PrepareLegacySpawner capture the buyer's current
            // history on a later Update, after which spawning proceeds.
            data.Set(HistoryKey, Array.Empty<byte>());
            Waiting.Add(data.m_uid);
            logger.LogError($"Treasure crafting history was unreadable, so the treasure waits for buyer {__0.PlayerID}'s current one: {error.GetBaseException().Message}");
            return false;
        }
    }

    /// <summary>
    /// Reuses Current when it belongs to playerID, as set by BeforeSpawn from the stored
    /// purchase-time history; otherwise it captures afresh. The chosen history is written onto the
    /// chest, and the method throws when none exists.
    /// </summary>
    private static bool BeforeSetup(TreasureMapChest __instance, long playerID, out BuyerHistory __state)
    {
        __state = Current;
        if (!Eligibility.CraftingMode) return true;
        BuyerHistory history = Current?.BuyerId == playerID ? Current : Capture(playerID);
        if (history == null) throw new InvalidOperationException("Treasure setup has no crafting history for its buyer.");
        Current = history;
        __instance.GetComponent<ZNetView>().GetZDO().Set(HistoryKey, history.Encode());
        return true;
    }

    /// <summary>
    /// Marks the chest as checked only when Setup actually ran.
    /// </summary>
    private static void AfterSetup(TreasureMapChest __instance, bool __runOriginal)
    {
        if (__runOriginal && Eligibility.CraftingMode) __instance.GetComponent<ZNetView>().GetZDO().Set(CheckedKey, 1);
    }

    /// <summary>
    /// Restores the Current value that the matching prefix saved.
    /// </summary>
    private static void EndScope(BuyerHistory __state) => Current = __state;

    /// <summary>
    /// True only in crafting mode, outside any spawn or setup scope, for a valid treasure chest
    /// that is neither found nor checked. It also returns the view and ZDO for Repair.
    /// </summary>
    private static bool Legacy(Container chest, out ZNetView view, out ZDO data)
    {
        view = chest ? GameFields.ContainerView(chest) : null;
        data = view && view.IsValid() ? view.GetZDO() : null;
        return Eligibility.CraftingMode && Current is null && data is not null && !string.IsNullOrEmpty(data.GetString(TreasureBiomeKey)) && !data.GetBool(FoundKey) && data.GetInt(CheckedKey) != 1;
    }

    /// <summary>
    /// When granted is set and the chest still needs correction that Repair cannot finish, granted
    /// is cleared and false is returned, so the original response handler is skipped.
    /// </summary>
    private static bool BeforeCollection(Container __instance, ref bool granted) => !granted || !Legacy(__instance, out _, out _) || Repair(__instance) ? true : granted = false;

    /// <summary>
    /// Takes the buyer from the chest's creator id and prefers that buyer's stored purchase-time
    /// history when present. It then takes ownership and rewrites locked equipment. Success stores
    /// the history and marks the chest checked, while any failure restores the contents and returns
    /// false.
    /// </summary>
    private static bool Repair(Container chest)
    {
        if (!Legacy(chest, out ZNetView view, out ZDO storedData)) return true;
        BuyerHistory buyer = Capture(storedData.GetLong(ZDOVars.s_creator));
        if (buyer == null)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This treasure needs its buyer's crafting history before it can be collected.");
            return false;
        }
        BuyerHistory outer = Current;
        Inventory inventory = null;
        ItemDrop.ItemData[] originalInventory = null;
        byte[] originalItems = null;
        bool mutated = false;
        try
        {
            byte[] bytes = storedData.GetByteArray(HistoryHash);
            // Decode throws if the stored bytes belong to another buyer; the catch below handles
            // that.
            if (bytes is not null) buyer = BuyerHistory.Decode(bytes, buyer.BuyerId);
            view.ClaimOwnership();
            if (!view.IsOwner()) throw new InvalidOperationException("Treasure ownership was not granted to its buyer.");
            // Setting Current also makes Legacy false for any nested open or take-all call during
            // the repair.
            Current = buyer;
            Load(chest);
            inventory = GameFields.ContainerInventory(chest);
            // Replacements are collected first and applied only after the whole scan, so a throw
            // during the scan leaves the inventory untouched.
            List<(int Slot, ItemDrop.ItemData Replacement)> replacements = new();
            List<ItemDrop.ItemData> items = inventory.GetAllItems();
            // Snapshots of the item list and the saved item bytes, used for rollback.
            originalInventory = items.ToArray();
            byte[] storedItems = storedData.GetByteArray(ZDOVars.s_items);
            originalItems = storedItems is null ? null : storedItems.ToArray();
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                // Skips items that are not eligible magic types, unidentified items and items the
                // buyer has unlocked.
                if (!EpicLoot.EpicLoot.IsAllowedMagicItemType(item) || item.IsUnidentified() || buyer.Unlocked.Contains(item.m_dropPrefab.name)) continue;
                MagicItem editedData = item.GetMagicItem();
                // Socketed, augmented or tempered items abort the whole correction rather than
                // lose those edits.
                if (editedData?.Sockets.Any(socket => socket is not null) == true || editedData?.AugmentedEffectIndices.Count > 0 || editedData?.TemperedEffectIndices.Count > 0)
                    throw new InvalidDataException("Unopened treasure contains edited equipment; its original contents were preserved.");
                List<string> eligible = Eligibility.Candidates(item.m_dropPrefab.name);
                if (eligible.Count == 0) throw new InvalidOperationException("Craft eligible equipment before collecting this treasure; its original contents were preserved.");
                // The int overload of Random.Range excludes its upper bound, so with 3 candidates
                // it picks index 0, 1 or 2.
                string picked = eligible[UnityEngine.Random.Range(0, eligible.Count)];
                ItemDrop.ItemData replacement;
                // Items without magic data get a plain clone of the picked prefab; magic items are
                // re-rolled below.
                if (editedData is null)
                {
                    replacement = ObjectDB.instance.GetItemPrefab(picked).GetComponent<ItemDrop>().m_itemData.Clone();
                }
                else
                {
                    // A one-entry table whose only drop is the picked item.
                    LootTable table = LootTable.Simple("Treasure progression", new[] { new float[] { 1f, 100f } }, new[] { new LootDrop { Item = picked, Weight = 1f } });
                    // The roll keeps the original item's rarity.
                    List<ItemDrop.ItemData> rolled = LootRoller.RollLootNoTableWithSpecifics(chest.transform.position, new List<LootTable> { table }, 1, item.GetRarity(), false, 1);
                    if (rolled.Count != 1) throw new InvalidOperationException("Treasure replacement did not produce exactly one eligible item.");
                    replacement = rolled[0];
                }
                // The replacement takes over the original slot, stack size and quality.
                replacement.m_gridPos = item.m_gridPos;
                replacement.m_stack = item.m_stack;
                replacement.m_quality = item.m_quality;
                replacements.Add((i, replacement));
            }
            foreach ((int slot, ItemDrop.ItemData replacement) in replacements) items[slot] = replacement;
            // Rollback is needed only once the list has actually been changed.
            mutated = replacements.Count > 0;
            if (replacements.Count > 0) Changed(inventory, true, true);
            Save(chest);
            storedData.Set(HistoryKey, buyer.Encode());
            storedData.Set(CheckedKey, 1);
            Waiting.Remove(storedData.m_uid);
            if (replacements.Count > 0) logger.LogInfo($"Corrected {replacements.Count} unopened treasure equipment item(s) for buyer {buyer.BuyerId}; their rarities and other contents were retained.");
            return true;
        }
        catch (Exception error)
        {
            // Puts the original items back, then restores the saved item bytes, or saves the
            // restored list if the chest had none.
            if (mutated)
            {
                List<ItemDrop.ItemData> currentItems = inventory.GetAllItems();
                currentItems.Clear();
                currentItems.AddRange(originalInventory);
                if (originalItems is not null) storedData.Set(ZDOVars.s_items, originalItems);
                else Save(chest);
            }
            // Logs only the first failure per chest, but the player sees the message every time.
            if (Waiting.Add(storedData.m_uid)) logger.LogError($"Treasure correction failed: {error.GetBaseException().Message}");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, error.GetBaseException().Message);
            return false;
        }
        finally
        {
            // Restores whatever scope was active before the repair.
            Current = outer;
        }
    }

    /// <summary>
    /// Shape of AdventureSpawnController.TryReadTreasure, bound in Initialize.
    /// </summary>
    private delegate bool ReadTreasure(ZDO data, out TreasureMapChestInfo treasure);
}
