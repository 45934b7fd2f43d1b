/*
 * Hooks two inventory plugins, when they are loaded, through reflection and Harmony.
 * QuickStackPullingMode narrows the quick-stack plugin's nearby-container test with the pulling
 * plugin's per-player mode and container checks. It also redraws that plugin's status effects and
 * toggle message for a three-way mode. QuickStackSingleItems lets unstackable items through the
 * quick-stack filter, then holds back for each container pass those with no match in that
 * container. QuickStackSorting takes over chest sorting: the chest's owner sorts at once, while
 * other players send an inventory snapshot and favourite positions by RPC for the owner to verify.
 * Each Initialize fills static delegates and fields that start null, so it must run before any
 * patched method is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using Jotunn.Configs;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>
/// Links the quick-stack plugin's nearby-container choice and the pulling plugin's status display
/// to one stored per-player mode.
/// </summary>
internal static class QuickStackPullingMode
{
  /// <summary>
  /// These values are compared with the integer returned by GetPullMode.
  /// </summary>
  private const int Off = 0;
  private const int All = 1;
  private const int MineOnly = 2;
  private static Func<Player, bool> pullingAllowed = null!;
  private static Func<ZNetView, bool> containerAllowed = null!;
  private static Func<Container, bool> craftingSupply = null!;
  private static BepInEx.Configuration.ConfigEntryBase statusDisplay = null!;
  private static MethodInfo modeOf = null!;
  /// <summary>
  /// Off and MineOnly effects are read from the pulling plugin; the All effect is created here.
  /// </summary>
  private static StatusEffect offStatus = null!, mineOnlyStatus = null!, allStatus = null!;

  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
  {
    // Returns quietly when either plugin is absent; GetType with true throws when a plugin is
    // present but a type has moved.
    if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out var azu) ||
        !PluginIds.TryGet("goldenrevolver.quick_stack_store", out var quickstack))
      return;

    var azuAssembly = azu!.Instance.GetType().Assembly;
    var extensions = azuAssembly.GetType("AzuCraftyBoxes.Util.PlayerPullingExtensions", true)!;
    var allowed = AccessTools.Method(extensions, "IsPullingAllowed", new[] { typeof(Player) })!;
    var mode = AccessTools.Method(extensions, "GetPullMode", new[] { typeof(Player) })!;
    modeOf = mode;
    var show = AccessTools.Method(extensions, "ApplyPullingStatusEffect", new[] { typeof(Player) })!;
    var update = AccessTools.Method(azu.Instance.GetType(), "Update")!;
    var toggle = AccessTools.Method(azuAssembly.GetType("AzuCraftyBoxes.Patches.CraftyToggle", true)!, "PullModeAllows", new[] { typeof(ZNetView) })!;
    var crafty = AccessTools.Method(azuAssembly.GetType("AzuCraftyBoxes.Patches.ContainerExtensions", true)!, "IsCraftyContainer", new[] { typeof(Container) })!;
    var affected = AccessTools.Method(
      quickstack.Instance.GetType().Assembly.GetType("QuickStackStore.AreaStackRestockHelper", true)!,
      "ShouldAffectNonOwnerContainer", new[] { typeof(Container), typeof(long), typeof(bool) })!;
    // The display setting is looked up in the pulling plugin's own config, so its key must match
    // that plugin's section and name exactly.
    var setting = new BepInEx.Configuration.ConfigDefinition("1 - General", "Prevent Pulling Status");
    if (allowed is null || mode is null || show is null || update is null || toggle is null || crafty is null ||
        affected is null || !azu.Instance.Config.ContainsKey(setting))
      throw new InvalidOperationException("AzuCraftyBoxes' pulling mode or Quick Stack's nearby-container check moved.");
    pullingAllowed = AccessTools.MethodDelegate<Func<Player, bool>>(allowed)!;
    containerAllowed = AccessTools.MethodDelegate<Func<ZNetView, bool>>(toggle)!;
    craftingSupply = AccessTools.MethodDelegate<Func<Container, bool>>(crafty)!;
    statusDisplay = azu.Instance.Config[setting];

    // A postfix on the non-owner container test, a replacing prefix on the status display, and a
    // transpiler on the toggle key handler's message.
    harmony.Patch(affected, postfix: new HarmonyMethod(typeof(QuickStackPullingMode), nameof(ApplyPullingMode)));
    harmony.Patch(show, prefix: new HarmonyMethod(typeof(QuickStackPullingMode), nameof(ShowChangedMode)));
    harmony.Patch(update, transpiler: new HarmonyMethod(typeof(QuickStackPullingMode), nameof(ConfirmationText)));
    var statusType = azuAssembly.GetType("AzuCraftyBoxes.Patches.SE_ContainerPull", true)!;
    mineOnlyStatus = (StatusEffect)AccessTools.Field(statusType, "SE_MineOnly").GetValue(null);
    offStatus = (StatusEffect)AccessTools.Field(statusType, "SE_ContainerPulling").GetValue(null);
    if (!mineOnlyStatus || !offStatus)
      throw new InvalidOperationException("AzuCraftyBoxes' pulling status effects are not initialized.");

    // Name and tooltip are captured before any change, so the second delegate can restore them and
    // destroy the created All effect.
    var original = offStatus;
    var originalName = offStatus.m_name;
    var originalTooltip = offStatus.m_tooltip;
    IntegrationChanges.Defer(
      () =>
      {
        original.m_name = "Nearby containers: Off";
        original.m_tooltip = "";
        allStatus = ScriptableObject.CreateInstance<StatusEffect>();
        allStatus.name = "PullAll";
        allStatus.m_name = "Nearby containers: All";
        allStatus.m_tooltip = "";
        allStatus.m_startMessage = allStatus.m_stopMessage = "";
      },
      () =>
      {
        original.m_name = originalName;
        original.m_tooltip = originalTooltip;
        if (allStatus) UnityEngine.Object.Destroy(allStatus);
      });

    log.LogInfo("Nearby Quick Stack and Restock follow the character's saved pulling mode; only missing choices receive the configured default.");
  }

  /// <summary>
  /// Postfix that can only turn a true result into false, never the reverse; __0 is the container
  /// argument. With no local player every container is refused.
  /// </summary>
  private static void ApplyPullingMode(Container __0, ref bool __result)
  {
    if (!__result) return;
    var player = Player.m_localPlayer;
    __result = player != null && pullingAllowed(player) && containerAllowed(GameFields.ContainerView(__0)) &&
               craftingSupply(__0);
  }

  /// <summary>
  /// Replacing prefix: returning false skips the pulling plugin's own display. The Off or All
  /// effect shows only while the display setting is On. The MineOnly effect is always removed, so
  /// MineOnly mode shows no effect at all.
  /// </summary>
  private static bool ShowChangedMode(Player __0)
  {
    var pullMode = Convert.ToInt32(modeOf.Invoke(null, new object[] { __0 }));
    // Keep the optional "On" display behavior while reporting the stored three-way mode.
    var enabledDisplay = statusDisplay.BoxedValue.ToString() == "On";
    // The All effect has no icon of its own and borrows the wood chest piece icon once a scene
    // exists; until then it stays without one.
    if (!allStatus.m_icon && ZNetScene.instance)
      allStatus.m_icon = ZNetScene.instance.GetPrefab("piece_chest_wood")?.GetComponent<Piece>()?.m_icon;
    Show(__0, offStatus, enabledDisplay && pullMode == Off);
    Show(__0, allStatus, enabledDisplay && pullMode == All);
    Show(__0, mineOnlyStatus, false);
    return false;
  }

  private static void Show(Player player, StatusEffect effect, bool shown)
  {
    if (shown) player.GetSEMan().AddStatusEffect(effect);
    else player.GetSEMan().RemoveStatusEffect(effect);
  }

  /// <summary>
  /// Rewrites the three ldstr operands of the toggle message in place. A string found twice, or
  /// missing, makes the count differ from three, and the patch throws.
  /// </summary>
  private static IEnumerable<CodeInstruction> ConfirmationText(
    IEnumerable<CodeInstruction> instructions)
  {
    var replacements = new Dictionary<string, string?>
    {
      ["Pull from containers?"] = "Nearby containers",
      ["<color=green>Yes</color>"] = "<color=green>All</color>",
      ["<color=red>No</color>"] = "<color=red>Off</color>"
    };
    var code = instructions.ToList();
    var found = code.Where(instruction => instruction.opcode == OpCodes.Ldstr && replacements.ContainsKey((string)instruction.operand)).ToList();
    if (found.Count != replacements.Count)
      throw new InvalidOperationException("AzuCraftyBoxes' Alt + O message changed.");
    foreach (var instruction in found)
      instruction.operand = replacements[(string)instruction.operand];
    return code;
  }
}

/// <summary>
/// Lets single-slot items be quick stacked, but only into containers already holding a matching
/// item.
/// </summary>
internal static class QuickStackSingleItems
{
  /// <summary>
  /// Bound to the quick-stack plugin's CompareSlotOrder and used to reorder the list after a pass.
  /// </summary>
  private static Func<Vector2i, Vector2i, int> slotOrder = null!;

  internal static void Initialize(IntegrationPatches harmony)
  {
    if (!PluginIds.TryGet("goldenrevolver.quick_stack_store", out var plugin)) return;
    var assembly = plugin.Instance.GetType().Assembly;
    var module = assembly.GetType("QuickStackStore.QuickStackModule", true)!;
    var order = AccessTools.Method(assembly.GetType("QuickStackStore.Helper", true)!,
        "CompareSlotOrder")!;
    slotOrder = AccessTools.MethodDelegate<Func<Vector2i, Vector2i, int>>(order)!;
    var decide = AccessTools.Method(module, "ShouldQuickStackItem")!;
    var quickStack = AccessTools.Method(module, "QuickStackIntoThisContainer")!;
    // The filter change works on the stack-size check; the prefix and finalizer wrap each
    // per-container pass.
    harmony.Patch(decide,
        transpiler: new HarmonyMethod(typeof(QuickStackSingleItems), nameof(IncludeSingles)));
    harmony.Patch(quickStack,
        new HarmonyMethod(typeof(QuickStackSingleItems), nameof(SetAsideUnmatched)),
        finalizer: new HarmonyMethod(typeof(QuickStackSingleItems), nameof(ReturnUnmatched)));
  }

  private static bool Egg(ItemDrop.ItemData item) => item.m_shared.m_name == "$item_dragonegg";

  // Dragon eggs and other equipment keep their deliberate two-slot limit.
  private static bool Single(ItemDrop.ItemData item) =>
      item.m_shared.m_maxStackSize <= 1 && !Egg(item);

  /// <summary>
  /// Finds the one place that loads item.m_shared.m_maxStackSize. The m_shared load becomes a nop
  /// and the field load becomes a call, so the item still on the stack is passed to StackLimit and
  /// its result stands in for the real limit.
  /// </summary>
  private static IEnumerable<CodeInstruction> IncludeSingles(
      IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var shared = AccessTools.Field(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
    var limit = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData),
        nameof(ItemDrop.ItemData.SharedData.m_maxStackSize));
    var checks = Enumerable.Range(1, code.Count - 1)
        .Where(index => code[index].LoadsField(limit) && code[index - 1].LoadsField(shared)).ToList();
    if (checks.Count != 1)
      throw new InvalidOperationException("Quick Stack's stackable item check changed.");
    code[checks[0] - 1].opcode = OpCodes.Nop;
    code[checks[0] - 1].operand = null;
    code[checks[0]].opcode = OpCodes.Call;
    code[checks[0]].operand = AccessTools.Method(typeof(QuickStackSingleItems), nameof(StackLimit));
    return code;
  }

  /// <summary>
  /// Eggs always report 2. Other single items report 2 only when unequipped and not magic, else
  /// their real limit of 1. A plain unequipped sword therefore passes the check, and the same sword
  /// equipped does not.
  /// </summary>
  private static int StackLimit(ItemDrop.ItemData item) =>
      Egg(item) || Single(item) && !item.m_equipped && !item.IsMagic() ? 2 : item.m_shared.m_maxStackSize;

  /// <summary>
  /// A match needs the same name, quality, variant and world level, and the stored item must not be
  /// magic.
  /// </summary>
  private static bool Matched(Inventory container, ItemDrop.ItemData item) =>
      container.GetAllItems().Any(stored =>
          stored.m_shared.m_name == item.m_shared.m_name && stored.m_quality == item.m_quality &&
          stored.m_variant == item.m_variant && stored.m_worldLevel == item.m_worldLevel && !stored.IsMagic());

  // Quick Stack can consume up to two matches in one pass. Held-back singles do not prevent it
  // from continuing through its other, normal quick-stack items.
  private static void SetAsideUnmatched(List<ItemDrop.ItemData>? nonTrophies, Inventory container,
      out List<ItemDrop.ItemData>? __state)
  {
    __state = null;
    if (nonTrophies is null) return;
    for (var i = nonTrophies.Count - 1; i >= 0; i--)
    {
      var item = nonTrophies[i];
      if (!Single(item) || Matched(container, item)) continue;
      (__state ??= new()).Add(item);
      nonTrophies.RemoveAt(i);
    }
  }

  /// <summary>
  /// Finalizer: returning __exception rethrows any error unchanged and returns null on success.
  /// Held-back items are restored even when the pass fails.
  /// </summary>
  private static Exception? ReturnUnmatched(Exception? __exception, List<ItemDrop.ItemData>? nonTrophies,
      List<ItemDrop.ItemData>? __state)
  {
    if (__state is not null)
    {
      nonTrophies!.AddRange(__state);
      // Keep an exceptional pass from changing the player's inventory order either.
      nonTrophies.Sort((a, b) => -slotOrder(a.m_gridPos, b.m_gridPos));
    }
    return __exception;
  }
}

/// <summary>
/// The class attribute registers the Container.Awake postfix below; every other patch is applied in
/// Initialize.
/// </summary>
[HarmonyPatch]
internal static class QuickStackSorting
{
  /// <summary>
  /// Both RPCs are registered by name on each peer's container view, so sender and owner must agree
  /// on these strings.
  /// </summary>
  private const string RequestRpc = "ProgressionFixSortChest";
  private const string ResultRpc = "ProgressionFixSortChestResult";

  private static FieldInfo criterion = null!;
  private static FieldInfo mergeStacks = null!;
  private static Comparison<ItemDrop.ItemData> compare = null!;
  /// <summary>
  /// Wraps Container.CheckAccess(long), which checks a player ID rather than a peer ID.
  /// </summary>
  private static readonly Func<Container, long, bool> canAccess = AccessTools.MethodDelegate<Func<Container, long, bool>>(
      AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) }))!;
  private static readonly Action<Inventory, bool, bool> Changed = AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
      AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }))!;
  private static Action<List<ItemDrop.ItemData>, Inventory> merge = null!;
  /// <summary>
  /// Custom data keys with this Epic Loot prefix, or favourite marker keys, do not block merging.
  /// </summary>
  private const string EpicLootData = "randyknapp.mods.epicloot#";

  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
  {
    if (!PluginIds.TryGet("goldenrevolver.quick_stack_store", out var plugin)) return;
    var store = plugin.Instance.GetType().Assembly;
    var module = store.GetType("QuickStackStore.SortModule", true)!;
    var settings = store.GetType("QuickStackStore.QSSConfig+SortConfig", true)!;
    criterion = AccessTools.Field(settings, "SortCriteria");
    mergeStacks = AccessTools.Field(settings, "SortMergesStacks");
    var comparer = AccessTools.Method(module, "SortCompare");
    // merge is bound to the same method the MergeStacks prefix replaces, so SortChest's merges use
    // the rules below.
    var mergeMethod = AccessTools.Method(module, "MergeStacks");
    compare = AccessTools.MethodDelegate<Comparison<ItemDrop.ItemData>>(comparer)!;
    merge = AccessTools.MethodDelegate<Action<List<ItemDrop.ItemData>, Inventory>>(mergeMethod)!;
    harmony.Patch(mergeMethod,
        new HarmonyMethod(typeof(QuickStackSorting), nameof(MergeStacks)));
    if (criterion is null || mergeStacks is null)
      throw new MissingMemberException("Quick Stack's sort settings changed.");
    harmony.Patch(AccessTools.Method(module, "SortByGetter"),
        postfix: new HarmonyMethod(typeof(QuickStackSorting), nameof(StackWeight)));
    harmony.Patch(AccessTools.Method(module, "GetAllowedSlots"),
        postfix: new HarmonyMethod(typeof(QuickStackSorting), nameof(TopFirst)));
    harmony.Patch(AccessTools.Method(module, "SortContainer"),
        new HarmonyMethod(typeof(QuickStackSorting), nameof(SortContainer)));
    log.LogInfo("Quick Stack sorts by total stack weight and preserves favorite items in chests, including remote-owned chests.");
  }

  /// <summary>
  /// Postfix on the sort key getter; when the criterion setting is Weight, the item's GetWeight
  /// value replaces the key.
  /// </summary>
  private static void StackWeight(ItemDrop.ItemData item, ref IComparable __result)
  {
    if (((BepInEx.Configuration.ConfigEntryBase)criterion.GetValue(null)).BoxedValue.ToString() == "Weight")
      __result = item.GetWeight(); // comparer is intentionally descending for Weight
  }

  /// <summary>
  /// Reserved cells are dropped and the rest ordered row by row: (3,0) comes before (0,1).
  /// </summary>
  private static void TopFirst(Inventory inventory, List<Vector2i> __result)
  {
    __result.RemoveAll(cell => RecallRecovery.Reserves(inventory, cell));
    __result.Sort((left, right) =>
        left.y != right.y ? left.y.CompareTo(right.y) : left.x.CompareTo(right.x));
  }

  /// <summary>
  /// Replacing prefix; without a local player the plugin's own sort runs. Favourite items' cells
  /// are protected and never moved.
  /// </summary>
  private static bool SortContainer(Container container)
  {
    if (!Player.m_localPlayer) return true;
    var inventory = container.GetInventory();
    var protectedSlots = new HashSet<Vector2i>(
        inventory.GetAllItems().Where(PersistentFavorites.IsFavoriteItem).Select(item => item.m_gridPos));
    if (container.IsOwner())
      SortChest(inventory, protectedSlots);
    else
    {
      // Request layout: the snapshot as a length-prefixed byte array, a cell count, then one x and
      // y int pair per protected cell.
      var request = new ZPackage();
      request.Write(Snapshot(inventory));
      request.Write(protectedSlots.Count);
      foreach (var cell in protectedSlots)
      {
        request.Write(cell.x);
        request.Write(cell.y);
      }
      GameFields.ContainerView(container).InvokeRPC(RequestRpc, request);
    }
    return false;
  }

  /// <summary>
  /// Serializes the inventory as the owner would, so a sender and the owner can compare whole
  /// inventories byte for byte.
  /// </summary>
  private static byte[] Snapshot(Inventory inventory)
  {
    var package = new ZPackage();
    inventory.Save(package);
    return package.GetArray();
  }

  /// <summary>
  /// Unprotected items fill free cells row by row. Because every item came from this grid, there
  /// are always enough cells. With a favourite at (1,0), the first two sorted items land at (0,0)
  /// and (2,0).
  /// </summary>
  private static void SortChest(Inventory inventory, HashSet<Vector2i> protectedSlots)
  {
    var toSort = inventory.GetAllItems()
        .Where(item => !protectedSlots.Contains(item.m_gridPos)).ToList();
    // Merging comes before sorting, so stacks emptied by it are already gone from toSort and the
    // inventory.
    if ((bool)((BepInEx.Configuration.ConfigEntryBase)mergeStacks.GetValue(null)).BoxedValue)
      merge(toSort, inventory);
    toSort.Sort(compare);
    var next = 0;
    for (var y = 0; y < inventory.GetHeight() && next < toSort.Count; y++)
      for (var x = 0; x < inventory.GetWidth() && next < toSort.Count; x++)
      {
        var cell = new Vector2i(x, y);
        if (protectedSlots.Contains(cell)) continue;
        toSort[next++].m_gridPos = cell;
      }
    // Grid positions were assigned directly, so Changed is called once afterwards to record the
    // new layout.
    Changed(inventory, false, false);
  }

  /// <summary>
  /// Replacing prefix. Each item is poured into earlier stacks in the list with space, the same
  /// quality and type, and compatible runes. With a limit of 50, stacks of 30 and 40 become 50 and
  /// 20.
  /// </summary>
  private static bool MergeStacks(List<ItemDrop.ItemData> toMerge, Inventory inventory)
  {
    // An item with no custom data is mergeable, since All over no keys is true.
    static bool Mergeable(ItemDrop.ItemData item) => item.m_customData.Keys.All(key =>
        key.StartsWith(EpicLootData, StringComparison.Ordinal) || PersistentFavorites.IsMarker(key));
    for (var i = 0; i < toMerge.Count; i++)
    {
      var item = toMerge[i];
      if (!Mergeable(item)) continue;
      for (var j = 0; j < i && item.m_stack > 0; j++)
      {
        var stack = toMerge[j];
        var space = stack.m_shared.m_maxStackSize - stack.m_stack;
        if (space <= 0 || stack.m_quality != item.m_quality || !stack.IsSameType(item) ||
            !Mergeable(stack) || !RuneStacks.StacksWith(stack, item))
          continue;
        var amount = Math.Min(space, item.m_stack);
        stack.m_stack += amount;
        item.m_stack -= amount;
        // The favourite markers of the item poured in are carried over to the receiving stack.
        PersistentFavorites.KeepMarkers(stack, item);
      }
      if (item.m_stack <= 0)
      {
        inventory.RemoveItem(item);
        // i-- keeps the next item from being skipped after the removal.
        toMerge.RemoveAt(i--);
      }
    }
    return false;
  }

  /// <summary>
  /// Every container view registers both RPCs, whether or not this peer will be the sender or the
  /// owner.
  /// </summary>
  [HarmonyPostfix, HarmonyPatch(typeof(Container), "Awake")]
  private static void Register(Container __instance, ZNetView ___m_nview)
  {
    // compare is set only after the quick-stack plugin is found, so without it no RPCs are
    // registered.
    if (compare is null || ___m_nview is null || !___m_nview.IsValid()) return;
    ___m_nview.Register<ZPackage>(RequestRpc, (sender, request) =>
        Receive(__instance, ___m_nview, sender, request));
    ___m_nview.Register<bool>(ResultRpc, (sender, sorted) =>
    {
      // Normal player-to-player RPCs identify the sender. Registered ZDO chests are an exception and
      // pass the neutral sender 0. Our server validates the real player identity below; only trust or
      // display this result when the RPC sender actually is the chest owner.
      if (!sorted && sender == ___m_nview.GetZDO().GetOwner())
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            "The chest changed before sorting. Click Sort again.");
    });
  }

  /// <summary>
  /// Only the view's owner sorts. The sender is mapped to a player ID through a live Player the
  /// sender owns, or else a ready peer whose character is a Player prefab owned by that peer. ID 0
  /// or failed access drops the request.
  /// </summary>
  private static void Receive(Container container, ZNetView view, long sender, ZPackage request)
  {
    if (!view.IsOwner() || !Plugin.Ready) return;
    // Client peer IDs are transport handles. Registered ZDO chests call the server as neutral sender 0,
    // and a host's local player must not be confused with a remote sender with the same numeric value.
    long playerId;
    var remote = Player.GetAllPlayers().FirstOrDefault(candidate => candidate.GetOwner() == sender);
    if (remote) playerId = remote.GetPlayerID();
    else
    {
      var peer = ZNet.instance.GetPeers().FirstOrDefault(candidate => candidate.m_uid == sender);
      if (peer is null || !peer.IsReady()) return;
      var player = ZDOMan.instance.GetZDO(peer.m_characterID);
      if (player is null || player.GetPrefab() != "Player".GetStableHashCode() || player.GetOwner() != sender) return;
      playerId = player.GetLong(ZDOVars.s_playerID);
    }
    if (playerId == 0 || !canAccess(container, playerId)) return;
    var inventory = container.GetInventory();
    var expected = Snapshot(inventory);
    var received = request.GetArray();
    if (received.Length < 4) return;
    // The length is checked before reading the array, then the position rewinds to read the prefix
    // again as part of ReadByteArray. A snapshot of another length is a chest that changed.
    if (request.ReadInt() != expected.Length)
    {
      view.InvokeRPC(sender, ResultRpc, false);
      return;
    }
    // The snapshot's length prefix and the count take 8 bytes, plus 8 per cell pair. A 200-byte
    // snapshot with two favourites gives exactly 224 bytes.
    if (received.Length < expected.Length + 8 ||
        received.Length > expected.Length + 8 + inventory.NrOfItems() * 8) return;
    request.SetPos(0);
    if (!request.ReadByteArray().SequenceEqual(expected))
    {
      // A stale request would protect an old grid position and could move a different favorite item.
      view.InvokeRPC(sender, ResultRpc, false);
      return;
    }
    var count = request.ReadInt();
    // The count must fit the number of items and agree exactly with the byte length already
    // measured.
    if (count < 0 || count > inventory.NrOfItems() || received.Length != expected.Length + 8 + count * 8) return;
    var protectedSlots = new HashSet<Vector2i>();
    for (var i = 0; i < count; i++)
    {
      var x = request.ReadInt();
      var y = request.ReadInt();
      var cell = new Vector2i(x, y);
      // Each protected cell must hold an item and appear only once; otherwise the request is
      // dropped without any reply.
      if (inventory.GetItemAt(x, y) is null || !protectedSlots.Add(cell)) return;
    }
    SortChest(inventory, protectedSlots);
    view.InvokeRPC(sender, ResultRpc, true);
  }
}
