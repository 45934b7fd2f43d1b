/*
 * Ctrl + left-click in the build menu is handled by a Harmony prefix on BuildUi.OnSelectPiece. It
 * sums the piece's costs, then pulls each shortfall from nearby AzuCraftyBoxes containers into the
 * player's inventory instead of selecting the piece. Initialize resolves every AzuCraftyBoxes
 * member by reflection into the static fields shared by all other methods, so it must run first.
 * When the plugin is absent those fields stay null; RetainedAmount and PaymentSources check for
 * that, and the other methods do not. InChests, RetainedAmount and PaymentSources apply the same
 * pull rules for callers elsewhere.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Ctrl + left-click in the build menu pulls a selected piece's material costs from
/// the containers AzuCraftyBoxes can reach, honouring its pull rules and container range.
/// Optional soft dependency, resolved through BepInEx by plugin GUID.
/// </summary>
internal static class BuildMaterialPull
{
  /// <summary>
  /// Bound to AzuCraftyBoxes' own container range entry; its Value is the search radius passed to
  /// GetNearbyContainers on every lookup.
  /// </summary>
  private static ConfigEntry<float> range;

  private static Func<bool> pullingPrevented;
  private static Func<string, string, bool> canBePulled;
  /// <summary>
  /// Maps a container's count to the amount that may be taken from it, after AzuCraftyBoxes' slack
  /// rule.
  /// </summary>
  private static Func<int, int> leaveOne;
  private static MethodInfo nearbyContainers;
  private static MethodInfo containerInventory;
  private static MethodInfo containerPrefab;
  private static MethodInfo saveContainer;
  private static Type vanillaContainer;
  /// <summary>
  /// The single field of VanillaContainer typed as Container; SingleOrDefault gives null when there
  /// is none.
  /// </summary>
  private static FieldInfo vanillaChest;

  internal static void Initialize(Harmony harmony, ManualLogSource log)
  {
    // Without the plugin, nothing is patched and every field below stays null.
    if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var plugin)) { return; }

    Assembly assembly = plugin.Instance.GetType().Assembly;
    Type api = assembly.GetType("AzuCraftyBoxes.API");
    Type container = assembly.GetType("AzuCraftyBoxes.IContainers.IContainer");
    Type misc = assembly.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions");
    Type boxes = assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes");

    // Every AzuCraftyBoxes access goes through reflection: life behind a dead GUID is
    // a skipped patch, never a missing-assembly load error.
    MethodInfo writing = misc == null
      ? null : AccessTools.Method(misc, "ShouldPrevent", Type.EmptyTypes);
    MethodInfo take = api == null
      ? null : AccessTools.Method(api, "CanItemBePulled", new[] { typeof(string), typeof(string) });
    MethodInfo slack = boxes == null
      ? null : AccessTools.Method(boxes, "CheckAndDecrement", new[] { typeof(int) });
    // GetNearbyContainers is generic, so it is closed over Player before it can be invoked.
    nearbyContainers = api == null
      ? null : AccessTools.Method(api, "GetNearbyContainers")
         ?.MakeGenericMethod(typeof(Player));
    containerInventory = container == null
      ? null : AccessTools.Method(container, "GetInventory", Type.EmptyTypes);
    containerPrefab = container == null
      ? null : AccessTools.Method(container, "GetPrefabName", Type.EmptyTypes);
    saveContainer = container == null
      ? null : AccessTools.Method(container, "Save", Type.EmptyTypes);
    vanillaContainer = assembly.GetType("AzuCraftyBoxes.IContainers.VanillaContainer");
    vanillaChest = vanillaContainer == null
      ? null
      : AccessTools.GetDeclaredFields(vanillaContainer)
         .SingleOrDefault(field => field.FieldType == typeof(Container));
    // TryGetEntry also fills range. Any member that was not found throws here, so the prefix is
    // never installed with part of its wiring unresolved.
    if (!plugin.Instance.Config.TryGetEntry("2 - CraftyBoxes", "Container Range", out range)
        || writing == null || take == null || slack == null || nearbyContainers == null
        || containerInventory == null || containerPrefab == null || saveContainer == null
        || vanillaChest == null)
    {
      throw new InvalidOperationException("AzuCraftyBoxes' chest access moved.");
    }

    pullingPrevented = AccessTools.MethodDelegate<Func<bool>>(writing, null, true);
    canBePulled = AccessTools.MethodDelegate<Func<string, string, bool>>(take, null, true);
    leaveOne = AccessTools.MethodDelegate<Func<int, int>>(slack, null, true);

    // Returning false from this prefix skips the game's OnSelectPiece.
    harmony.Patch(AccessTools.Method(typeof(BuildUi), "OnSelectPiece"),
                  prefix: new HarmonyMethod(typeof(BuildMaterialPull), nameof(PullInsteadOfSelecting)));
    log.LogInfo("Ctrl + left click in the build menu pulls a piece's materials "
                + "from AzuCraftyBoxes' chests.");
  }

  /// <summary>True lets the piece be selected as usual; false after a ctrl-click pull.</summary>
  private static bool PullInsteadOfSelecting(Piece piece)
  {
    // Without either Control key held, selection proceeds unchanged.
    if (!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true)) { return true; }

    Player player = Player.m_localPlayer;
    if (player == null || piece == null || pullingPrevented()) { return true; }

    List<(ItemDrop material, int amount)> costs = Costs(piece);
    // A piece with no usable requirements is selected as normal rather than swallowing the click.
    if (costs.Count == 0) { return true; }

    Pull(player, costs);
    return false;
  }

  /// <summary>The piece's resource requirements, stack sizes summed per item.</summary>
  private static List<(ItemDrop material, int amount)> Costs(Piece piece)
  {
    List<(ItemDrop material, int amount)> costs = new List<(ItemDrop, int)>();
    foreach (Piece.Requirement requirement in piece.m_resources)
    {
      // Requirements with no item or a non-positive amount add nothing to the cost.
      if (requirement.m_resItem == null || requirement.m_amount <= 0) { continue; }

      string name = requirement.m_resItem.m_itemData.m_shared.m_name;
      // Entries are merged by shared item name, so two Wood requirements of 2 and 3 become one
      // cost of Wood 5.
      int index = costs.FindIndex(cost => cost.Item1.m_itemData.m_shared.m_name == name);
      if (index < 0) { costs.Add((requirement.m_resItem, requirement.m_amount)); }
      else { costs[index] = (costs[index].Item1, costs[index].Item2 + requirement.m_amount); }
    }
    return costs;
  }

  /// <summary>
  /// Tops the inventory up from the nearby chests so it holds one more full build
  /// than its scarcest material currently allows.
  /// </summary>
  private static void Pull(Player player, List<(ItemDrop material, int amount)> costs)
  {
    Inventory inventory = player.GetInventory();
    // The number of whole builds the inventory covers now, by integer division. Costs is never
    // empty here. With Wood 7 of 5 and Stone 4 of 2, this gives min(1, 2) = 1.
    int pieces = costs.Min(cost =>
      inventory.CountItems(cost.material.m_itemData.m_shared.m_name) / cost.amount);
    List<object> containers = ChestsInRange(player);

    List<string> missing = new List<string>();
    bool noRoom = false;
    foreach ((ItemDrop material, int amount) cost in costs)
    {
      (ItemDrop material, int amount) = cost;
      string name = material.m_itemData.m_shared.m_name;
      // This targets one build more than pieces. In the example, Wood needs 2*5-7 = 3 and Stone
      // needs 2*2-4 = 0, so Stone is skipped.
      int needed = (pieces + 1) * amount - inventory.CountItems(name);
      if (needed <= 0) { continue; }

      int pulled = 0;
      bool full = false;
      foreach (object sourceContainer in containers)
      {
        // Containers are tried in the order the range search returns them, stopping once the
        // shortfall is met or the inventory ran out of room.
        if (pulled >= needed || full) { break; }
        pulled += PullFrom(sourceContainer, material, needed - pulled, inventory, ref full);
      }

      if (pulled > 0) { player.ShowPickupMessage(material.m_itemData, pulled); }
      // The remaining shortfall is reported per material, for example "3 $item_wood".
      if (pulled < needed) { missing.Add($"{needed - pulled} {name}"); }
      noRoom |= full;
    }

    // A full inventory takes precedence over the missing-materials message, so only one of the two
    // is shown.
    if (noRoom) { player.Message(MessageHud.MessageType.Center, "$msg_noroom"); }
    else if (missing.Count > 0)
    {
      player.Message(MessageHud.MessageType.Center,
                     "Not in nearby chests: " + string.Join(", ", missing));
    }
  }

  /// <summary>Nearby containers within range, skipping vanilla wrappers without a chest.</summary>
  private static List<object> ChestsInRange(Player player)
  {
    // The non-generic result is cast to objects. Non-vanilla containers are kept, while vanilla
    // wrappers are kept only when their chest field is set.
    return Enumerable.Cast<object>((System.Collections.IEnumerable)nearbyContainers.Invoke(null, new object[] { player, range.Value }))
      .Where(candidate => !vanillaContainer.IsInstanceOfType(candidate) || (Container)vanillaChest.GetValue(candidate) != null)
      .ToList();
  }

  /// <summary>
  /// The materials of nearby chests AzuCraftyBoxes would let the player pull,
  /// after its slack rule. 0 while pulling is prevented.
  /// </summary>
  internal static int InChests(Player player, ItemDrop material)
  {
    // With pulling prevented, no chest contents count as available.
    if (pullingPrevented()) { return 0; }

    int amount = 0;
    foreach (object container in ChestsInRange(player))
    {
      amount += Pullable(container, material);
    }
    return amount;
  }

  /// <summary>AzuCraftyBoxes' chest slack rule for a player-owned amount.</summary>
  internal static int RetainedAmount(int available)
  {
    // Before Initialize has bound the slack rule, the full amount is returned unchanged.
    return leaveOne != null ? leaveOne(available) : available;
  }

  /// <summary>AzuCraftyBoxes' source inventory filtering, including quality and world level.</summary>
  internal static IEnumerable<(Container container, ItemDrop.ItemData item, int amount)> PaymentSources(
      Player player, string prefab, int quality)
  {
    // Being an iterator, this check and the whole search run only when the caller enumerates.
    if (pullingPrevented == null || pullingPrevented()) { yield break; }

    foreach (object candidate in ChestsInRange(player))
    {
      // Only vanilla wrappers whose prefab AzuCraftyBoxes allows this item to be pulled from are
      // used.
      if (!vanillaContainer.IsInstanceOfType(candidate)
          || !canBePulled(containerPrefab.Invoke(candidate, null) as string, prefab)) { continue; }

      Container container = (Container)vanillaChest.GetValue(candidate);
      if (!container) { continue; }

      Inventory inventory = container.GetInventory();
      ItemDrop.ItemData material = ObjectDB.instance.GetItemPrefab(prefab)
        .GetComponent<ItemDrop>().m_itemData;
      // The quality-filtered count, reduced by the slack rule, is the budget spread across this
      // chest's matching stacks.
      int available = leaveOne(inventory.CountItems(material.m_shared.m_name, quality));
      foreach (ItemDrop.ItemData item in inventory.GetAllItems())
      {
        if (available <= 0) { break; }
        // A negative quality accepts any quality. Stacks below the current world level are never
        // offered.
        if (item.m_dropPrefab?.name != prefab || (quality >= 0 && item.m_quality != quality)
            || item.m_worldLevel < Game.m_worldLevel)
        {
          continue;
        }

        // With a budget of 7 and stacks of 5 and 4, this yields 5 and then 2. Items are only
        // reported here; moving them is left to the caller.
        int amount = Math.Min(available, item.m_stack);
        available -= amount;
        if (amount > 0) { yield return (container, item, amount); }
      }
    }
  }

  private static int Pullable(object container, ItemDrop material)
  {
    // A container without an inventory, or one whose prefab may not supply this material,
    // contributes nothing.
    Inventory inventory = (Inventory)containerInventory.Invoke(container, null);
    if (inventory == null
        || !canBePulled((string)containerPrefab.Invoke(container, null), material.name))
    {
      return 0;
    }
    // The slack rule applies to the container's total count of the material, counted by shared
    // name.
    return leaveOne(inventory.CountItems(material.m_itemData.m_shared.m_name));
  }

  /// <summary>Moves stacks not below the current world level; sets full when the inventory takes less.</summary>
  private static int PullFrom(object container, ItemDrop material, int wanted,
      Inventory inventory, ref bool full)
  {
    // The pull is capped both by what the caller still wants and by what the rules allow from this
    // container.
    int amount = Math.Min(wanted, Pullable(container, material));
    if (amount <= 0) { return 0; }

    Inventory from = (Inventory)containerInventory.Invoke(container, null);
    string name = material.m_itemData.m_shared.m_name;
    int pulled = 0;
    List<ItemDrop.ItemData> items = from.GetAllItems();
    for (int index = 0; index < items.Count && pulled < amount; index++)
    {
      ItemDrop.ItemData item = items[index];
      if (item.m_shared.m_name != name || item.m_worldLevel < Game.m_worldLevel) { continue; }

      // Room is estimated as the free space in existing stacks of this name and world level, plus
      // every empty slot filled to the maximum stack size.
      int space = inventory.FindFreeStackSpace(name, item.m_worldLevel)
                  + inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
      int move = Math.Min(item.m_stack, Math.Min(amount - pulled, space));
      int taken = 0;
      if (move > 0)
      {
        // A clone carries the moved amount. The count before and after AddItem measures what the
        // inventory actually accepted, which may be less than move.
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = move;
        int before = inventory.CountItems(name, -1, false);
        inventory.AddItem(moved);
        taken = inventory.CountItems(name, -1, false) - before;
      }

      if (taken > 0)
      {
        // When the whole stack is taken its slot is removed, and index is stepped back so the
        // stack that shifts into this position is not skipped.
        if (taken >= item.m_stack) { from.RemoveItem(index); index--; }
        else { item.m_stack -= taken; }
        pulled += taken;
      }

      // A partial add or no room at all marks the inventory as full and ends the scan of this
      // container.
      if (taken < move || move <= 0) { full = true; break; }
    }

    // The container is saved only when something actually left it.
    if (pulled > 0) { saveContainer.Invoke(container, null); }
    return pulled;
  }
}
