/*
 * Makes treasure-map equipment follow the buyer's crafting progression. It records which equipment
 * the buyer has unlocked and repairs older unopened chests that lack that record. A purchase is
 * refused until the buyer's history is loaded. The spawner's network data then stores the encoded
 * history, older spawners get it filled in or pause, and SpawnChest and chest Setup run with the
 * history held in the thread-static Current. Prefix/finalizer pairs save and restore Current
 * around these scopes so they can nest. Chests not marked as checked at the current version get
 * their ineligible equipment replaced before their inventory is read or an open or take-all
 * response is accepted. If that fails, access is blocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using EpicLoot;
using EpicLoot.Adventure;
using EpicLoot.Adventure.Feature;
using EpicLoot.GatedItemType;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  internal static class TreasureProgression
  {
    /// <summary>
    /// Immutable snapshot of one buyer's unlocked equipment names; Unlocked uses ordinal
    /// comparison.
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
      /// Names are written in ordinal order, so the same set always encodes to the same bytes.
      /// </summary>
      internal byte[] Encode()
      {
        var package = new ZPackage();
        package.Write(Version);
        package.Write(BuyerId);
        package.Write(Unlocked.Count);
        foreach (var item in Unlocked.OrderBy(item => item, StringComparer.Ordinal)) package.Write(item);
        return package.GetArray();
      }

      /// <summary>
      /// Returns null when nothing is stored. It throws on a version or buyer mismatch, on more
      /// than 64 KiB or 4096 entries, on names that are empty or longer than 128 characters, and on
      /// trailing bytes.
      /// </summary>
      internal static BuyerHistory Decode(byte[] bytes, long buyerId)
      {
        if (bytes == null) return null;
        if (bytes.Length > 64 * 1024)
          throw new InvalidDataException("Treasure crafting history is too large.");
        var package = new ZPackage(bytes);
        if (package.ReadInt() != Version || package.ReadLong() != buyerId)
          throw new InvalidDataException("Treasure crafting history does not match its buyer or version.");
        var count = package.ReadInt();
        if (count < 0 || count > 4096) throw new InvalidDataException("Invalid treasure crafting-history count.");
        var unlocked = new List<string>(count);
        for (var index = 0; index < count; index++)
        {
          var item = package.ReadString();
          if (string.IsNullOrEmpty(item) || item.Length > 128)
            throw new InvalidDataException("Invalid treasure equipment name.");
          unlocked.Add(item);
        }
        if (package.GetPos() != package.Size())
          throw new InvalidDataException("Unexpected treasure crafting-history data.");
        return new BuyerHistory(buyerId, unlocked);
      }
    }

    private delegate bool ReadTreasure(ZDO data, out TreasureMapChestInfo treasure);

    private const string HistoryKey = "valheim.epiclootprogressionfix.treasure-history";
    private const string CheckedKey = "valheim.epiclootprogressionfix.treasure-checked";
    private const int Version = 1;
    /// <summary>
    /// Keys of the chest data fields that mark an unfound treasure chest, used by Legacy.
    /// </summary>
    private static readonly int TreasureBiomeKey = "TreasureMapChest.Biome".GetStableHashCode();
    private static readonly int FoundKey = "TreasureMapChest.HasBeenFound".GetStableHashCode();
    private static ReadTreasure readTreasure;
    private static ManualLogSource logger;
    private static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(
      AccessTools.Method(typeof(Container), "Load"));
    private static readonly Action<Container> Save = AccessTools.MethodDelegate<Action<Container>>(
      AccessTools.Method(typeof(Container), nameof(Container.Save)));
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
      AccessTools.Method(typeof(Inventory), "Changed"));
    /// <summary>
    /// Ids of objects that have already logged a wait or failure. HashSet.Add returns false for a
    /// repeat, so each object logs once until it succeeds and is removed.
    /// </summary>
    private static readonly HashSet<ZDOID> Waiting = new HashSet<ZDOID>();

    /// <summary>
    /// Each thread has its own value; a non-null Current means a spawn, setup or repair is in
    /// progress.
    /// </summary>
    [ThreadStatic]
    internal static BuyerHistory Current;

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
      logger = log;
      // Found by name, with throwOnError true, which is why these patches are applied manually
      // rather than by attribute.
      var spawnController = typeof(TreasureMapChest).Assembly.GetType(
        "EpicLoot.Adventure.AdventureSpawnController", true);
      readTreasure = AccessTools.MethodDelegate<ReadTreasure>(
        AccessTools.Method(spawnController, "TryReadTreasure"));
      harmony.Patch(AccessTools.Method(typeof(TreasureMapsAdventureFeature), "CreateTreasureSpawner"),
        prefix: new HarmonyMethod(typeof(TreasureProgression), nameof(BeforePurchase)));
      harmony.Patch(AccessTools.Method(spawnController, "SetTreasure"),
        prefix: new HarmonyMethod(typeof(TreasureProgression), nameof(RecordBuyer)));
      harmony.Patch(AccessTools.Method(spawnController, "Update"),
        prefix: new HarmonyMethod(typeof(TreasureProgression), nameof(PrepareLegacySpawner)));
      harmony.Patch(AccessTools.Method(spawnController, "SpawnChest"),
        prefix: new HarmonyMethod(typeof(TreasureProgression), nameof(BeforeSpawn)),
        finalizer: new HarmonyMethod(typeof(TreasureProgression), nameof(EndScope)));
      harmony.Patch(AccessTools.Method(typeof(TreasureMapChest), nameof(TreasureMapChest.Setup)),
        prefix: new HarmonyMethod(typeof(TreasureProgression), nameof(BeforeSetup)),
        postfix: new HarmonyMethod(typeof(TreasureProgression), nameof(AfterSetup)),
        finalizer: new HarmonyMethod(typeof(TreasureProgression), nameof(EndScope)));
      // Priority.First makes these prefixes run before other prefixes, so a chest is repaired
      // before other patches see its contents.
      harmony.Patch(AccessTools.Method(typeof(Container), nameof(Container.GetInventory)),
        prefix: new HarmonyMethod(typeof(TreasureProgression), nameof(BeforeInventory)) { priority = Priority.First });
      foreach (var methodName in new[] { "RPC_OpenResponse", "RPC_TakeAllResponse" })
        harmony.Patch(AccessTools.Method(typeof(Container), methodName),
          prefix: new HarmonyMethod(typeof(TreasureProgression), nameof(BeforeCollection))
          { priority = Priority.First });
    }

    /// <summary>
    /// Returns null unless crafting history is ready and the local player is the buyer, so only the
    /// buyer's own client can produce their history.
    /// </summary>
    private static BuyerHistory Capture(long buyerId)
    {
      if (!CraftingHistory.Ready || Player.m_localPlayer == null ||
          Player.m_localPlayer.GetPlayerID() != buyerId) return null;
      return new BuyerHistory(
        buyerId,
        GatedItemTypeHelper.AllItemsWithDetails.Keys.Where(CraftingHistory.IsUnlocked));
    }

    /// <summary>
    /// Returning false with __result false cancels spawner creation before payment. With no local
    /// player, Capture(0) returns null and the purchase is refused.
    /// </summary>
    private static bool BeforePurchase(ref bool __result)
    {
      if (!Eligibility.CraftingMode ||
          Capture(Player.m_localPlayer?.GetPlayerID() ?? 0L) != null) return true;
      Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
        "Treasure purchase is waiting for your crafting history to load.");
      logger.LogError("Treasure purchase refused before payment: the buyer's crafting history is unavailable.");
      __result = false;
      return false;
    }

    private static void RecordBuyer(MonoBehaviour __instance, TreasureMapChestInfo __0)
    {
      if (!Eligibility.CraftingMode) return;
      var history = Capture(__0.PlayerID) ??
        throw new InvalidOperationException(
          "Treasure spawner must capture its actual buyer's crafting history.");
      // The history travels with the spawner's network data, so whichever client later spawns the
      // chest uses the buyer's unlocks.
      __instance.GetComponent<ZNetView>().GetZDO().Set(HistoryKey, history.Encode());
    }

    /// <summary>
    /// Handles spawners created without a stored history. Returning false skips Update for that
    /// call, and the check is retried on the next call until the buyer's client supplies the
    /// history.
    /// </summary>
    private static bool PrepareLegacySpawner(MonoBehaviour __instance)
    {
      if (!Eligibility.CraftingMode) return true;
      var view = __instance.GetComponent<ZNetView>();
      if (!(bool)view || !view.IsValid() ||
          !readTreasure(view.GetZDO(), out var treasure) || treasure.PlayerID == 0L) return true;

      var data = view.GetZDO();
      if (data.GetByteArray(HistoryKey) != null) return true;
      var history = Capture(treasure.PlayerID);
      if (history == null)
      {
        // Only the owner logs, so other clients that see the same spawner stay quiet.
        if (view.IsOwner() && Waiting.Add(data.m_uid))
          logger.LogWarning(
            $"Legacy {treasure.Biome} treasure {treasure.Interval + 1} waits for buyer {treasure.PlayerID}'s crafting history.");
        return false;
      }

      // Ownership is claimed before the write so this client's data becomes the copy that is kept.
      view.ClaimOwnership();
      data.Set(HistoryKey, history.Encode());
      Waiting.Remove(data.m_uid);
      return true;
    }

    /// <summary>
    /// __state is set before any early return, so the EndScope finalizer restores the previous
    /// Current on every path, including exceptions.
    /// </summary>
    private static bool BeforeSpawn(MonoBehaviour __instance, TreasureMapChestInfo __0, out BuyerHistory __state)
    {
      __state = Current;
      if (!Eligibility.CraftingMode) return true;
      var data = __instance.GetComponent<ZNetView>().GetZDO();
      try
      {
        var buyer = BuyerHistory.Decode(data.GetByteArray(HistoryKey), __0.PlayerID);
        // With no history stored, SpawnChest is skipped; PrepareLegacySpawner fills the history in
        // later.
        if (buyer == null) return false;
        Current = buyer;
        return true;
      }
      catch (Exception exception)
      {
        if (Waiting.Add(data.m_uid))
          logger.LogError("Treasure generation deferred: " + exception.GetBaseException().Message);
        return false;
      }
    }

    private static bool BeforeSetup(TreasureMapChest __instance, long playerID, out BuyerHistory __state)
    {
      __state = Current;
      if (!Eligibility.CraftingMode) return true;
      // Reuses the scope from BeforeSpawn when the buyer ids match. Otherwise it captures locally,
      // which works only on the buyer's client.
      var history = Current?.BuyerId == playerID ? Current : Capture(playerID);
      if (history == null) throw new InvalidOperationException("Treasure setup has no crafting history for its buyer.");
      Current = history;
      __instance.GetComponent<ZNetView>().GetZDO().Set(HistoryKey, history.Encode());
      return true;
    }

    private static void AfterSetup(TreasureMapChest __instance, bool __runOriginal)
    {
      // The checked marker is written only if Setup actually ran, so Legacy later leaves these
      // chests alone.
      if (__runOriginal && Eligibility.CraftingMode)
        __instance.GetComponent<ZNetView>().GetZDO().Set(CheckedKey, Version);
    }

    private static void EndScope(BuyerHistory __state) => Current = __state;

    /// <summary>
    /// True for an unfound treasure chest not yet checked at this version, outside any active
    /// scope. `chest ?` and `view &amp;&amp;` use Unity's destroyed-object test.
    /// </summary>
    private static bool Legacy(Container chest, out ZNetView view, out ZDO data)
    {
      view = chest ? chest.GetComponent<ZNetView>() : null;
      data = view && view.IsValid() ? view.GetZDO() : null;
      return Eligibility.CraftingMode && Current == null && data != null &&
             !string.IsNullOrEmpty(data.GetString(TreasureBiomeKey)) &&
             !data.GetBool(FoundKey) && data.GetInt(CheckedKey) != Version;
    }

    private static void BeforeInventory(Container __instance)
    {
      // Only the buyer, identified by the chest's creator id, triggers a repair here. A failed
      // repair throws, which aborts GetInventory.
      if (Legacy(__instance, out _, out var data) &&
          Player.m_localPlayer != null &&
          Player.m_localPlayer.GetPlayerID() == data.GetLong(ZDOVars.s_creator) &&
          !Repair(__instance))
        throw new InvalidOperationException("Treasure collection is waiting for its buyer's equipment correction.");
    }

    private static bool BeforeCollection(Container __instance, ref bool granted)
    {
      // Refused or already-valid responses pass unchanged. A failed repair turns the response into
      // a refusal and skips the original.
      if (!granted || !Legacy(__instance, out _, out _)) return true;
      if (Repair(__instance)) return true;
      granted = false;
      return false;
    }

    private static bool Repair(Container chest)
    {
      // Returns true when nothing needs repair or the repair succeeded.
      if (!Legacy(chest, out var view, out var data)) return true;
      var buyer = Capture(data.GetLong(ZDOVars.s_creator));
      if (buyer == null)
      {
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
          "This treasure needs its buyer's crafting history before it can be collected.");
        return false;
      }

      var previousScope = Current;
      Inventory inventory = null;
      ItemDrop.ItemData[] realInventory = null;
      byte[] realItems = null;
      var changed = false;
      try
      {
        var history = data.GetByteArray(HistoryKey);
        // A stored history takes precedence over the live capture. Decode throws if it belongs to
        // another buyer, and the catch block handles that.
        if (history != null) buyer = BuyerHistory.Decode(history, buyer.BuyerId);
        view.ClaimOwnership();
        if (!view.IsOwner()) throw new InvalidOperationException("Treasure ownership was not granted to its buyer.");
        // While Current is set, Legacy returns false, so the GetInventory and RPC prefixes do not
        // re-enter Repair during the load and save.
        Current = buyer;
        Load(chest);
        inventory = GameFields.ContainerInventory(chest);
        var replacements = new List<(int Index, ItemDrop.ItemData Item)>();
        var items = inventory.GetAllItems();
        // Snapshots of the loaded items and of the raw stored bytes, kept for rollback in the
        // catch block.
        realInventory = items.ToArray();
        var rawItems = data.GetByteArray(ZDOVars.s_items);
        realItems = rawItems?.ToArray();
        for (var index = 0; index < items.Count; index++)
        {
          var item = items[index];
          // Skips items that are not eligible magic item types, unidentified items, and items the
          // buyer has already unlocked.
          if (!EpicLoot.EpicLoot.IsAllowedMagicItemType(item) || item.IsUnidentified() ||
              buyer.Unlocked.Contains(item.m_dropPrefab.name)) continue;
          var magic = item.GetMagicItem();
          // Socketed, augmented or tempered items count as edited, so the whole repair is
          // abandoned rather than losing those changes.
          if (magic != null && (magic.Sockets.Any(socket => socket != null) ||
                                magic.AugmentedEffectIndices.Count > 0 ||
                                magic.TemperedEffectIndices.Count > 0))
            throw new InvalidDataException(
              "Unopened treasure contains edited equipment; its original contents were preserved.");
          var candidates = Eligibility.Candidates(item.m_dropPrefab.name);
          if (candidates.Count == 0)
            throw new InvalidOperationException(
              "Craft eligible equipment before collecting this treasure; its original contents were preserved.");
          // Random.Range with int bounds excludes the upper bound; with 3 candidates it picks
          // index 0, 1 or 2.
          var itemName = candidates[UnityEngine.Random.Range(0, candidates.Count)];
          ItemDrop.ItemData replacement;
          if (magic == null)
          {
            replacement = ObjectDB.instance.GetItemPrefab(itemName).GetComponent<ItemDrop>().m_itemData.Clone();
          }
          else
          {
            // A one-entry table makes the roll produce the chosen item at the original item's
            // rarity.
            var table = new LootTable
            {
              Object = "Treasure progression",
              Loot = new[] { new LootDrop { Item = itemName, Weight = 1f } }
            };
            var rolled = LootRoller.RollLootNoTableWithSpecifics(
              chest.transform.position, new List<LootTable> { table }, 1, item.GetRarity(), false);
            if (rolled.Count != 1)
              throw new InvalidOperationException(
                "Treasure replacement did not produce exactly one eligible item.");
            replacement = rolled[0];
          }
          // Grid position, stack size and quality carry over so the replacement takes the
          // original's place.
          replacement.m_gridPos = item.m_gridPos;
          replacement.m_stack = item.m_stack;
          replacement.m_quality = item.m_quality;
          replacements.Add((index, replacement));
        }
        // Replacements are applied only after every item has been checked, so a throw inside the
        // loop leaves the inventory untouched and `changed` still false.
        foreach (var replacement in replacements) items[replacement.Index] = replacement.Item;
        changed = replacements.Count > 0;
        if (replacements.Count > 0) Changed(inventory, true, true);
        Save(chest);
        // The encoded history and the checked marker are written last, so a failed repair leaves
        // the chest eligible for another attempt.
        data.Set(HistoryKey, buyer.Encode());
        data.Set(CheckedKey, Version);
        Waiting.Remove(data.m_uid);
        if (replacements.Count > 0)
          logger.LogInfo(
            $"Corrected {replacements.Count} unopened treasure equipment item(s) for buyer {buyer.BuyerId}; their rarities and other contents were retained.");
        return true;
      }
      catch (Exception exception)
      {
        // Rollback is needed only once items were swapped, that is, when Changed, Save or a later
        // write threw.
        if (changed)
        {
          var restored = inventory.GetAllItems();
          restored.Clear();
          restored.AddRange(realInventory);
          // Restores the original stored bytes when they existed; otherwise the restored in-memory
          // list is saved.
          if (realItems != null) data.Set(ZDOVars.s_items, realItems);
          else Save(chest);
        }
        if (Waiting.Add(data.m_uid))
          logger.LogError("Treasure correction failed: " + exception.GetBaseException().Message);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, exception.GetBaseException().Message);
        return false;
      }
      finally
      {
        // Restored on every path, so Legacy and later scopes see the caller's Current again.
        Current = previousScope;
      }
    }
  }
}
