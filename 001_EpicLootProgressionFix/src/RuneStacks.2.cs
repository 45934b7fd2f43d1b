/*
 * Caps the stack size of etched runestones at the configured limit and rewrites simple
 * single-effect runes to the lowest rarity their effect allows, with effect value 1, so that equal
 * runes can share one stack. Initialize installs Harmony patches that send prefab lookups, item
 * adds, inventory loads, container access, shard reconstruction and drag-and-drop through
 * Normalize and Migrate. Normalize merges stacks, and Migrate merges and splits them, only while
 * CanNormalize holds: on a server, or once the local player has spawned (playerReady is set one
 * frame after SpawnPlayer and cleared on shutdown). Containers already migrated are kept in a weak
 * table that is cleared when a reload changes the revision or when the definitions change. The
 * patches on stackability keep runes whose custom data differ from merging.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using EpicLoot;
using EpicLoot.Data;
using EpicLoot.ShardStones;
using HarmonyLib;
using Jotunn.Managers;
using JetBrains.Annotations;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLootProgressionFix;

// ReSharper disable once InconsistentNaming
internal static class RuneStacks
{
    /// <summary>
    /// Open-instance delegate: the inventory is passed as the first argument. Migrate calls it
    /// once, with both flags false, after it changes anything.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), nameof(Inventory.Changed)));
    /// <summary>
    /// Returns null when two items cannot stack. Otherwise it returns the custom data entries that
    /// Migrate writes onto the merged target stack.
    /// </summary>
    internal static readonly Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>?>
      StackData = AccessTools.MethodDelegate<Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>?>>(
        AccessTools.Method(typeof(ItemInfo), nameof(ItemInfo.IsStackable)));

    /// <summary>
    /// Weak keys let destroyed containers drop out. The value is the inventory instance that was
    /// migrated, so a new inventory object for the same container is migrated again.
    /// DefinitionsChanged replaces the whole table.
    /// </summary>
    private static ConditionalWeakTable<Container, Inventory> migratedContainers = new();
    private static readonly Action<Container> SaveContainer = AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), nameof(Container.Save)));
    private static bool playerReady;

    internal static int Limit => Plugin.RuneStackSize.Value;
    /// <summary>
    /// Clients rewrite runes only after ReadyPlayer has seen a local player. A server always can.
    /// </summary>
    private static bool CanNormalize => ZNet.instance is not null && (ZNet.instance.IsServer() || playerReady);

    /// <summary>
    /// A rune is a material whose ammo type ends in "|Runestone" and whose name starts with the
    /// etched-rune token or with "Etched ".
    /// </summary>
    private static bool Etched(ItemDrop.ItemData.SharedData? shared) => shared is { m_itemType: ItemDrop.ItemData.ItemType.Material } && (shared.m_ammoType?.EndsWith("|Runestone", StringComparison.Ordinal) ?? false) &&
      (shared.m_name.StartsWith("$mod_epicloot_etched_rune ", StringComparison.Ordinal) || shared.m_name.StartsWith("Etched ", StringComparison.Ordinal));

    internal static bool IsRune([NotNullWhen(true)] ItemDrop.ItemData? item) => item is not null && Etched(item.m_shared);

    internal static void Initialize(Harmony harmony)
    {
        // Swaps the quick-stack module's AddItem call for QuickStackRune, so runes are
        // quick-stacked only onto runes they can join.
        if (PluginIds.TryGet("goldenrevolver.quick_stack_store", out BepInEx.PluginInfo quickStackPlugin))
        {
            harmony.Patch(
              AccessTools.Method(quickStackPlugin.Instance.GetType().Assembly.GetType("QuickStackStore.QuickStackModule", true), "GetQuickStackCountIntoThisContainer"),
              transpiler: new HarmonyMethod(typeof(RuneStacks), nameof(QuickStackMatching)));
        }

        if (PluginIds.TryGet("shudnal.ItemStacksItemWeights", out BepInEx.PluginInfo itemStacksPlugin))
        {
            Type processing = itemStacksPlugin.Instance.GetType().Assembly.GetType("ItemStacksItemWeights.ItemProcessing", true);
            // The other plugin rewrites shared stack settings. The postfix runs after it and puts
            // the rune limit back.
            harmony.Patch(AccessTools.Method(processing, "PatchShared"), postfix: new HarmonyMethod(typeof(RuneStacks), nameof(AfterStackSettings)));
        }

        // Prefab stack sizes are applied at registration and again whenever the setting changes,
        // but only once ObjectDB exists.
        PrefabManager.OnPrefabsRegistered += LimitPrefabs;
        Plugin.RuneStackSize.SettingChanged += (_, _) =>
        {
            if (ObjectDB.instance is not null) LimitPrefabs();
        };

        // Every overload of GetItemPrefab is patched, so any prefab lookup returns a runestone
        // with the current limit.
        foreach (MethodInfo method in typeof(ObjectDB).GetDeclaredMethods().Where(method => method.Name == nameof(ObjectDB.GetItemPrefab)))
        {
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(RuneStacks), nameof(LoadedPrefab)));
        }

        harmony.Patch(
          AccessTools.Method(typeof(Game), nameof(Game.SpawnPlayer)),
          postfix: new HarmonyMethod(typeof(RuneStacks), nameof(AfterSpawn)) { priority = Priority.Last });
        harmony.Patch(
          AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)),
          prefix: new HarmonyMethod(typeof(RuneStacks), nameof(LeavingWorld)));
        harmony.Patch(
          AccessTools.Method(typeof(Inventory), nameof(Inventory.Load), [typeof(ZPackage)]),
          postfix: new HarmonyMethod(typeof(RuneStacks), nameof(AfterInventoryLoad)) { priority = Priority.Last });
        // Single throws unless exactly one 14-parameter AddItem overload takes an int prefab hash
        // first. Its prefix and postfix keep stack counts above the limit.
        MethodInfo addItemByHash = typeof(Inventory).GetDeclaredMethods().Single(method =>
          method.Name == nameof(Inventory.AddItem) && method.GetParameters().Length == 14 && method.GetParameters()[0].ParameterType == typeof(int));
        harmony.Patch(
          addItemByHash,
          prefix: new HarmonyMethod(typeof(RuneStacks), nameof(SavedRuneCount)),
          postfix: new HarmonyMethod(typeof(RuneStacks), nameof(RestoreSavedRuneCount)));
        // VeryHigh priority normalizes the item before other prefixes on AddItem and CanAddItem
        // see its rarity, prefab or shared data.
        foreach (MethodInfo add in typeof(Inventory).GetDeclaredMethods().Where(method =>
          (method.Name == nameof(Inventory.AddItem) || method.Name == nameof(Inventory.CanAddItem)) &&
          method.GetParameters().Length > 0 && method.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData)))
        {
          harmony.Patch(add, prefix: new HarmonyMethod(typeof(RuneStacks), nameof(BeforeAdd)) {priority = Priority.VeryHigh});
        }

        harmony.Patch(
          AccessTools.Method(typeof(Container), nameof(Container.GetInventory)),
          postfix: new HarmonyMethod(typeof(RuneStacks), nameof(OwnedContainer)) { priority = Priority.Last });
        // The prefix records the revision and the postfix compares it, so only a Load that
        // actually changed the revision forces another migration.
        harmony.Patch(
          AccessTools.Method(typeof(Container), nameof(Container.Load)),
          prefix: new HarmonyMethod(typeof(RuneStacks), nameof(ContainerLoading)),
          postfix: new HarmonyMethod(typeof(RuneStacks), nameof(ContainerReloaded)));
        harmony.Patch(
          AccessTools.Method(typeof(ShardSocketManager), nameof(ShardSocketManager.ReconstructShardItem)),
          postfix: new HarmonyMethod(typeof(RuneStacks), nameof(ReturnedRune)));
        harmony.Patch(
          AccessTools.Method(typeof(ItemInfo), nameof(ItemInfo.IsStackable)),
          prefix: new HarmonyMethod(typeof(RuneStacks), nameof(KeepDataSeparate)),
          postfix: new HarmonyMethod(typeof(RuneStacks), nameof(PreserveStackData)));
        // These two DropItem prefixes run in priority order. KeepSocketSingle goes first and can
        // cancel the drop. SwapRunes then sees __runOriginal false and does nothing.
        harmony.Patch(
          AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.DropItem)),
          prefix: new HarmonyMethod(typeof(RuneStacks), nameof(KeepSocketSingle)) { priority = Priority.VeryHigh });
        harmony.Patch(
          AccessTools.Method(typeof(InventoryGrid), nameof(InventoryGrid.DropItem)),
          prefix: new HarmonyMethod(typeof(RuneStacks), nameof(SwapRunes)) { priority = Priority.Last });
    }

    private static void AfterStackSettings(ItemDrop.ItemData.SharedData __0, ref bool __result)
    {
        // Example: the other plugin sets 100 and the limit is 50. __result becomes true to report
        // a change, and the size goes back to 50.
        if (!Etched(__0)) return;
        __result |= __0.m_maxStackSize != Limit;
        __0.m_maxStackSize = Limit;
    }

    private static IEnumerable<CodeInstruction> QuickStackMatching(IEnumerable<CodeInstruction> instructions)
    {
        // Single throws if the method holds no AddItem(ItemData) call, or more than one, so the
        // patch fails instead of half-applying.
        List<CodeInstruction> code = instructions.ToList();
        MethodInfo addItem = AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), [typeof(ItemDrop.ItemData)]);
        CodeInstruction quickStack = code.Single(instruction => instruction.Calls(addItem));
        // Call rather than callvirt, because the static replacement takes the former receiver as
        // its first argument and the stack layout stays the same.
        quickStack.opcode = OpCodes.Call;
        quickStack.operand = AccessTools.Method(typeof(RuneStacks), nameof(QuickStackRune));
        return code;
    }

    private static bool QuickStackRune(Inventory inventory, ItemDrop.ItemData item)
    {
        // A rune is refused (false means not added) unless the container already holds a rune with
        // the same name, quality, variant and world level that StackData accepts. Non-runes pass
        // straight to AddItem.
        if (IsRune(item) && !inventory.GetAllItems().Any(stored => IsRune(stored) &&
          stored.m_shared.m_name == item.m_shared.m_name && stored.m_quality == item.m_quality &&
          stored.m_variant == item.m_variant && stored.m_worldLevel == item.m_worldLevel &&
          StackData(stored, item) is not null)) return false;
        return inventory.AddItem(item);
    }

    private static void LimitPrefabs()
    {
        // Looks up the prefab named EtchedRunestone plus the rarity name, skipping rarities that
        // have no such prefab.
        foreach (ItemRarity rarity in Enum.GetValues(typeof(ItemRarity)))
        {
            GameObject? prefab = PrefabManager.Instance.GetPrefab($"EtchedRunestone{rarity}");
            if (prefab is not null) prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = Limit;
        }
    }

    private static void LoadedPrefab(GameObject __result)
    {
        if (__result is not null && __result.name.StartsWith("EtchedRunestone", StringComparison.Ordinal))
        {
            __result.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = Limit;
        }
    }

    /// <summary>
    /// Returns true only when the item was rewritten. The stack limit is applied to any rune, even
    /// when normalization is not yet allowed.
    /// </summary>
    internal static bool Normalize(ItemDrop.ItemData item)
    {
        if (!IsRune(item)) return false;
        item.m_shared.m_maxStackSize = Limit;

        if (!CanNormalize) return false;
        MagicItem? magic = item.GetMagicItem();
        // Only identified runes with exactly one effect, no sockets, and no legendary or set ID
        // qualify.
        if (magic is not { Effects.Count: 1, SocketCount: 0 } ||
          magic.Sockets.Count > 0 || !string.IsNullOrEmpty(magic.LegendaryID) || !string.IsNullOrEmpty(magic.SetID) ||
          magic.IsUnidentified) return false;
        MagicItemEffect effect = magic.Effects[0];
        // The effect must be runifiable, rollable, and valueless, so forcing its value to 1 loses
        // nothing.
        if (!MagicItemEffectDefinitions.TryGet(effect.EffectType, out MagicItemEffectDefinition definition) ||
          !definition.CanBeRunified || definition.Requirements is not { NoRoll: false } ||
          !MagicItemEffectDefinitions.IsValuelessEffect(effect.EffectType)) return false;

        MagicItemEffectRequirements requirements = definition.Requirements;
        // Keeps the rarities in enum order that pass the allow list (empty or null allows all) and
        // are not excluded. rarities[0] is the lowest permitted rarity.
        List<ItemRarity> rarities = Enum.GetValues(typeof(ItemRarity))
          .Cast<ItemRarity>()
          .Where(rarity => (requirements.AllowedRarities is null || requirements.AllowedRarities.Count == 0 || requirements.AllowedRarities.Contains(rarity)) &&
            (requirements.ExcludedRarities is null || !requirements.ExcludedRarities.Contains(rarity)))
          .ToList();
        // A rune below the lowest permitted rarity is left alone. Example: allowed rarities are
        // the second and third enum values and the rune is third. It is rewritten to the second,
        // with value 1.
        if (rarities.Count == 0 || magic.Rarity < rarities[0]) return false;

        GameObject prefab = PrefabManager.Instance.GetPrefab($"EtchedRunestone{rarities[0]}")
          ?? throw new InvalidOperationException($"Missing normalized rune prefab: {rarities[0]}");
        // Already normalized, so the item is left as it is and no change is reported.
        if (magic.Rarity == rarities[0] && item.m_dropPrefab == prefab && effect.EffectValue == 1f) return false;

        // A JSON round trip gives a separate copy, so the rarity and value edits do not touch the
        // magic object read from the item.
        MagicItem normalized = JsonConvert.DeserializeObject<MagicItem>(JsonConvert.SerializeObject(magic))!;
        normalized.Rarity = rarities[0];
        normalized.Effects[0].EffectValue = 1f;

        item.m_dropPrefab = prefab;
        // Takes the prefab's shared data object, so the limit is set on that shared instance as
        // well.
        item.m_shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        item.m_shared.m_maxStackSize = Limit;
        item.SaveMagicItem(normalized);
        return true;
    }

    /// <summary>
    /// Runs three passes. First it normalizes every item. Then it merges each rune stack into
    /// earlier compatible stacks. Last it splits stacks above the limit into free slots. It returns
    /// whether anything changed.
    /// </summary>
    private static bool Migrate(Inventory? inventory)
    {
        if (!CanNormalize || inventory is null) return false;
        bool changed = false;
        List<ItemDrop.ItemData> all = inventory.GetAllItems();
        foreach (ItemDrop.ItemData item in all) changed |= Normalize(item);

        // In the local player's inventory, runes in rows past the visible rows, or marked as
        // favorites, are neither sources nor targets.
        bool local = Player.m_localPlayer is not null && ReferenceEquals(inventory, Player.m_localPlayer.GetInventory());
        foreach (ItemDrop.ItemData stack in all.ToArray())
        {
            if (!IsRune(stack) || stack.m_equipped || stack.m_stack <= 0) continue;
            if (local && (stack.m_gridPos.y >= (EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight()) || FavoriteProtection.IsFavorite(Player.m_localPlayer, stack))) continue;

            foreach (ItemDrop.ItemData target in all)
            {
                // Only stacks earlier in the list are targets, so each pair is considered once and
                // stacks drain toward the front.
                if (ReferenceEquals(stack, target)) break;
                if (!IsRune(target) || target.m_equipped || target.m_stack >= Limit ||
                  target.m_shared.m_name != stack.m_shared.m_name || target.m_quality != stack.m_quality ||
                  target.m_variant != stack.m_variant || target.m_worldLevel != stack.m_worldLevel) continue;
                if (local && (target.m_gridPos.y >= (EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight()) || FavoriteProtection.IsFavorite(Player.m_localPlayer, target))) continue;
                if (StackData(target, stack) is not { } stackData) continue;

                // Example: limit 20, target 15, source 12. Moved is 5, the target becomes 20 and
                // the source 7.
                int moved = Math.Min(stack.m_stack, Limit - target.m_stack);
                target.m_stack += moved;
                stack.m_stack -= moved;
                foreach (KeyValuePair<string, string> entry in stackData) target.m_customData[entry.Key] = entry.Value;
                changed |= moved > 0;
                if (stack.m_stack == 0) break;
            }
        }

        // Emptied stacks are removed from the list returned by GetAllItems. The splits below are
        // added to that same list.
        all.RemoveAll(item => IsRune(item) && item.m_stack == 0);
        foreach (ItemDrop.ItemData oversize in all.Where(item => IsRune(item) && item.m_stack > Limit).ToArray())
        {
            while (oversize.m_stack > Limit)
            {
                // Scans rows top to bottom and columns left to right for the first empty slot. If
                // none is left, the remainder stays over the limit.
                int rows = local ? EquipmentAndQuickSlots.VisibleRows?.Invoke() ?? inventory.GetHeight() : inventory.GetHeight();
                Vector2i open = new(-1, -1);
                for (int y = 0; y < rows && open.x < 0; ++y)
                  for (int x = 0; x < inventory.GetWidth(); ++x)
                    if (inventory.GetItemAt(x, y) is null) { open = new(x, y); break; }
                if (open.x < 0) break;
                ItemDrop.ItemData split = oversize.Clone();
                // Example: limit 20, stack 50. The first split takes min(20, 30) = 20, leaving 30.
                // The next takes 10, leaving 20, and the loop ends.
                split.m_stack = Math.Min(Limit, oversize.m_stack - Limit);
                split.m_gridPos = open;
                oversize.m_stack -= split.m_stack;
                all.Add(split);
                changed = true;
            }
        }
        if (changed) Changed(inventory, false, false);
        return changed;
    }

    /// <summary>
    /// The coroutine waits one frame before it checks the local player.
    /// </summary>
    private static void AfterSpawn(Game __instance) => __instance.StartCoroutine(ReadyPlayer());

    private static IEnumerator ReadyPlayer()
    {
        yield return null;
        playerReady = Player.m_localPlayer is not null;
        // Turns normalization on and migrates the player's inventory in the same step.
        if (playerReady) Migrate(Player.m_localPlayer.GetInventory());
    }

    private static void LeavingWorld()
    {
        // Clients stop normalizing until the next spawn.
        playerReady = false;
    }

    private static void AfterInventoryLoad(Inventory __instance)
    {
        // Only the local player's inventory is migrated on load. Containers are handled in
        // OwnedContainer.
        if (Player.m_localPlayer is not null && ReferenceEquals(__instance, Player.m_localPlayer.GetInventory())) Migrate(__instance);
    }

    [UsedImplicitly]
    private static void BeforeAdd(ItemDrop.ItemData __0) => Normalize(__0);

    [UsedImplicitly]
    private static void SavedRuneCount(int prefabHash, int stack, out int __state)
    {
        GameObject? prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
        // Records the requested count only for a runestone prefab above the limit. Otherwise it
        // records 0, which the postfix reads as "do nothing".
        __state = stack > Limit && prefab is not null && prefab.name.StartsWith("EtchedRunestone", StringComparison.Ordinal) ? stack : 0;
    }

    [UsedImplicitly]
    private static void RestoreSavedRuneCount(Inventory __instance, Vector2i pos, bool __result, int __state)
    {
        if (!__result || __state is 0) return;
        ItemDrop.ItemData? item = __instance.GetItemAt(pos.x, pos.y);
        // Example: limit 20, stack 45. After a successful add, the rune at pos gets 45, and
        // Migrate can later split it.
        if (IsRune(item)) item.m_stack = __state;
    }

    /// <summary>
    /// Runes rebuilt from shards get normalized too.
    /// </summary>
    private static void ReturnedRune(ItemDrop.ItemData __result) => Normalize(__result);

    private static void OwnedContainer(Container __instance, Inventory __result)
    {
        ZNetView? view = __instance.GetComponent<ZNetView>();
        // Only the owner of a valid network view migrates the container, and it skips the work
        // when this exact inventory instance was already done.
        if (view is null || !view.IsValid() || !view.IsOwner() || !CanNormalize ||
          migratedContainers.TryGetValue(__instance, out Inventory inventory) && ReferenceEquals(inventory, __result)) return;
        // Saves the container only when Migrate changed something.
        if (Migrate(__result)) SaveContainer(__instance);
        // Remove comes before Add because ConditionalWeakTable.Add throws when the key already
        // exists.
        migratedContainers.Remove(__instance);
        migratedContainers.Add(__instance, __result);
    }

    [UsedImplicitly]
    private static void ContainerLoading(uint ___m_lastRevision, out uint __state) => __state = ___m_lastRevision;

    [UsedImplicitly]
    private static void ContainerReloaded(Container __instance, uint ___m_lastRevision, uint __state)
    {
        if (___m_lastRevision != __state) migratedContainers.Remove(__instance);
    }

    internal static void DefinitionsChanged()
    {
        // A fresh table makes every container migrate again on its next access. The player
        // inventory is migrated again through ReadyPlayer if a player is ready.
        migratedContainers = new ConditionalWeakTable<Container, Inventory>();
        if (playerReady && Game.instance is not null) Game.instance.StartCoroutine(ReadyPlayer());
    }

    private static bool KeepDataSeparate(ItemDrop.ItemData a, ItemDrop.ItemData b, ref Dictionary<string, string>? __result)
    {
        // Prefix on IsStackable. When neither item is a rune, the original decides alone.
        if (!IsRune(a) && !IsRune(b)) return true;
        // The original runs only for two runes with identical custom data (same count and every
        // entry matching). Otherwise the assignment sets __result to null, the expression is
        // false, and the original is skipped, so the items cannot stack.
        return IsRune(a) && IsRune(b) && a.m_customData.Count == b.m_customData.Count &&
          a.m_customData.All(entry => b.m_customData.TryGetValue(entry.Key, out string? value) && value == entry.Value) || (__result = null) is not null;
    }

    private static void PreserveStackData(ItemDrop.ItemData a, ItemDrop.ItemData b, Dictionary<string, string>? __result)
    {
        if (__result is null || !IsRune(a) || !IsRune(b)) return;
        // The prefix already required equal data, so copying a's entries keeps the merged stack's
        // custom data intact.
        foreach (KeyValuePair<string, string> entry in a.m_customData) __result[entry.Key] = entry.Value;
    }

    [UsedImplicitly]
    private static bool KeepSocketSingle(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
    {
        // Applies only when a rune is dragged out of the open socket inventory.
        if (!ReferenceEquals(fromInventory, SocketsUI.OpenInventory) || !IsRune(item)) return true;
        ItemDrop.ItemData? target = __instance.GetInventory().GetItemAt(pos.x, pos.y);
        // Dropping onto an empty slot, a single rune, or a stack the rune can join goes ahead. A
        // drop onto a larger, different rune stack is blocked with a message.
        if (!IsRune(target) || target.m_stack <= 1 || target.m_shared.m_name == item.m_shared.m_name &&
          target.m_quality == item.m_quality && target.m_variant == item.m_variant &&
          target.m_worldLevel == item.m_worldLevel && StackData(target, item) is not null) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Split one rune before swapping it into a socket.");
        __result = false;
        return false;
    }

    // ReSharper disable once InconsistentNaming
    private static bool SwapRunes(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos,
      ref bool __result, bool __runOriginal)
    {
        // An earlier prefix already handled or cancelled the drop.
        if (!__runOriginal) return false;
        Inventory target = __instance.GetInventory();
        ItemDrop.ItemData? stack = target.GetItemAt(pos.x, pos.y);
        // Swaps only when a whole stack is dragged onto a different stack of the same rune name
        // that cannot merge with it, and neither side is the socket inventory.
        if (stack is null || ReferenceEquals(stack, item) || item.m_stack != amount ||
          !IsRune(item) || !IsRune(stack) || stack.m_shared.m_name != item.m_shared.m_name ||
          ReferenceEquals(fromInventory, SocketsUI.OpenInventory) || ReferenceEquals(target, SocketsUI.OpenInventory) ||
          stack.IsSameType(item) && StackData(stack, item) is not null) return true;

        // Removing the dragged item first frees its old slot, so the target stack can move there
        // before the dragged item takes pos.
        fromInventory.RemoveItem(item);
        fromInventory.MoveItemToThis(target, stack, stack.m_stack, item.m_gridPos.x, item.m_gridPos.y);
        target.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        __result = true;
        return false;
    }
}
