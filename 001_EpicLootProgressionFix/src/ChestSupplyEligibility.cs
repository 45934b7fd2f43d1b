/*
 * Keeps a snapshot of each registered container's ZDO, its exclusion flag, creator, owner and
 * in-use count, and clears the storage mod's query and count caches whenever a snapshot differs.
 * Refresh runs before every nearby-container query and first flushes the registry's pending
 * additions and removals. It then rechecks either only the containers whose ZDO was touched since
 * the last pass, or every container after a registry, player or pulling-mode change or a destroyed
 * container. ZDO patches fill Moved through the Watched map, which Remember rebuilds after each
 * pass. A separate CookItem prefix refuses cooking from a source container no longer in range.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using AccessTools = HarmonyLib.AccessTools;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// AzuCraftyBoxes keeps a registry of every storage container in the world, searches it,
// and caches results. This keeps those caches current when a container's exclusion,
// creator, owner or use changes. Which container a change touches is read from its
// Zdo the moment it changes, so the registry is checked in place instead of rebuilt.
internal static class ChestSupplyEligibility
{
    /// <summary>
    /// Key under which State reads each container's exclusion flag as a bool from its ZDO.
    /// </summary>
    private static readonly int Excluded = "AzuCraftyBoxes_NoCrafty".GetStableHashCode();
    /// <summary>
    /// Last snapshot per container, compared by tuple equality, so a different ZDO instance, a
    /// flipped flag or a changed creator, owner or in-use count all count as a difference.
    /// </summary>
    private static readonly Dictionary<Container, (ZDO Zdo, bool Removed, long Created, long Owner, int InUse)> States = new Dictionary<Container, (ZDO, bool, long, long, int)>();
    /// <summary>
    /// Maps a ZDO back to its container for the Changed and Released patches; a ZDO shared by two
    /// containers is left out and sets unrecorded instead.
    /// </summary>
    private static readonly Dictionary<ZDO, Container> Watched = new Dictionary<ZDO, Container>();
    /// <summary>
    /// Containers whose ZDO changed since the last Remember; a quick pass checks only these.
    /// </summary>
    private static readonly HashSet<Container> Moved = new HashSet<Container>();
    /// <summary>
    /// unrecorded means some container had no ZDO or shared one, so per-change tracking cannot
    /// cover it; joined means additions or removals were pending at a flush. Either forces a full
    /// pass.
    /// </summary>
    private static bool unrecorded, joined;
    private static HashSet<Container> toAdd, toRemove, containers;
    private static Action flushRegistry, invalidateCounts;
    private static FieldInfo queryFrame, queryTime, bankFrame, cookingItem, cookingSource;
    private static MethodInfo cookingQuery, inventory;
    private static BepInEx.Configuration.ConfigEntry<float> supplyRange;
    private static Func<bool> prevented;
    /// <summary>
    /// Pulling mode and local player that the last rebuild was taken for; a change in either forces
    /// a rebuild.
    /// </summary>
    private static string mode;
    private static Player player;
    /// <summary>
    /// Centre and range of the last query; hasOrigin stays false until the first query, so that
    /// query always invalidates.
    /// </summary>
    private static Vector3 origin;
    private static float range;
    /// <summary>
    /// forgotten is set when a destroyed container still had a snapshot.
    /// </summary>
    private static bool hasOrigin, forgotten;

    // Per-change matching is faster, but a patch that keeps change tracking off would
    // leave chests stale with no warning. A flag lets that be switched off.
    internal static bool SkipUnchanged = true;

    /// <summary>
    /// Returns at once without the storage mod; otherwise binds its registry sets, caches and
    /// cooking fields by reflection and throws as soon as one is missing, so a mismatch shows at
    /// startup.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet("Azumatt.AzuCraftyBoxes", out PluginInfo crafty)) return;

        // Every container created from here on gets a SupplyLifetime, whose OnDestroy drops its
        // snapshot.
        harmony.Patch(AccessTools.Method(typeof(Container), "Awake"), postfix: new HarmonyMethod(typeof(ChestSupplyEligibility), nameof(Watch)));
        Assembly assembly = crafty.Instance.GetType().Assembly;
        Type boxes = assembly.GetType("AzuCraftyBoxes.Util.Functions.Boxes", throwOnError: true),
            frame = AccessTools.Inner(boxes, "QueryFrame");
        containers = (HashSet<Container>)AccessTools.Field(boxes, "Containers").GetValue(null);
        flushRegistry = AccessTools.MethodDelegate<Action>(AccessTools.Method(boxes, "UpdateContainers"));
        toAdd = AccessTools.Field(boxes, "ContainersToAdd")?.GetValue(null) as HashSet<Container>;
        toRemove = AccessTools.Field(boxes, "ContainersToRemove")?.GetValue(null) as HashSet<Container>;
        MethodInfo[] received = { AccessTools.Method(boxes, "UpdateContainers"), AccessTools.Method(boxes, "FlushRegistryIfNeeded") };
        if (toAdd == null || toRemove == null || Array.Exists(received, method => method == null)) throw new InvalidOperationException("Chest registry changed.");
        HarmonyMethod joining = new HarmonyMethod(typeof(ChestSupplyEligibility), nameof(Joining));
        // Both flush methods get the Joining prefix, so pending registry changes are noted before
        // the flush body runs.
        foreach (MethodInfo method in received) harmony.Patch(method, prefix: joining);
        invalidateCounts = AccessTools.MethodDelegate<Action>(AccessTools.Method(boxes, "InvalidateCounts"));
        queryFrame = AccessTools.Field(frame, "FrameId");
        queryTime = AccessTools.Field(boxes, "_lastQueryTime");
        bankFrame = AccessTools.Field(assembly.GetType("AzuCraftyBoxes.Util.Functions.UiItemBank", throwOnError: true), "_frameId");
        if (queryFrame == null || queryTime == null || bankFrame == null) throw new InvalidOperationException("Chest supply caches changed.");

        HarmonyMethod beforeQuery = new HarmonyMethod(typeof(ChestSupplyEligibility), nameof(BeforeQuery));
        // Both query entry points take a Component and a range first, matching BeforeQuery's __0
        // and __1; only their Component instantiations are patched.
        harmony.Patch(AccessTools.Method(frame, "Get").MakeGenericMethod(typeof(Component)), prefix: beforeQuery);
        harmony.Patch(AccessTools.Method(boxes, "GetNearbyContainers").MakeGenericMethod(typeof(Component)), prefix: beforeQuery);

        // Membership checks flush pending registry changes first, so they see the current set.
        harmony.Patch(AccessTools.Method(boxes, "IsInList"), prefix: new HarmonyMethod(typeof(ChestSupplyEligibility), nameof(FlushRegistry)));

        Type cooking = assembly.GetType("AzuCraftyBoxes.Patches.CookingStationFindCookableItemPatch", throwOnError: true);
        cookingItem = AccessTools.Field(cooking, "Item");
        cookingSource = AccessTools.Field(cooking, "Source");
        cookingQuery = AccessTools.Method(frame, "Get").MakeGenericMethod(typeof(CookingStation));
        inventory = AccessTools.Method(assembly.GetType("AzuCraftyBoxes.IContainers.IContainer", throwOnError: true), "GetInventory");
        prevented = AccessTools.MethodDelegate<Func<bool>>(AccessTools.Method(assembly.GetType("AzuCraftyBoxes.Util.Functions.MiscFunctions", throwOnError: true), "ShouldPrevent"));
        // The storage mod's own range setting is read at each cook check, so config changes apply
        // at once.
        if (!crafty.Instance.Config.TryGetEntry("2 - CraftyBoxes", "Container Range", out supplyRange)) throw new InvalidOperationException("Chest supply range changed.");

        // Priority.First lets this prefix refuse before other CookItem prefixes run.
        harmony.Patch(
            AccessTools.Method(typeof(CookingStation), "CookItem"),
            prefix: new HarmonyMethod(typeof(ChestSupplyEligibility), nameof(CheckCookingSource)) { priority = Priority.First }
        );

        // Any revision, owner change or reload of a watched Zdo marks its container.
        HarmonyMethod changed = new HarmonyMethod(typeof(ChestSupplyEligibility), nameof(Changed));
        foreach (string method in new[] { "IncreaseDataRevision", "IncreaseOwnerRevision", "SetOwnerInternal", "Deserialize" })
            harmony.Patch(AccessTools.Method(typeof(ZDO), method), postfix: changed);
        // A prefix, so the view still holds the ZDO to look up.
        harmony.Patch(AccessTools.Method(typeof(ZNetView), "ResetZDO"), prefix: new HarmonyMethod(typeof(ChestSupplyEligibility), nameof(Released)));
    }

    // Pending registry changes force a full check on the next refresh.
    private static void Joining()
    {
        if (toAdd.Count > 0 || toRemove.Count > 0) joined = true;
    }

    /// <summary>
    /// Unwatched ZDOs are ignored, so only registry containers are ever marked.
    /// </summary>
    private static void Changed(ZDO __instance)
    {
        if (Watched.TryGetValue(__instance, out Container chest)) Moved.Add(chest);
    }

    // A view that lets go of its Zdo marks its container for a recheck.
    private static void Released(ZNetView __instance)
    {
        ZDO zdo = __instance.GetZDO();
        if (zdo != null && Watched.TryGetValue(zdo, out Container chest)) Moved.Add(chest);
    }

    private static void Watch(Container __instance)
    {
        __instance.gameObject.AddComponent<SupplyLifetime>().Container = __instance;
    }

    private static void FlushRegistry() => flushRegistry();

    /// <summary>
    /// Sets forgotten only when a snapshot was actually removed, so a container destroyed before
    /// any Refresh forces no rebuild; |= keeps an earlier true.
    /// </summary>
    internal static void Forget(Container chest) => forgotten |= States.Remove(chest);

    // Cooking from a container is refused when pulling is prevented or the container
    // is no longer among those in range.
    private static bool CheckCookingSource(CookingStation __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Only the item and source that the storage mod's cooking patch last recorded are checked;
        // any other item, or no source, lets CookItem run as usual.
        if (item != (ItemDrop.ItemData)cookingItem.GetValue(null) || cookingSource.GetValue(null) == null) return true;
        // Containers are matched by the object GetInventory returns.
        object own = inventory.Invoke(cookingSource.GetValue(null), null);
        // When pulling is prevented the loop is skipped and the cook is always refused.
        if (!prevented())
            foreach (object container in (IEnumerable)cookingQuery.Invoke(null, new object[] { __instance, supplyRange.Value }))
                if (inventory.Invoke(container, null) == own) return true;

        // Clearing the recorded item and source keeps a later cook from reusing them; returning
        // false with __result false skips CookItem and reports failure.
        cookingItem.SetValue(null, null);
        cookingSource.SetValue(null, null);
        __result = false;
        return false;
    }

    internal static void Refresh()
    {
        if (containers == null) return;
        // Flushing first makes containers include pending additions and removals before its count
        // is compared.
        flushRegistry();

        // The local player's pulling preference decides which containers participate.
        Player player = Player.m_localPlayer;
        // With no local player the mode is null, so a player arriving or leaving changes both
        // player and mode.
        string mode = player && player.m_customData.TryGetValue("ACB_PreventPulling", out string pulling) ? pulling : null;
        // A snapshot count that differs from the registry count catches additions and removals no
        // ZDO change reported; for example, 10 snapshots against 11 containers forces a rebuild.
        bool rebuild = forgotten || player != ChestSupplyEligibility.player || mode != ChestSupplyEligibility.mode || States.Count != containers.Count;
        // A quick pass needs SkipUnchanged, every container tracked and no pending registry
        // change.
        bool quickly = !rebuild && SkipUnchanged && !unrecorded && !joined;
        foreach (Container chest in quickly ? Moved : containers)
        {
            // A matching snapshot is skipped; the first difference, or a container with no
            // snapshot, ends the loop and triggers a rebuild.
            if (States.TryGetValue(chest, out var known) && State(chest).Equals(known)) continue;
            rebuild = true;
            break;
        }

        // When nothing differs, a quick pass only clears Moved, while a full pass rebuilds Watched
        // so the next pass can be quick.
        if (!rebuild)
        {
            if (quickly) Moved.Clear();
            else Remember();
            return;
        }
        // The rebuild snapshots every container afresh and records the player and mode before
        // invalidating the caches.
        States.Clear();
        foreach (Container state in containers) States[state] = State(state);
        ChestSupplyEligibility.player = player;
        ChestSupplyEligibility.mode = mode;
        forgotten = false;
        Remember();
        Invalidate();
    }

    /// <summary>
    /// A destroyed container, or one whose view has no valid ZDO, yields a null ZDO and zero
    /// values, so gaining or losing the ZDO reads as a change.
    /// </summary>
    private static (ZDO Zdo, bool Removed, long Created, long Owner, int InUse) State(Container chest)
    {
        ZNetView view = chest ? GameFields.ContainerView(chest) : null;
        ZDO zdo = view && view.IsValid() ? view.GetZDO() : null;
        return (zdo, zdo?.GetBool(Excluded) ?? false, zdo?.GetLong(ZDOVars.s_creator) ?? 0L, zdo?.GetOwner() ?? 0L, zdo?.GetInt(ZDOVars.s_inUse) ?? 0);
    }

    /// <summary>
    /// Every registry container must already have a snapshot in States, or the lookup throws.
    /// </summary>
    private static void Remember()
    {
        Watched.Clear();
        Moved.Clear();
        unrecorded = joined = false;
        foreach (Container chest in containers)
        {
            ZDO zdo = States[chest].Zdo;
            if (zdo == null || Watched.ContainsKey(zdo)) unrecorded = true;
            else Watched[zdo] = chest;
        }
    }

    /// <summary>
    /// Frame ids of -1 and a last query time of negative infinity are values no real frame or query
    /// takes; the count cache and this mod's crafting supply are cleared too.
    /// </summary>
    private static void Invalidate()
    {
        queryFrame.SetValue(null, -1);
        queryTime.SetValue(null, -1f / 0f);
        bankFrame.SetValue(null, -1);
        invalidateCounts();
        CraftingMaxAmount.InvalidateSupply();
    }

    /// <summary>
    /// Refreshes snapshots, then invalidates again if the query centre or range moved, because
    /// cached results belong to one place and radius; a null component counts as position zero.
    /// </summary>
    private static void BeforeQuery(Component __0, float __1)
    {
        Refresh();
        Vector3 position = __0 ? __0.transform.position : Vector3.zero;
        if (!hasOrigin || position != origin || __1 != range)
        {
            origin = position;
            range = __1;
            hasOrigin = true;
            Invalidate();
        }
    }

    /// <summary>
    /// Added to each container by Watch so that its destruction drops the snapshot and forces the
    /// next Refresh to rebuild.
    /// </summary>
    private sealed class SupplyLifetime : MonoBehaviour
    {
       internal Container Container;

        private void OnDestroy() => ChestSupplyEligibility.Forget(Container);
    }
}
