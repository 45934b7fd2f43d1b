/*
 * Three build-menu patches. The first binds to the storage-chest mod's members by reflection and
 * turns a Ctrl-click on a piece into pulling that piece's summed costs out of nearby chests into
 * the player's inventory. The second throttles the requirement refresh of visible build buttons to
 * one pass every 0.2 seconds, and holds it back for one interval after the buttons are rebuilt.
 * The third keeps, for each piece table, a snapshot of what UpdateAvailable read and wrote. It
 * skips the original method while the reference and internal version counter of every input and
 * output collection still match that snapshot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Ctrl + left click on a piece in the build menu pulls its materials from nearby AzuCraftyBoxes
/// chests instead of selecting the piece. Crafty Boxes' own CanItemBePulled and CheckAndDecrement
/// decide what may be taken, so its blacklists and its container range setting apply.
/// </summary>
internal static class BuildMaterialPull
{
    /// <summary>
    /// These delegates are set only in Initialize, after every lookup has succeeded, and the
    /// OnSelectPiece prefix is patched only after that, so the pull code never runs with them
    /// unset.
    /// </summary>
    private static ConfigEntry<float> range;
    private static Func<bool> pullingPrevented;
    private static Func<string, string, bool> canBePulled;
    private static Func<int, int> leaveOne;

    private static MethodInfo nearbyContainers;          // AzuCraftyBoxes.API.GetNearbyContainers<Player>()
    private static MethodInfo containerInventory;
    private static MethodInfo containerPrefab;
    private static MethodInfo saveContainer;
    /// <summary>
    /// vanillaChest is the one field of type Container on the vanilla wrapper; SingleOrDefault
    /// yields null when there are none, and a second match throws, so either case stops Initialize.
    /// </summary>
    private static Type vanillaContainer;
    private static FieldInfo vanillaChest;

    internal static void Initialize(IntegrationPatches harmony, BepInEx.Logging.ManualLogSource log)
    {
        // Without the chest mod, nothing is bound or patched and no message is logged.
        if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out BepInEx.PluginInfo info))
            return;

        // Any missing member stops the feature here rather than half-pulling when a newer
        // Crafty Boxes restructures its chest access.
        Assembly azu = info.Instance.GetType().Assembly;
        Type api = azu.GetType("AzuCraftyBoxes.API");
        Type icontainer = azu.GetType("AzuCraftyBoxes.IContainers.IContainer");
        Type misc = azu.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions");
        Type boxes = azu.GetType("AzuCraftyBoxes.Util.Functions.Boxes");
        MethodInfo preventMethod = misc == null ? null : AccessTools.Method(misc, "ShouldPrevent", Type.EmptyTypes);
        MethodInfo pullMethod = api == null ? null : AccessTools.Method(api, "CanItemBePulled", [typeof(string), typeof(string)]);
        MethodInfo leaveMethod = boxes == null ? null : AccessTools.Method(boxes, "CheckAndDecrement", [typeof(int)]);
        // Looked up by name alone and closed over Player, so Chests can invoke it with a player
        // and a radius.
        nearbyContainers = api == null ? null
            : AccessTools.Method(api, "GetNearbyContainers", null)?.MakeGenericMethod(typeof(Player));
        containerInventory = icontainer == null ? null : AccessTools.Method(icontainer, "GetInventory", Type.EmptyTypes);
        containerPrefab = icontainer == null ? null : AccessTools.Method(icontainer, "GetPrefabName", Type.EmptyTypes);
        saveContainer = icontainer == null ? null : AccessTools.Method(icontainer, "Save", Type.EmptyTypes);
        vanillaContainer = azu.GetType("AzuCraftyBoxes.IContainers.VanillaContainer");
        vanillaChest = vanillaContainer == null ? null
            : AccessTools.GetDeclaredFields(vanillaContainer).SingleOrDefault(field => field.FieldType == typeof(Container));

        // range is the chest mod's own config entry; reading range.Value on each call makes the
        // pull radius follow changes to that setting.
        if (!info.Instance.Config.TryGetEntry("2 - CraftyBoxes", "Container Range", out range) ||
            preventMethod is null || pullMethod is null || leaveMethod is null || nearbyContainers is null ||
            containerInventory is null || containerPrefab is null || saveContainer is null || vanillaChest is null)
            throw new InvalidOperationException("AzuCraftyBoxes' chest access moved.");

        // Bound as typed delegates once, so per-click checks avoid reflective Invoke; the
        // container methods above are still invoked reflectively.
        pullingPrevented = AccessTools.MethodDelegate<Func<bool>>(preventMethod);
        canBePulled = AccessTools.MethodDelegate<Func<string, string, bool>>(pullMethod);
        leaveOne = AccessTools.MethodDelegate<Func<int, int>>(leaveMethod);

        harmony.Patch(AccessTools.Method(typeof(BuildUi), "OnSelectPiece"),
            prefix: new HarmonyMethod(typeof(BuildMaterialPull), nameof(PullInsteadOfSelecting)));

        log.LogInfo("Ctrl + left click in the build menu pulls a piece's materials from AzuCraftyBoxes' chests.");
    }

    /// <summary>
    /// Harmony prefix: returning true lets OnSelectPiece select the piece as usual, and returning
    /// false skips it. A Ctrl-click therefore falls back to normal selection when there is no local
    /// player, when the chest mod prevents pulling, or when the piece has no usable costs.
    /// </summary>
    private static bool PullInsteadOfSelecting(Piece piece)
    {
        if (!ZInput.GetKey(KeyCode.LeftControl) && !ZInput.GetKey(KeyCode.RightControl))
            return true;

        Player player = Player.m_localPlayer;
        if (player == null || piece == null || pullingPrevented())
            return true;

        List<(ItemDrop Material, int Amount)> costs = Costs(piece);
        if (costs.Count == 0)
            return true;

        Pull(player, costs);
        return false;
    }

    // One entry per material, with the amounts of repeated requirements added up.
    private static List<(ItemDrop Material, int Amount)> Costs(Piece piece)
    {
        // Requirements are merged by the item's shared name, so requirements of 5 and 3 for the
        // same item become one entry of 8. Entries without an item or with an amount of 0 or less
        // are dropped, which keeps every Amount positive for the division in Pull.
        List<(ItemDrop Material, int Amount)> costs = new List<(ItemDrop Material, int Amount)>();
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem == null || requirement.m_amount <= 0)
                continue;

            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int index = costs.FindIndex(cost => cost.Material.m_itemData.m_shared.m_name == name);
            if (index < 0)
                costs.Add((requirement.m_resItem, requirement.m_amount));
            else
                costs[index] = (costs[index].Material, costs[index].Amount + requirement.m_amount);
        }
        return costs;
    }

    // Tops the inventory up to one more build than it already holds materials for.
    private static void Pull(Player player, List<(ItemDrop Material, int Amount)> costs)
    {
        Inventory inventory = player.GetInventory();
        // Integer division gives the number of complete builds the inventory already covers.
        // Example: costs of 10 wood and 4 stone with 25 wood and 3 stone held gives min(2, 0) = 0.
        int builds = costs.Min(cost => inventory.CountItems(cost.Material.m_itemData.m_shared.m_name, -1, true) / cost.Amount);
        List<object> chests = Chests(player);
        List<string> missing = new List<string>();
        bool noRoom = false;
        foreach ((ItemDrop material, int amount) in costs)
        {
            string name = material.m_itemData.m_shared.m_name;
            // Continuing the example, the target is one build: wood wants 10 - 25 = -15 and is
            // skipped, and stone wants 4 - 3 = 1.
            int wanted = (builds + 1) * amount - inventory.CountItems(name, -1, true);
            if (wanted <= 0)
                continue;

            int pulled = 0;
            bool full = false;
            // Chests are tried in the order the chest mod returns them, until the amount is met or
            // the inventory runs out of room.
            foreach (object chest in chests)
            {
                if (pulled >= wanted || full)
                    break;
                pulled += PullFrom(chest, material, wanted - pulled, inventory, ref full);
            }

            if (pulled > 0)
                player.ShowPickupMessage(material.m_itemData, pulled);
            if (pulled < wanted)
                missing.Add($"{wanted - pulled} {name}");
            // A full inventory ends only this material's chest loop; the remaining materials are
            // still attempted.
            noRoom |= full;
        }

        // The no-room message replaces the list of shortfalls, so only one centre message is
        // shown.
        if (noRoom)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return;
        }

        if (missing.Count > 0)
            player.Message(MessageHud.MessageType.Center, "Not in nearby chests: " + string.Join(", ", missing));
    }

    /// <summary>
    /// Sums what could be pulled from every nearby chest without moving anything, and gives 0 while
    /// the chest mod prevents pulling.
    /// </summary>
    internal static int InChests(Player player, ItemDrop material)
    {
        if (pullingPrevented())
            return 0;

        int total = 0;
        foreach (object chest in Chests(player))
            total += Pullable(chest, material);
        return total;
    }

    /// <summary>AzuCraftyBoxes' chest slack rule for a player-owned amount.</summary>
    internal static int RetainedAmount(int available) => leaveOne != null ? leaveOne(available) : available;

    /// <summary>AzuCraftyBoxes' source inventory filtering, including quality and world level.</summary>
    internal static IEnumerable<(Container Container, ItemDrop.ItemData Item, int Amount)> PaymentSources(Player player, string prefab, int quality)
    {
        if (pullingPrevented == null || pullingPrevented())
            yield break;
        foreach (object candidate in Chests(player))
        {
            if (!vanillaContainer.IsInstanceOfType(candidate) || !canBePulled((string)containerPrefab.Invoke(candidate, null), prefab))
                continue;
            Container container = (Container)vanillaChest.GetValue(candidate);
            Inventory inventory = container.GetInventory();
            ItemDrop.ItemData material = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;
            int available = leaveOne(inventory.CountItems(material.m_shared.m_name, quality));
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (available <= 0)
                    break;
                if (item.m_dropPrefab?.name != prefab || quality >= 0 && item.m_quality != quality || item.m_worldLevel < Game.m_worldLevel)
                    continue;
                int amount = Math.Min(available, item.m_stack);
                available -= amount;
                yield return (container, item, amount);
            }
        }
    }

    // Vanilla containers whose chest has been destroyed are left out.
    private static List<object> Chests(Player player)
        => ((IEnumerable)nearbyContainers.Invoke(null, new object[] { player, range.Value }))
            .Cast<object>()
            .Where(container => !vanillaContainer.IsInstanceOfType(container) ||
                (Container)vanillaChest.GetValue(container) != null)
            .ToList();

    /// <summary>
    /// A chest counts only if it has an inventory and the chest mod allows this item prefab from
    /// this container prefab. The item count is then passed through the chest mod's
    /// CheckAndDecrement, and its result is the amount offered.
    /// </summary>
    private static int Pullable(object container, ItemDrop material)
    {
        Inventory inventory = (Inventory)containerInventory.Invoke(container, null);
        if (inventory == null || !canBePulled((string)containerPrefab.Invoke(container, null), material.name))
            return 0;

        return leaveOne(inventory.CountItems(material.m_itemData.m_shared.m_name, -1, true));
    }

    private static int PullFrom(object container, ItemDrop material, int wanted, Inventory inventory, ref bool full)
    {
        // The request is capped by what this chest offers, so a chest never gives more than
        // Pullable reported.
        int available = Math.Min(wanted, Pullable(container, material));
        if (available <= 0)
            return 0;

        Inventory chest = (Inventory)containerInventory.Invoke(container, null);
        string name = material.m_itemData.m_shared.m_name;
        int pulled = 0;
        List<ItemDrop.ItemData> items = chest.GetAllItems();
        for (int i = 0; i < items.Count && pulled < available; i++)
        {
            ItemDrop.ItemData item = items[i];
            // Stacks with a lower world level than the current game's are never taken.
            if (item.m_shared.m_name != name || item.m_worldLevel < Game.m_worldLevel)
                continue;

            // Room is the free space in existing stacks of this name and world level, plus a full
            // stack for each empty slot.
            int room = inventory.FindFreeStackSpace(name, item.m_worldLevel) +
                inventory.GetEmptySlots() * item.m_shared.m_maxStackSize;
            int take = Math.Min(item.m_stack, Math.Min(available - pulled, room));
            int added = 0;
            if (take > 0)
            {
                // A copy with the reduced stack is added. The difference in the inventory count,
                // not take, decides how much leaves the chest.
                ItemDrop.ItemData copy = item.Clone();
                copy.m_stack = take;
                int before = inventory.CountItems(name, -1, false);
                inventory.AddItem(copy);
                added = inventory.CountItems(name, -1, false) - before;
            }

            if (added > 0)
            {
                // If the whole stack moved, it is removed and i steps back, so the item that
                // shifts into slot i is still visited.
                if (added >= item.m_stack)
                {
                    chest.RemoveItem(i);
                    i--;
                }
                else
                {
                    item.m_stack -= added;
                }
                pulled += added;
            }

            // If fewer items landed than were tried, or there was no room, the inventory is
            // treated as full. This stops this chest and, through the ref flag, the caller's loop
            // over chests for this material.
            if (added < take || take <= 0)
            {
                full = true;
                break;
            }
        }

        // The chest is saved only when something left it.
        if (pulled > 0)
            saveContainer.Invoke(container, null);
        return pulled;
    }
}

// Refreshes the requirement display of the visible build menu buttons every 0.2 seconds.
[HarmonyPatch(typeof(BuildUi), "Update")]
internal static class BuildMenuRequirements
{
    // Set when the buttons are rebuilt; the refresh then waits for the next interval.
    private static int setUpFrame = -1;
    /// <summary>
    /// Unscaled time keeps the interval at 0.2 real seconds whatever the time scale.
    /// </summary>
    private static float nextRefresh;
    /// <summary>
    /// When false, rebuilds do not delay the refresh.
    /// </summary>
    internal static bool WaitAfterSetup = true;

    [HarmonyPatch(typeof(BuildUi), "UpdatePieceButtons")]
    private static class SetUp
    {
        private static void Postfix()
        {
            if (WaitAfterSetup)
                setUpFrame = Time.frameCount;
        }
    }

    private static void Postfix(List<BuildUiPieceButton> ___m_pieceButtons)
    {
        // A pending rebuild is handled in two frames. Example: buttons rebuilt in frame 100 mean
        // frame 100 returns at once, and frame 101 clears the marker and schedules the next
        // refresh for 0.2 seconds later.
        if (setUpFrame >= 0)
        {
            // Skip the frame the buttons were rebuilt in, then wait one interval.
            if (Time.frameCount == setUpFrame)
                return;

            setUpFrame = -1;
            nextRefresh = Time.unscaledTime + 0.2f;
            return;
        }

        if (Time.unscaledTime < nextRefresh)
            return;

        nextRefresh = Time.unscaledTime + 0.2f;
        // Inactive buttons are skipped, so hidden categories cost nothing.
        foreach (BuildUiPieceButton button in ___m_pieceButtons)
            if (button.gameObject.activeInHierarchy)
                button.UpdateRequirements();
    }
}

// Skips PieceTable.UpdateAvailable when neither its inputs nor its outputs changed since the last run.
// Only active while no other mod's patch on that method is unknown.
[HarmonyPatch(typeof(PieceTable), nameof(PieceTable.UpdateAvailable))]
internal static class BuildPieceList
{
    internal const string Feature = "Skipping unchanged build piece lists";
    /// <summary>
    /// Declaring types whose patches on UpdateAvailable do not disable skipping; this class is
    /// listed so that its own prefix and postfix do not count.
    /// </summary>
    private static readonly string[] KnownHooks =
    [
        "Jotunn.Managers.PieceManager+Patches",
        "Treadwell.RoadFeatureModule",
        typeof(BuildPieceList).FullName,
    ];
    /// <summary>
    /// These read each collection's private _version counter, which the collection changes on
    /// mutation. The same reference with the same version therefore means unchanged contents.
    /// </summary>
    private static readonly AccessTools.FieldRef<HashSet<string>, int> NameSetVersion = AccessTools.FieldRefAccess<HashSet<string>, int>("_version");
    private static readonly AccessTools.FieldRef<HashSet<Piece>, int> PieceSetVersion = AccessTools.FieldRefAccess<HashSet<Piece>, int>("_version");
    private static readonly AccessTools.FieldRef<List<GameObject>, int> PrefabListVersion = AccessTools.FieldRefAccess<List<GameObject>, int>("_version");
    private static readonly AccessTools.FieldRef<List<Piece>, int> PieceListVersion = AccessTools.FieldRefAccess<List<Piece>, int>("_version");
    private static readonly AccessTools.FieldRef<List<List<Piece>>, int> CategoryListVersion = AccessTools.FieldRefAccess<List<List<Piece>>, int>("_version");
    private static readonly AccessTools.FieldRef<PieceTable, List<List<Piece>>> ByCategory = AccessTools.FieldRefAccess<PieceTable, List<List<Piece>>>("m_availablePiecesByCategory");
    /// <summary>
    /// The cached native pointer is zero for a destroyed Unity object, which catches a component
    /// that still compares equal by reference.
    /// </summary>
    private static readonly AccessTools.FieldRef<UnityEngine.Object, IntPtr> NativePointer = AccessTools.FieldRefAccess<UnityEngine.Object, IntPtr>("m_CachedPtr");
    /// <summary>
    /// Snapshots are keyed weakly by table, so a table's snapshot goes away with the table.
    /// </summary>
    private static readonly ConditionalWeakTable<PieceTable, Snapshot> Snapshots = new();
    private static bool hooksChecked;
    private static bool hooksKnown;

    private sealed class Snapshot
    {
        internal bool Valid;
        internal Entry[] Entries = [];
        internal HashSet<string> Known;
        internal int KnownVersion;
        internal Player Player;
        internal SeasonalItemGroup Season;
        internal bool NoPlacementCost;
        internal List<GameObject> Pieces;
        internal int PiecesVersion;
        internal HashSet<Piece> EnabledSet;
        internal HashSet<Piece> AvailableSet;
        internal int EnabledVersion;
        internal int AvailableVersion;
        internal List<List<Piece>> Categories;
        internal List<Piece>[] CategoryLists = [];
        internal int[] CategoryVersions = [];
        internal int CategoriesVersion;
    }
    private struct Entry
    {
        internal GameObject Prefab;
        internal Piece Component;
        internal string Name;
        internal bool Enabled;
        internal bool CanRockJade;
        internal Piece.PieceCategory Category;
    }

    /// <summary>
    /// When false, both prefix and postfix return at once, so no snapshot is read or written.
    /// </summary>
    internal static bool Enabled = true;

    /// <summary>
    /// Calls with hideUnavailable set, a null player or null recipes always run the original; the
    /// postfix ignores them as well.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(PieceTable __instance, HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        if (!Enabled || hideUnavailable || player == null || knownRecipies == null || !HooksKnown())
            return true;

        // The first call for a table always runs the original, because only the postfix creates
        // snapshots.
        if (!Snapshots.TryGetValue(__instance, out Snapshot snapshot) || !snapshot.Valid)
            return true;

        // Invalid until every check below confirms that nothing changed.
        snapshot.Valid = false;
        // Inputs must be the same references at the same versions, for the same player and season
        // and the same noPlacementCost flag.
        if (snapshot.Known != knownRecipies || snapshot.KnownVersion != NameSetVersion(knownRecipies) ||
            snapshot.Player != player || snapshot.Season != player.CurrentSeason ||
            snapshot.NoPlacementCost != noPlacementCost)
        {
            return true;
        }

        List<GameObject> pieces = __instance.m_pieces;
        if (snapshot.Pieces != pieces || snapshot.PiecesVersion != PrefabListVersion(pieces) ||
            snapshot.Entries.Length != pieces.Count)
        {
            return true;
        }

        for (int i = 0; i < pieces.Count; i++)
        {
            ref Entry entry = ref snapshot.Entries[i];
            Piece piece = entry.Component;
            // The name is compared by reference, so an equal string assigned anew still counts as
            // a change.
            if (entry.Prefab != pieces[i] || piece == null || NativePointer(piece) == IntPtr.Zero ||
                (object)entry.Name != piece.m_name || entry.Enabled != piece.m_enabled ||
                entry.CanRockJade != piece.m_canRockJade || entry.Category != piece.m_category)
            {
                return true;
            }
        }

        // Outputs are checked too, because their sets or lists may be changed between calls.
        if (!OutputsUnchanged(__instance, snapshot))
            return true;

        // Returning false skips the original; the postfix still runs with __runOriginal false.
        snapshot.Valid = true;
        return false;
    }

    [HarmonyPriority(Priority.Last)]
    private static void Postfix(PieceTable __instance, HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost, bool __runOriginal)
    {
        if (!Enabled || hideUnavailable || player == null || knownRecipies == null)
            return;

        // Only a skipped original leaves the input snapshot as it is; the postfix then records the
        // outputs again and marks the snapshot valid.
        Snapshot snapshot = Snapshots.GetValue(__instance, _ => new Snapshot());
        if (__runOriginal)
        {
            snapshot.Known = knownRecipies;
            snapshot.KnownVersion = NameSetVersion(knownRecipies);
            snapshot.Player = player;
            snapshot.Season = player.CurrentSeason;
            snapshot.NoPlacementCost = noPlacementCost;

            List<GameObject> pieces = __instance.m_pieces;
            snapshot.Pieces = pieces;
            snapshot.PiecesVersion = PrefabListVersion(pieces);
            // The entry array is reallocated only when the piece count changes.
            if (snapshot.Entries.Length != pieces.Count)
                snapshot.Entries = new Entry[pieces.Count];

            for (int i = 0; i < pieces.Count; i++)
            {
                GameObject prefab = pieces[i];
                // A null prefab or a prefab without a Piece gives an entry with no component, and
                // the prefix always reruns the original for it.
                Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
                snapshot.Entries[i] = piece == null
                    ? new Entry { Prefab = prefab }
                    : new Entry
                    {
                        Prefab = prefab,
                        Component = piece,
                        Name = piece.m_name,
                        Enabled = piece.m_enabled,
                        CanRockJade = piece.m_canRockJade,
                        Category = piece.m_category
                    };
            }
        }

        RecordOutputs(__instance, snapshot);
        snapshot.Valid = true;
    }

    private static void RecordOutputs(PieceTable table, Snapshot snapshot)
    {
        snapshot.EnabledSet = table.m_enabledPieces;
        snapshot.EnabledVersion = PieceSetVersion(table.m_enabledPieces);
        snapshot.AvailableSet = table.m_availablePieces;
        snapshot.AvailableVersion = PieceSetVersion(table.m_availablePieces);
        List<List<Piece>> categories = ByCategory(table);
        snapshot.Categories = categories;
        snapshot.CategoriesVersion = CategoryListVersion(categories);
        // Both arrays are resized together, so they always have the same length as the category
        // list.
        if (snapshot.CategoryLists.Length != categories.Count)
        {
            snapshot.CategoryLists = new List<Piece>[categories.Count];
            snapshot.CategoryVersions = new int[categories.Count];
        }
        for (int i = 0; i < categories.Count; i++)
        {
            snapshot.CategoryLists[i] = categories[i];
            // A null category list is recorded with version 0, and OutputsUnchanged treats null as
            // a change.
            snapshot.CategoryVersions[i] = categories[i] == null ? 0 : PieceListVersion(categories[i]);
        }
    }

    private static bool OutputsUnchanged(PieceTable table, Snapshot snapshot)
    {
        if (snapshot.EnabledSet != table.m_enabledPieces || snapshot.EnabledVersion != PieceSetVersion(table.m_enabledPieces) ||
            snapshot.AvailableSet != table.m_availablePieces || snapshot.AvailableVersion != PieceSetVersion(table.m_availablePieces))
        {
            return false;
        }

        List<List<Piece>> categories = ByCategory(table);
        // An empty category list always counts as changed, so a table without categories is never
        // skipped.
        if (categories.Count == 0 || snapshot.Categories != categories || snapshot.CategoriesVersion != CategoryListVersion(categories) ||
            snapshot.CategoryLists.Length != categories.Count)
        {
            return false;
        }

        for (int i = 0; i < categories.Count; i++)
        {
            List<Piece> list = categories[i];
            if (list == null || snapshot.CategoryLists[i] != list || snapshot.CategoryVersions[i] != PieceListVersion(list))
                return false;
        }
        return true;
    }

    private static bool HooksKnown()
    {
        // The patch list is checked once, on the first eligible call; patches added later are not
        // seen.
        if (hooksChecked)
            return hooksKnown;

        hooksChecked = true;
        MethodInfo original = AccessTools.Method(typeof(PieceTable), nameof(PieceTable.UpdateAvailable));
        Patches existing = Harmony.GetPatchInfo(original);
        List<string> unknown = existing == null ? [] : existing.Prefixes
            .Concat(existing.Postfixes)
            .Concat(existing.Finalizers)
            .Concat(existing.Transpilers)
            .Where(patch => !patch.owner.StartsWith("test-client"))
            .Select(patch => patch.PatchMethod.DeclaringType?.FullName)
            .Distinct()
            .Where(type => !KnownHooks.Contains(type))
            .ToList();
        hooksKnown = unknown.Count == 0;
        // Passes null when every hook is known, or otherwise a reason naming the unknown patch
        // types.
        DisabledFeatures.Set(Feature, hooksKnown ? null
            : "PieceTable.UpdateAvailable is also hooked by " + string.Join(", ", unknown));
        return hooksKnown;
    }
}
