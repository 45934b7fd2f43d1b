/*
 * Patches EpicLoot and Valheim through Harmony in four independent groups. Set-rune rows in the
 * rune window are limited to one selection and relabelled with used/available counts. The goblin
 * shaman shield stops handling hits once they pass its absorb limit. Socketed items are scanned in
 * the local player's inventory, in owned containers and in owned ground drops: conflicting stones
 * are returned and stale socket values rewritten, and a shared repairing flag blocks re-entry
 * while any scan runs. The open socket row gets placing, moving and Ctrl-click swapping, all gated
 * on fresh mouse clicks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.ShardStones;
using EpicLoot.Crafting;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using EpicLoot_UnityLib;

namespace EpicLootProgressionFix;

/// Set runes in the rune window: one rune per use, and each row shows "used / available".
internal static class SetRuneCounts
{
    /// Total stack of the given rune's set among the items, protected ones left out.
    internal static int Count(ItemDrop.ItemData rune, IEnumerable<ItemDrop.ItemData> items)
    {
        // A rune without magic data gives a null set, which then matches every set rune whose set
        // id is also null.
        string set = rune.GetMagicItem()?.SetID;

        // Null slots are skipped and every other stack counts in full; for example, a protected
        // stack of 2 and unprotected stacks of 3 and 1 in the same set give 4.
        return items.Where(item => item is { } && item.IsSetRune() && item.GetMagicItem()?.SetID == set && !EpicLoot.Compatibility.ItemFavorites.IsProtected(item))
            .Sum(item => item.m_stack);
    }

    /// <summary>
    /// Counts the rune's set across every item InventoryManagement reports, not only the row's own
    /// item.
    /// </summary>
    internal static int Available(ItemDrop.ItemData rune)
    {
        return Count(rune, InventoryManagement.Instance.GetAllItems());
    }

    /// A selectable set-rune row of the rune window's available-runes list.
    internal static bool IsSetEtchRow(MultiSelectItemListElement element)
    {
        // Read-only rows and rows whose item is not a set rune are rejected before any component
        // search.
        if (element.ReadOnly || element.GetListElement()?.GetItem()?.IsSetRune() != true)
        {
            return false;
        }

        var list = element.GetComponentInParent<MultiSelectItemList>(true);

        // Only the list that the enclosing RuneUI exposes as AvailableRunes qualifies, so set
        // runes in other multi-select lists keep their normal quantity controls.
        return list != null && element.GetComponentInParent<RuneUI>(true)?.AvailableRunes == list;
    }

    /// A set rune row never selects more than one rune.
    [HarmonyPatch(typeof(MultiSelectItemListElement), "SelectQuantity")]
    private static class OneRune
    {
        private static void Prefix(MultiSelectItemListElement __instance, ref int __0)
        {
            // __0 is the requested quantity. On a set-rune row a request of 5 becomes 1, while 0
            // and 1 pass unchanged; other rows are untouched.
            if (__0 > 1 && IsSetEtchRow(__instance))
            {
                __0 = 1;
            }
        }
    }

    /// A set rune row hides its quantity controls and shows "used / available" instead.
    [HarmonyPatch(typeof(MultiSelectItemListElement), "Refresh")]
    private static class UsedOfAvailable
    {
        private static void Postfix(MultiSelectItemListElement __instance)
        {
            if (!IsSetEtchRow(__instance))
            {
                return;
            }

            // This runs after every original Refresh, so the controls are hidden again each time
            // the row refreshes.
            foreach (Component replaced in new Component[] { __instance.ItemSelectedQuantity, __instance.QuantityUpButton, __instance.QuantityDownButton })
            {
                if (replaced != null)
                {
                    replaced.gameObject.SetActive(false);
                }
            }

            if (__instance.ItemTotalQuantity == null)
            {
                return;
            }

            // The total-quantity label is reused for the new text and forced visible.
            __instance.ItemTotalQuantity.gameObject.SetActive(true);
            // A row selects at most one rune, so the left side is 1 or 0; a selected rune with 4
            // available shows "1 / 4".
            __instance.ItemTotalQuantity.text = $"{(__instance.IsSelected() ? 1 : 0)} / {Available(__instance.GetListElement().GetItem())}";
        }
    }
}

/// The goblin shaman's shield handles a hit only while its recorded damage is within its
/// absorb limit.
[HarmonyPatch(typeof(SE_Shield), "OnDamaged")]
internal static class ShamanShield
{
    /// <summary>
    /// Hash of the status effect name, compared with NameHash so that only this one shield is
    /// affected.
    /// </summary>
    private static readonly int Shield = "GoblinShaman_shield".GetStableHashCode();

    private static bool Prefix(SE_Shield __instance, float ___m_damage, float ___m_totalAbsorbDamage)
    {
        // Returning false skips the original OnDamaged. That happens only for the shaman shield
        // once its recorded damage exceeds its total absorb damage: 120 against 100 skips, while
        // 100 against 100 still runs the original.
        return ___m_damage <= ___m_totalAbsorbDamage || __instance.NameHash() != Shield;
    }
}

/// Returns incompatible socketed shardstones and runes and refreshes socket values of items
/// carried by the player, kept in containers and lying on the ground.
[HarmonyPatch]
internal static class ShardstoneMigration
{
    /// <summary>
    /// Bound once to Container's non-public Save and reused for every repaired container.
    /// </summary>
    private static readonly Action<Container> SaveContainer =
        AccessTools.MethodDelegate<Action<Container>>(AccessTools.Method(typeof(Container), "Save"));
    /// <summary>
    /// Last checked data revision per container; the weak keys let entries go away with their
    /// containers.
    /// </summary>
    private static readonly ConditionalWeakTable<Container, StrongBox<uint>> CheckedRevisions = new();
    /// <summary>
    /// Bound to the parameterless Save overload of ItemDrop, called after a ground drop changes.
    /// </summary>
    private static readonly Action<ItemDrop> SaveDrop =
        AccessTools.MethodDelegate<Action<ItemDrop>>(AccessTools.Method(typeof(ItemDrop), "Save", Type.EmptyTypes));
    /// <summary>
    /// Per-drop record of the last clean check, weakly keyed by the item data.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, CheckedDrop> CheckedDrops = new();
    /// <summary>
    /// SkipPlainDrops lets drops without EpicLoot data return early; RememberCheckedDrops lets
    /// unchanged drops skip the repair entirely.
    /// </summary>
    internal static bool SkipPlainDrops = true;
    internal static bool RememberCheckedDrops = true;
    /// <summary>
    /// queued keeps at most one player repair pending. repairing is set while any inventory or drop
    /// is being repaired and makes every entry point return early, so change events raised by the
    /// repair itself start nothing new.
    /// </summary>
    private static bool queued, repairing;
    /// <summary>
    /// Counts definition and setting changes; a drop remembered under an older count is checked
    /// again.
    /// </summary>
    private static int configuration;
    private static bool watchingSettings;

    /// Both migrations read item icons and effect definitions that must be loaded first.
    private static bool Ready =>
        Plugin.Ready && ZNetScene.instance != null && ObjectDB.instance != null &&
        MagicItemEffectDefinitions.AllDefinitions.Count > 0;

    /// Takes conflicting stones and runes out of the item's sockets and delivers one
    /// reconstructed copy per stacked item to the destination, with overflow at the given
    /// position. Returns how many copies were delivered.
    internal static int Repair(ItemDrop.ItemData item, Inventory destination, Vector3 overflowPosition)
    {
        MagicItem magic = item?.GetMagicItem();

        // Items without sockets, empty stacks and calls made before everything is loaded deliver
        // nothing.
        if (!Ready || magic is not { Sockets.Count: > 0 } || item.m_stack < 1)
        {
            return 0;
        }

        var returns = SocketConflicts.Returns(item, magic);

        if (returns.Count == 0)
        {
            return 0;
        }

        // An open socket editor is saved first; its saved state may already be free of conflicts.
        if (RerollShardstones.SaveOpenSockets(item))
        {
            // Saving the editor can rewrite the item's magic data, so it is read again before the
            // check.
            magic = item.GetMagicItem();

            if (SocketConflicts.Returns(item, magic).Count == 0)
            {
                return 0;
            }
        }

        // The editor is closed before any socket is removed, and the returns are recomputed
        // against the data read last.
        RerollShardstones.CloseOpenSockets(item);
        returns = SocketConflicts.Returns(item, magic);

        if (returns.Count == 0)
        {
            return 0;
        }

        var materials = new List<ItemDrop.ItemData>();

        // All materials are built before anything changes, so a missing template aborts with the
        // item untouched.
        foreach (SocketedEffect socket in returns)
        {
            ItemDrop.ItemData material = ShardSocketManager.ReconstructShardItem(socket);
            if (material == null)
            {
                // Never remove an incompatible socket without its exact material template.
                return 0;
            }

            // One copy for each item in the stack.
            for (int count = 0; count < item.m_stack; count++)
            {
                // Example: two conflicting sockets on a stack of 3 give 6 clones, and 6 is
                // returned.
                materials.Add(material.Clone());
            }
        }

        // The magic data is saved only after delivery succeeds; a failed delivery returns 0
        // without saving.
        if (!RerollShardstones.Deliver(item, magic, returns, materials, destination, overflowPosition))
        {
            return 0;
        }

        item.SaveMagicItem(magic);
        RerollShardstones.NotifyReturns(destination);

        return materials.Count;
    }

    /// Effects whose socketed values are recomputed when they differ from the current
    /// definitions.
    private static readonly ISet<string> RefreshedEffects = new HashSet<string>
    {
        MagicEffectType.UseAdrenalineAsStamina,
        MagicEffectType.PerfectDodgeGivesSpeed,
        MagicEffectType.RestingHealthRegen,
        MagicEffectType.IncreaseMiningDrop,
        MagicEffectType.IncreaseTreeDrop,
        MagicEffectType.DaySailingSpeed,
        MagicEffectType.SailingSpeed,
    };

    /// <summary>
    /// panelSaved is true on the recursive calls, so an open editor is saved at most once per
    /// refresh.
    /// </summary>
    internal static bool RefreshValues(ItemDrop.ItemData item, bool panelSaved = false)
    {
        MagicItem magic = item?.GetMagicItem();

        if (!Ready || magic is not { Sockets.Count: > 0 })
        {
            return false;
        }

        // Marks the sockets holding a stone whose effect for this item is in RefreshedEffects; for
        // example, sockets [SailingSpeed, other, empty] give [true, false, false].
        bool[] affected = magic.Sockets.Select(socket =>
            socket != null && socket.ShardType != ShardType.Empty &&
            RefreshedEffects.Contains(Shards.GetShardEffect(item, socket.ShardType)?.EffectType)).ToArray();

        if (!affected.Any(value => value))
        {
            return false;
        }

        // Works on a copy of the sockets, so the recomputation cannot alter the stored data before
        // the comparison. Null sockets stay null to keep the indexes aligned.
        var preview = new MagicItem
        {
            Sockets = magic.Sockets.Select(socket => socket == null ? null : new SocketedEffect(
                socket.Effect, socket.SourcePrefab, socket.SourceRarity)
            {
                ShardType = socket.ShardType,
                StackMultiplier = socket.StackMultiplier,
            }).ToList(),
        };

        ShardSocketManager.RecomputeSocketValues(item, preview);
        // Only marked sockets count, and only when their effect type, effect value or stack
        // multiplier differ. If SailingSpeed was stored as 5 and recomputes to 10, changed is [0].
        int[] changed = Enumerable.Range(0, affected.Length).Where(index =>
            affected[index] &&
            (magic.Sockets[index].Effect?.EffectType != preview.Sockets[index].Effect?.EffectType ||
             magic.Sockets[index].Effect?.EffectValue != preview.Sockets[index].Effect?.EffectValue ||
             magic.Sockets[index].StackMultiplier != preview.Sockets[index].StackMultiplier)).ToArray();

        if (changed.Length == 0)
        {
            return false;
        }

        // An open socket editor is saved first, then the values are refreshed again.
        if (!panelSaved && RerollShardstones.SaveOpenSockets(item))
        {
            // The saved editor state is refreshed on the recursive pass; this call reports true
            // whatever that pass finds.
            RefreshValues(item, panelSaved: true);

            return true;
        }

        // An editor open on this item that had nothing to save is closed, and the values are
        // recomputed from the data it leaves.
        if (OpenSockets.Item == item)
        {
            RerollShardstones.CloseOpenSockets(item);

            return RefreshValues(item, panelSaved: true);
        }

        // Only the changed sockets take the recomputed effect and multiplier; every other socket
        // keeps its stored values.
        foreach (int index in changed)
        {
            magic.Sockets[index].Effect = preview.Sockets[index].Effect;
            magic.Sockets[index].StackMultiplier = preview.Sockets[index].StackMultiplier;
        }

        item.SaveMagicItem(magic);

        return true;
    }

    private static int RepairInventory(Inventory inventory, Vector3 position, out bool changed)
    {
        changed = false;

        if (!Ready || repairing || inventory == null)
        {
            return 0;
        }

        repairing = true;

        try
        {
            int changes = 0;
            bool values = false;

            // Iterates over a snapshot, because Repair adds returned materials to this same
            // inventory.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
            {
                changes += Repair(item, inventory, position);
                // Both steps run for every item, so a return does not stop the value refresh.
                values |= RefreshValues(item);
            }

            // Refreshed values notify the inventory as well.
            if (values)
            {
                RerollShardstones.NotifyReturns(inventory);
            }

            // changed reports any return or refresh so that callers can save; the return value
            // counts only returned materials.
            changed = changes > 0 || values;

            return changes;
        }
        finally
        {
            // Cleared in finally, so an exception during a repair does not leave every check
            // disabled.
            repairing = false;
        }
    }

    [HarmonyPatch(typeof(Game), "SpawnPlayer")]
    [HarmonyPostfix]
    private static void Spawned() => QueuePlayer(Player.m_localPlayer);

    [HarmonyPatch(typeof(Player), "OnInventoryChanged")]
    [HarmonyPostfix]
    private static void InventoryChanged(Player __instance) => QueuePlayer(__instance);

    private static void QueuePlayer(Player player)
    {
        // Only the local player is repaired, and repeated inventory changes in one frame queue a
        // single coroutine.
        if (queued || repairing || !Ready || player == null || player != Player.m_localPlayer || Game.instance == null)
        {
            return;
        }

        queued = true;
        Game.instance.StartCoroutine(RepairPlayer(player));
    }

    private static System.Collections.IEnumerator RepairPlayer(Player player)
    {
        // Wait one frame, then repair only if this is still the living local player.
        yield return null;
        // Cleared before the checks, so a later change can queue again even when this run exits
        // early.
        queued = false;

        if (player == null || player != Player.m_localPlayer || player.IsDead())
        {
            yield break;
        }

        // Materials that do not fit go to the point one unit above the player.
        int returned = RepairInventory(player.GetInventory(), player.transform.position + Vector3.up, out _);

        if (returned > 0)
        {
            // Only returns are announced; a refresh of values alone is silent.
            player.Message(MessageHud.MessageType.Center,
                "Returned incompatible shardstones and runes: " + returned +
                ". Full inventory overflow is on the ground.");
        }
    }

    /// <summary>
    /// queued is otherwise cleared only inside the coroutine, so it is reset on shutdown; a pending
    /// coroutine that never runs would otherwise block every later queue.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "Shutdown")]
    [HarmonyPrefix]
    private static void Leaving() => queued = false;

    /// Containers are checked when their inventory is read or loaded.
    [HarmonyPatch(typeof(Container), "GetInventory")]
    [HarmonyPostfix]
    private static void ContainerInventory(Container __instance) => CheckContainer(__instance);

    [HarmonyPatch(typeof(Container), "Load")]
    [HarmonyPostfix]
    private static void ContainerLoaded(Container __instance, bool __result)
    {
        // Only a successful load is checked.
        if (__result)
        {
            CheckContainer(__instance);
        }
    }

    /// Validity, ownership and save happen only once per actual container revision, never on
    /// the steady frame-by-frame paths.
    private static void CheckContainer(Container container)
    {
        if (!container || !Ready || repairing)
        {
            return;
        }

        ZNetView view = GameFields.ContainerView(container);
        // Only the owner of a valid network view repairs and saves, so other clients never write
        // this container.
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        ZDO zdo = view.GetZDO();
        // New entries start at uint.MaxValue, so the first check runs for any other revision.
        StrongBox<uint> checkedRevision = CheckedRevisions.GetValue(container, _ => new StrongBox<uint>(uint.MaxValue));

        // An unchanged revision means the inventory was already checked, which keeps the frequent
        // GetInventory calls cheap.
        if (checkedRevision.Value == zdo.DataRevision)
        {
            return;
        }

        Inventory inventory = GameFields.ContainerInventory(container);
        Vector3 position = container.transform.position + Vector3.up;
        RepairInventory(inventory, position, out bool changed);

        if (changed)
        {
            // The container is saved only when something changed.
            SaveContainer(container);
        }

        // The revision is read after any save, so the record reflects the state that the save
        // left.
        checkedRevision.Value = zdo.DataRevision;
    }

    [HarmonyPatch(typeof(ItemDrop), "Start")]
    [HarmonyPostfix]
    private static void GroundStarted(ItemDrop __instance) => GroundItem(__instance);

    [HarmonyPatch(typeof(ItemDrop), "Load")]
    [HarmonyPostfix]
    private static void GroundLoaded(ItemDrop __instance) => GroundItem(__instance);

    [HarmonyPatch(typeof(ItemDrop), "SlowUpdate")]
    [HarmonyPostfix]
    private static void GroundUpdated(ItemDrop __instance) => GroundItem(__instance);

    /// <summary>
    /// Each reload of definitions, shards or gated item types bumps the counter, so remembered
    /// drops are checked again.
    /// </summary>
    [HarmonyPatch(typeof(MagicItemEffectDefinitions), "Initialize")]
    [HarmonyPostfix]
    private static void EffectsChanged() => configuration++;

    [HarmonyPatch(typeof(Shards), "InitializeShardDefinitions")]
    [HarmonyPostfix]
    private static void ShardsChanged() => configuration++;

    [HarmonyPatch(typeof(EpicLoot.GatedItemType.GatedItemTypeHelper), "Initialize")]
    [HarmonyPostfix]
    private static void ItemTypesChanged() => configuration++;

    /// <summary>
    /// Hooked to EpicLoot's configuration by WatchSettings.
    /// </summary>
    private static void SettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs arguments) => configuration++;

    /// Changed EpicLoot settings count as a configuration change.
    private static void WatchSettings()
    {
        // Subscribes only once, on the first owned ground drop that gets past the early checks.
        if (watchingSettings)
        {
            return;
        }

        watchingSettings = true;
        BepInEx.Bootstrap.Chainloader.PluginInfos[PluginIds.EpicLoot].Instance.Config.SettingChanged += SettingChanged;
    }

    private sealed class CheckedDrop
    {
        /// <summary>
        /// Loaded is the raw data before the last clean check and Read the raw data after it; a
        /// match with either one skips the drop.
        /// </summary>
        internal string Loaded;
        internal string Read;
        internal int Quality;
        internal int Stack;
        /// <summary>
        /// -1 never equals configuration, which starts at 0 and only counts up, so a new or
        /// just-changed record is always checked.
        /// </summary>
        internal int Configuration = -1;
    }

    private static void GroundItem(ItemDrop __instance)
    {
        ItemDrop.ItemData item = __instance.m_itemData;

        // Most world drops have no EpicLoot payload; skip them before anything else is read.
        string loadedRaw = MagicItemData.RawOf(item);
        // && binds tighter than ||, so with the skip on, a drop with no raw EpicLoot data returns
        // here before readiness or ownership is checked.
        if (SkipPlainDrops && loadedRaw == null ||
            !Ready || repairing)
        {
            return;
        }

        ZNetView view = __instance.GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || !view.IsOwner())
        {
            return;
        }

        WatchSettings();

        CheckedDrop checkedDrop = CheckedDrops.GetValue(item, _ => new CheckedDrop());

        // Configuration, quality, stack and raw data must all match the remembered check.
        // SlowUpdate calls this repeatedly, so a clean drop costs only this comparison.
        if (RememberCheckedDrops && checkedDrop.Configuration == configuration && checkedDrop.Quality == item.m_quality &&
            checkedDrop.Stack == item.m_stack &&
            (string.Equals(loadedRaw, checkedDrop.Loaded, StringComparison.Ordinal) ||
             string.Equals(loadedRaw, checkedDrop.Read, StringComparison.Ordinal)))
        {
            return;
        }

        repairing = true;

        try
        {
            // Ground drops have no destination inventory; the point above the drop is used for
            // overflow.
            int returned = Repair(item, null, __instance.transform.position + Vector3.up);
            bool values = RefreshValues(item);

            if (values || returned > 0)
            {
                // Save the changed drop and check it again next time.
                SaveDrop(__instance);
                // Forcing a recheck lets the next pass confirm that the saved drop is now clean.
                checkedDrop.Configuration = -1;
            }
            else
            {
                // An unchanged drop is skipped until its data, quality, stack or the
                // configuration changes.
                checkedDrop.Loaded = loadedRaw;
                checkedDrop.Read = MagicItemData.RawOf(item);
                checkedDrop.Quality = item.m_quality;
                checkedDrop.Stack = item.m_stack;
                checkedDrop.Configuration = configuration;
            }
        }
        finally
        {
            repairing = false;
        }
    }
}

/// Placing, moving and swapping stones in the open socket row.
internal static class ShardstoneShortcuts
{
    /// <summary>
    /// Calls Inventory's non-public Changed to raise change notifications by hand after the lists
    /// are edited directly.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> NotifyInventory =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed"));
    /// <summary>
    /// Shows refusal reasons in the socket window.
    /// </summary>
    private static readonly Action<string> ShowMessage =
        AccessTools.MethodDelegate<Action<string>>(AccessTools.Method(typeof(ShardUI), "ShowSocketMessage"));
    /// <summary>
    /// The inventory GUI's move effects, played after a successful placement or move.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGui, EffectList> MoveEffects =
        AccessTools.FieldRefAccess<InventoryGui, EffectList>("m_moveItemEffects");

    internal static bool Open(InventoryGui gui)
    {
        // Requires a visible GUI with a socket row open, a player grid that shows the local
        // player's inventory, and the socketed item still in that inventory.
        return gui != null && InventoryGui.IsVisible() && OpenSockets.Row != null &&
               OpenSockets.Item != null && Player.m_localPlayer != null &&
               gui.m_playerGrid.GetInventory() == Player.m_localPlayer.GetInventory() &&
               Player.m_localPlayer.GetInventory().ContainsItem(OpenSockets.Item);
    }

    private static bool SameStone(ItemDrop.ItemData left, ItemDrop.ItemData right)
    {
        // Shards match by source prefab name alone.
        return left != null && right != null && Shards.IsShard(left) && Shards.IsShard(right) &&
               ShardSocketManager.GetSourcePrefabName(left) == ShardSocketManager.GetSourcePrefabName(right);
    }

    internal static bool Equivalent(ItemDrop.ItemData left, ItemDrop.ItemData right)
    {
        // Runes must also agree on name, quality and magic data, so two runes with different rolls
        // are different stones.
        return SameStone(left, right) ||
               RuneStacks.IsRune(left) && RuneStacks.IsRune(right) &&
               left.m_shared.m_name == right.m_shared.m_name &&
               left.m_quality == right.m_quality &&
               RuneStacks.SameMagic(left, right);
    }

    internal static bool Socketable(ItemDrop.ItemData item) => item != null && (Shards.IsShard(item) || RuneStacks.IsRune(item));

    internal static void Refuse(string reason) => ShowMessage(reason);

    /// Whether the input may go into the slot; an equivalent stone already there counts as
    /// fitting.
    private static bool Fits(ItemDrop.ItemData input, int slot, out bool same)
    {
        Inventory sockets = OpenSockets.Row;
        ItemDrop.ItemData occupant = sockets.GetItemAt(slot, 0);
        // Placing a stone equivalent to the occupant is accepted, and the callers treat it as a
        // no-op.
        same = Equivalent(input, occupant);
        if (same)
        {
            return true;
        }

        if (occupant == null)
        {
            // An empty slot only needs the item's own socketing rules, and the refusal reason is
            // shown.
            if (!ShardSocketManager.CanSocket(OpenSockets.Item, input, out string reason))
            {
                ShowMessage(reason);
                return false;
            }

            return true;
        }

        // The occupant must be removable under EpicLoot's removal policy.
        SocketRemoval removal = ShardSocketManager.GetRemovalPolicy(OpenSockets.Item, occupant);
        if (removal != SocketRemoval.Allowed)
        {
            ShowMessage(ShardSocketManager.DescribeRemovalPolicy(removal));
            return false;
        }

        // Compatibility is checked against every socketed stone except the one being replaced.
        if (!ShardSocketManager.CanCoexist(OpenSockets.Item, input, sockets.GetAllItems().Where(item => item != occupant), out string incompatibility))
        {
            ShowMessage(incompatibility);
            return false;
        }

        return true;
    }

    /// Sockets a stone taken from an open chest.
    internal static bool PlaceFromChest(InventoryGui gui, ItemDrop.ItemData input, int slot)
    {
        // Refuses while a chest transfer is still pending, and for slots outside the row's width.
        if (!Open(gui) || !Socketable(input) || input.m_stack < 1 || slot < 0 ||
            slot >= OpenSockets.Row.GetWidth() || ChestHotbarTransfer.Waiting)
        {
            return false;
        }

        if (!Fits(input, slot, out bool same))
        {
            return false;
        }

        // An equivalent occupant needs no transfer; otherwise ChestHotbarTransfer does the
        // socketing.
        return same || ChestHotbarTransfer.Socket(gui, input, slot);
    }

    /// Puts one stone from the player's inventory into the slot and moves any stone there
    /// back into the inventory.
    internal static bool Place(InventoryGui gui, ItemDrop.ItemData input, int slot, bool playEffect = true)
    {
        if (!Open(gui) || !Socketable(input))
        {
            return false;
        }

        Inventory sockets = OpenSockets.Row;
        Inventory inventory = Player.m_localPlayer.GetInventory();
        if (!inventory.ContainsItem(input) || input.m_stack < 1 || slot < 0 || slot >= sockets.GetWidth())
        {
            return false;
        }

        if (!Fits(input, slot, out bool same))
        {
            return false;
        }

        if (same)
        {
            return true;
        }

        ItemDrop.ItemData occupant = sockets.GetItemAt(slot, 0);
        // Splitting a stack frees no cell for the displaced stone, so the inventory must have room
        // for it first. With a single input, the freed cell is reused instead.
        if (occupant != null && input.m_stack > 1 && !inventory.CanAddItem(occupant, 1))
        {
            ShowMessage("$inventory_full");
            return false;
        }

        // The socketed copy is always a single unit in row 0 at the target slot.
        ItemDrop.ItemData moved = input.Clone();
        moved.m_stack = 1;
        moved.m_gridPos = new Vector2i(slot, 0);

        var inventoryItems = inventory.GetAllItems();
        var socketItems = sockets.GetAllItems();
        // The original indexes and cells are kept so that a failed exchange can be restored
        // exactly.
        int inventoryIndex = inventoryItems.IndexOf(input);
        int socketIndex = socketItems.IndexOf(occupant);
        Vector2i socketCell = occupant == null ? default : occupant.m_gridPos;
        // The current change callback is kept here and put back in finally, whichever path the
        // exchange takes.
        var changed = GameFields.InventoryChanged(inventory);

        // Change callbacks are held back until both inventories are updated.
        GameFields.InventoryChanged(inventory) = null;

        try
        {
            // Takes one unit; a stack of 1 drops to 0 and its entry leaves the list, which frees
            // its cell.
            if (--input.m_stack == 0)
            {
                inventoryItems.Remove(input);
            }

            if (occupant != null)
            {
                socketItems.Remove(occupant);

                // AddItem may merge the occupant into an existing stack, in which case the
                // occupant object itself is not in the list.
                bool receivedOccupant = inventory.AddItem(occupant);

                // When the last unit of the input was taken, the occupant takes the input's old
                // cell. As a new entry it is moved there; if AddItem failed, it is inserted at the
                // input's old index, which makes a straight swap.
                if (input.m_stack == 0 && (!receivedOccupant || inventoryItems.Contains(occupant)))
                {
                    occupant.m_gridPos = input.m_gridPos;

                    if (!receivedOccupant)
                    {
                        inventoryItems.Insert(inventoryIndex, occupant);
                    }

                    receivedOccupant = true;
                }

                // Rollback: the unit is given back, the occupant returns to its original index and
                // cell, and the inventory is notified of the restored state.
                if (!receivedOccupant)
                {
                    input.m_stack++;
                    occupant.m_gridPos = socketCell;
                    socketItems.Insert(socketIndex, occupant);
                    NotifyInventory(inventory, false, false);
                    ShowMessage("$inventory_full");
                    return false;
                }
            }

            socketItems.Add(moved);
        }
        finally
        {
            // The callback is restored before any notification, so listeners see each inventory
            // only after both are consistent.
            GameFields.InventoryChanged(inventory) = changed;
        }

        NotifyInventory(sockets, false, false);
        NotifyInventory(inventory, true, false);

        if (playEffect)
        {
            // Drag placement passes false, so no effect is played for it.
            MoveEffects(gui).Create(gui.transform.position, Quaternion.identity, null, 1f);
        }

        return true;
    }

    /// Moves a socketed stone to another slot of the socket row.
    internal static bool Move(InventoryGui gui, ItemDrop.ItemData socketed, int slot)
    {
        Inventory socketInventory = OpenSockets.Row;
        InventoryGrid grid = OpenSockets.Grid;
        // Only a stone already in the open row's grid can move, and a move to its own slot is
        // refused.
        if (!Open(gui) || grid == null || grid.GetInventory() != socketInventory ||
            !socketInventory.ContainsItem(socketed) || slot < 0 ||
            slot >= socketInventory.GetWidth() || socketed.m_gridPos.x == slot)
        {
            return false;
        }

        // Moves the full stack through the grid's DropItem and passes on its refusal.
        if (!grid.DropItem(socketInventory, socketed, socketed.m_stack, new Vector2i(slot, 0)))
        {
            return false;
        }

        MoveEffects(gui).Create(gui.transform.position, Quaternion.identity, null, 1f);

        return true;
    }

    /// With every socket filled, swaps the stone with the first different socketed stone.
    internal static bool QuickSwap(InventoryGui gui, ItemDrop.ItemData input)
    {
        if (!Open(gui) || !Socketable(input))
        {
            return false;
        }

        Inventory sockets = OpenSockets.Row;
        if (Enumerable.Range(0, sockets.GetWidth()).Any(slot => sockets.GetItemAt(slot, 0) == null))
        {
            // A free socket leaves the normal quick socket in charge.
            return false;
        }

        for (int slot = 0; slot < sockets.GetWidth(); slot++)
        {
            ItemDrop.ItemData socketed = sockets.GetItemAt(slot, 0);
            // Scans from left to right: with sockets [A, B] and input A, the stone in slot 1 is
            // replaced.
            if (socketed != null && Socketable(socketed) && !Equivalent(input, socketed))
            {
                return Place(gui, input, slot, true);
            }
        }

        return false;
    }
}

/// <summary>
/// Shared click gate for the quick socket and quick removal patches.
/// </summary>
internal static class SocketClick
{
    /// <summary>
    /// Frame of the last accepted click; -1 matches no frame.
    /// </summary>
    private static int lastFrame = -1;

    internal static bool Fresh()
    {
        // A held button without a fresh press, or a second call in the same frame, is not
        // a click.
        bool held = Input.GetKey(KeyCode.Mouse0) || ZInput.GetMouseButton(0);
        // Unity's Input and ZInput are both read, so a press from either source counts.
        bool pressed = Input.GetKeyDown(KeyCode.Mouse0) || ZInput.GetMouseButtonDown(0);

        if (held && !pressed)
        {
            return false;
        }

        // Both quick patches call this, so only the first call in a frame goes ahead.
        if (lastFrame == Time.frameCount)
        {
            return false;
        }

        lastFrame = Time.frameCount;
        return true;
    }
}

/// Quick socketing needs a fresh click; with Ctrl held it swaps with a filled socket.
[HarmonyPatch(typeof(ShardUI), "QuickSocket")]
internal static class ShardstoneQuickSwap
{
    private static bool Prefix(InventoryGui invGui, ItemDrop.ItemData item)
    {
        // Fresh runs first and records the frame. Without Ctrl the original runs; with Ctrl it
        // runs only when QuickSwap swaps nothing, for example when a socket is still free.
        return SocketClick.Fresh() && (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl) ||
                                       !ShardstoneShortcuts.QuickSwap(invGui, item));
    }
}

/// Quick removal from a socket needs a fresh click.
[HarmonyPatch(typeof(ShardUI), "QuickRemoveFromSocket")]
internal static class ShardstoneQuickRemoval
{
    private static bool Prefix() => SocketClick.Fresh();
}

/// A shardstone dragged from the player's inventory onto the socket row is placed by
/// ShardstoneShortcuts.Place.
[HarmonyPatch(typeof(ShardUI), "SwapIntoSocket")]
internal static class ShardstoneDragSwap
{
    private static bool Prefix(Inventory source, ItemDrop.ItemData input, Vector2i pos,
        ItemDrop.ItemData occupant, ref bool __result)
    {
        InventoryGui gui = InventoryGui.instance;
        // Anything other than a shard from the local player's inventory, dropped in row 0 onto the
        // stone that slot currently holds, falls through to the original SwapIntoSocket.
        if (!ShardstoneShortcuts.Open(gui) || source != Player.m_localPlayer.GetInventory() ||
            !Shards.IsShard(input) || pos.y != 0 || OpenSockets.Row.GetItemAt(pos.x, 0) != occupant)
        {
            return true;
        }

        // Placement runs without the move effect, and its outcome becomes the result while the
        // original is skipped.
        __result = ShardstoneShortcuts.Place(gui, input, pos.x, false);

        return false;
    }
}
