/*
 * Hooks Quick Stack Store's sort module, found by reflection, so that chest sorting ranks by the
 * actual stack's weight, fills free slots from the top-left while skipping reserved ones, keeps
 * favourite items in place and merges stacks without dropping EpicLoot data. Initialize must run
 * first: it resolves Quick Stack's config fields and methods and installs the patches, and if that
 * mod is absent every field stays null, so the Container.Awake postfix registers nothing. Pressing
 * Sort on an owned chest sorts it locally. Any other client sends the owner a serialized inventory
 * snapshot plus favourite positions, and the owner checks access and byte-for-byte equality before
 * sorting and replying with success or failure.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
    [HarmonyPatch]
    internal static class QuickStackSorting
    {
        /// <summary>
        /// Both RPC names are registered on each container's ZNetView in Register; the request goes
        /// to the owner and the result comes back to the sender.
        /// </summary>
        private const string RequestRpc = "ProgressionFixSortChest";
        private const string ResultRpc = "ProgressionFixSortChestResult";

        /// <summary>
        /// Static BepInEx config entries, read with GetValue(null) and cast to ConfigEntryBase each
        /// time they are used.
        /// </summary>
        private static System.Reflection.FieldInfo criterion;
        private static System.Reflection.FieldInfo mergeStacks;
        /// <summary>
        /// Also serves as the marker that Initialize found Quick Stack; Register does nothing while
        /// it is null.
        /// </summary>
        private static System.Comparison<ItemDrop.ItemData> compare;
        private static System.Action<List<ItemDrop.ItemData>, Inventory> merge;
        /// <summary>
        /// Custom data keys that start with this prefix count as EpicLoot data when MergeStacks
        /// decides whether a stack may merge.
        /// </summary>
        private const string EpicLootData = "randyknapp.mods.epicloot#";

        internal static void Initialize(Harmony harmony, ManualLogSource log)
        {
            BepInEx.PluginInfo info;
            // Without the plugin nothing is patched and the reflected fields and delegates stay
            // null.
            if (!PluginIds.TryGet("goldenrevolver.quick_stack_store", out info))
            {
                return;
            }

            var assembly = info.Instance.GetType().Assembly;
            // Passing true makes GetType throw if the type is missing, instead of returning null.
            var module = assembly.GetType("QuickStackStore.SortModule", true);
            criterion = AccessTools.Field(assembly.GetType("QuickStackStore.QSSConfig+SortConfig", true), "SortCriteria");
            mergeStacks = AccessTools.Field(assembly.GetType("QuickStackStore.QSSConfig+SortConfig", true), "SortMergesStacks");
            compare = AccessTools.MethodDelegate<System.Comparison<ItemDrop.ItemData>>(
                AccessTools.Method(module, "SortCompare"));
            merge = AccessTools.MethodDelegate<System.Action<List<ItemDrop.ItemData>, Inventory>>(
                AccessTools.Method(module, "MergeStacks"));

            // Preserve EpicLoot's extended item data and favourite markers while Quick Stack combines stacks.
            harmony.Patch(AccessTools.Method(module, "MergeStacks"),
                prefix: new HarmonyMethod(typeof(QuickStackSorting), nameof(MergeStacks)));

            // Quick Stack's Weight criterion uses MaxStackSize(), whereas Valheim, inventory placement, and the
            // player weight readout use m_stack. Use the actual stack's weight for existing and new settings alike.
            if (criterion == null || mergeStacks == null)
            {
                // Thrown before the weight, slot and sort patches are installed.
                throw new System.MissingMemberException("Quick Stack's sort settings changed.");
            }

            harmony.Patch(
                AccessTools.Method(module, "SortByGetter"),
                postfix: new HarmonyMethod(typeof(QuickStackSorting), nameof(StackWeight)));

            // Skip reserved slots and fill the remaining ones from the top-left.
            harmony.Patch(
                AccessTools.Method(module, "GetAllowedSlots"),
                postfix: new HarmonyMethod(typeof(QuickStackSorting), nameof(TopFirst)));
            // Replace the sort button callback so favorites stay put and remote-owned chests sort on their owner.
            harmony.Patch(AccessTools.Method(module, "SortContainer"),
                prefix: new HarmonyMethod(typeof(QuickStackSorting), nameof(SortContainer)));

            log.LogInfo("Quick Stack sorts by total stack weight and preserves favorite items in chests, including remote-owned chests.");
        }

        /// <summary>
        /// Postfix on SortByGetter, whose result is the sort key. It replaces the key only when the
        /// configured criterion's text is exactly Weight; under any other criterion Quick Stack's
        /// own key stands.
        /// </summary>
        private static void StackWeight(ItemDrop.ItemData item, ref System.IComparable __result)
        {
            if (string.Equals(((BepInEx.Configuration.ConfigEntryBase)criterion.GetValue(null)).BoxedValue.ToString(), "Weight"))
            {
                __result = item.GetWeight();
            }
        }

        /// <summary>
        /// Postfix on GetAllowedSlots that edits the returned list in place.
        /// </summary>
        private static void TopFirst(Inventory inventory, List<Vector2i> __result)
        {
            // Keep slots reserved for recall recovery and hotbar transfers free, then order the rest
            // top to bottom and left to right.
            __result.RemoveAll(cell => RecallRecovery.Reserves(inventory, cell)
                || ChestHotbarTransfer.Reserves(inventory, cell));
            // Row first, then column: (2,0) sorts before (0,1) because row 0 is lower.
            __result.Sort((left, right) => left.y != right.y ? left.y.CompareTo(right.y) : left.x.CompareTo(right.x));
        }

        /// <summary>
        /// Harmony prefix: returning false skips Quick Stack's own SortContainer, and returning
        /// true falls back to it when there is no local player.
        /// </summary>
        private static bool SortContainer(Container container)
        {
            if (Player.m_localPlayer == null)
            {
                return true;
            }

            // Favorite items keep their slots.
            var inventory = container.GetInventory();
            // The HashSet drops duplicate positions, so each favourite cell is sent and checked
            // once.
            var protectedSlots = new HashSet<Vector2i>(inventory.GetAllItems()
                .Where(PersistentFavorites.IsFavoriteItem).Select(item => item.m_gridPos));

            // The owner sorts directly; anyone else asks the owner over RPC.
            if (container.IsOwner())
            {
                SortChest(inventory, protectedSlots);
                return false;
            }

            // Send the inventory snapshot, then the protected positions as primitives.
            var request = new ZPackage();
            // ZPackage writes a byte array as an int length and then the bytes. Receive depends on
            // that prefix to compare sizes before reading the whole array.
            request.Write(Snapshot(inventory));
            request.Write(protectedSlots.Count);
            foreach (var slot in protectedSlots)
            {
                request.Write(slot.x);
                request.Write(slot.y);
            }
            // Sent without a target, so only the chest's owner acts on it; Receive ignores it
            // elsewhere.
            GameFields.ContainerView(container).InvokeRPC(RequestRpc, request);
            return false;
        }

        /// <summary>
        /// Bound to Container's non-public CheckAccess so the owner can check the requesting
        /// player's access.
        /// </summary>
        private static readonly System.Func<Container, long, bool> CanAccess =
            AccessTools.MethodDelegate<System.Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess"));

        /// <summary>
        /// Called after grid positions are rewritten so the inventory reports the change.
        /// </summary>
        private static readonly System.Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<System.Action<Inventory, bool, bool>>(
                AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));

        /// <summary>
        /// Bound to EpicLoot's ItemInfo.IsStackable, which yields the data to keep for a
        /// destination/source pair, or null when MergeStacks must not combine them.
        /// </summary>
        private static readonly System.Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>> StackData =
            AccessTools.MethodDelegate<System.Func<ItemDrop.ItemData, ItemDrop.ItemData, Dictionary<string, string>>>(
                AccessTools.Method(typeof(EpicLoot.Data.ItemInfo), "IsStackable"));

        /// <summary>
        /// Runs for every container on Awake and needs a valid ZNetView to register the two RPCs.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Container), "Awake")]
        private static void Register(Container __instance, ZNetView ___m_nview)
        {
            if (compare == null || ___m_nview == null || !___m_nview.IsValid())
            {
                return;
            }

            // Wire format: serialized inventory, protected count, then grid x/y values.
            ___m_nview.Register<ZPackage>(RequestRpc, (sender, request) => Receive(__instance, ___m_nview, sender, request));
            ___m_nview.Register<bool>(ResultRpc, (sender, sorted) =>
            {
                // A failure reply is shown only when it comes from the chest's current owner, so
                // replies from anyone else are ignored.
                if (!sorted && sender == ___m_nview.GetZDO().GetOwner())
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        "The chest changed before sorting. Click Sort again.");
                }
            });
        }

        /// <summary>
        /// Runs on every peer that receives the request, but only the owner acts. Any malformed
        /// request is dropped without a reply, while a snapshot mismatch gets a false reply.
        /// </summary>
        private static void Receive(Container container, ZNetView view, long sender, ZPackage request)
        {
            if (!view.IsOwner() || !Plugin.Ready)
            {
                return;
            }

            // Resolve the sender's player ID from their avatar, or from their peer's character ZDO
            // when the avatar is not loaded here.
            long playerId;
            // A player's network owner is the peer that controls it, so this matches the avatar to
            // the RPC sender.
            var senderPlayer = Player.GetAllPlayers().FirstOrDefault(candidate => candidate.GetOwner() == sender);
            if (senderPlayer != null)
            {
                playerId = senderPlayer.GetPlayerID();
            }
            else
            {
                var peer = ZNet.instance.GetPeers().FirstOrDefault(candidate => candidate.m_uid == sender);
                if (peer == null || !peer.IsReady())
                {
                    return;
                }
                var character = ZDOMan.instance.GetZDO(peer.m_characterID);
                // The character ZDO must be a Player prefab owned by the sender; otherwise its
                // player ID is not used.
                if (character == null || character.GetPrefab() != "Player".GetStableHashCode() || character.GetOwner() != sender)
                {
                    return;
                }
                playerId = character.GetLong(ZDOVars.s_playerID, 0L);
            }

            // An ID of 0 means none was found.
            if (playerId == 0L || !CanAccess(container, playerId))
            {
                return;
            }

            var inventory = container.GetInventory();
            var stateBytes = Snapshot(inventory);
            var byteCount = request.GetArray().Length;
            // At least 4 bytes are needed to read the snapshot's length prefix.
            if (byteCount < 4)
            {
                return;
            }
            // The request starts with the snapshot's length prefix, which must match the owner's snapshot.
            if (request.ReadInt() != stateBytes.Length)
            {
                view.InvokeRPC(sender, ResultRpc, false);
                return;
            }
            // Size bounds: 4 for the length prefix, the snapshot, 4 for the count and 8 per
            // position, with at most one per item. With a 100-byte snapshot and 3 items, the size
            // must be between 108 and 132.
            if (byteCount < stateBytes.Length + 8 || byteCount > stateBytes.Length + 8 + inventory.NrOfItems() * 8)
            {
                return;
            }
            // Rewind so ReadByteArray consumes the length prefix and the whole snapshot.
            request.SetPos(0);
            if (!request.ReadByteArray().SequenceEqual(stateBytes))
            {
                view.InvokeRPC(sender, ResultRpc, false);
                return;
            }

            var protectedCount = request.ReadInt();
            // The exact size must now match; with a 100-byte snapshot and 2 positions that is 124
            // bytes.
            if (protectedCount < 0 || protectedCount > inventory.NrOfItems() || byteCount != stateBytes.Length + 8 + protectedCount * 8)
            {
                return;
            }

            // Each protected position must hold an item and appear only once.
            var protectedSlots = new HashSet<Vector2i>();
            for (var i = 0; i < protectedCount; i++)
            {
                var x = request.ReadInt();
                var y = request.ReadInt();
                // An empty cell or a repeated position rejects the whole request with no reply.
                if (inventory.GetItemAt(x, y) == null || !protectedSlots.Add(new Vector2i(x, y)))
                {
                    return;
                }
            }
            SortChest(inventory, protectedSlots);
            view.InvokeRPC(sender, ResultRpc, true);
        }

        /// <summary>
        /// Both sides build the snapshot the same way, so matching bytes mean the requester saw the
        /// same inventory as the owner.
        /// </summary>
        private static byte[] Snapshot(Inventory inventory)
        {
            var package = new ZPackage();
            inventory.Save(package);
            return package.GetArray();
        }

        private static void SortChest(Inventory inventory, HashSet<Vector2i> protectedSlots)
        {
            // Items in protected slots stay where they are.
            var toSort = inventory.GetAllItems().Where(item => !protectedSlots.Contains(item.m_gridPos)).ToList();
            if ((bool)((BepInEx.Configuration.ConfigEntryBase)mergeStacks.GetValue(null)).BoxedValue)
            {
                merge(toSort, inventory);
            }
            toSort.Sort(compare);

            var index = 0;
            // Row-major fill that skips protected cells. With width 2 and (0,0) protected, the
            // first item goes to (1,0) and the second to (0,1).
            for (var y = 0; y < inventory.GetHeight(); y++)
            {
                for (var x = 0; x < inventory.GetWidth() && index < toSort.Count; x++)
                {
                    var cell = new Vector2i(x, y);
                    if (!protectedSlots.Contains(cell))
                    {
                        toSort[index++].m_gridPos = cell;
                    }
                }
            }
            // Synchronize the complete grid afterwards.
            Changed(inventory, false, false);
        }

        /// <summary>
        /// Prefix that replaces Quick Stack's MergeStacks (returning false skips it). Each source
        /// fills only stacks earlier in the list.
        /// </summary>
        private static bool MergeStacks(List<ItemDrop.ItemData> toMerge, Inventory inventory)
        {
            // Only stacks whose custom data is EpicLoot data or favorite markers are merged. The data EpicLoot
            // reports for the pair is taken before the counts change and written back to the destination.
            bool Mergeable(ItemDrop.ItemData item) => item.m_customData.Keys.All(
                key => key.StartsWith(EpicLootData, System.StringComparison.Ordinal) || PersistentFavorites.IsMarker(key));

            for (var i = 0; i < toMerge.Count; i++)
            {
                var source = toMerge[i];
                if (!Mergeable(source))
                {
                    continue;
                }

                // The inner loop stops once the source is empty.
                for (var j = 0; j < i && source.m_stack > 0; j++)
                {
                    var destination = toMerge[j];
                    var room = destination.m_shared.m_maxStackSize - destination.m_stack;
                    if (room <= 0 || destination.m_quality != source.m_quality || !destination.IsSameType(source) || !Mergeable(destination))
                    {
                        continue;
                    }
                    // Taken before the counts change, as the merged data may depend on both
                    // stacks.
                    var before = StackData(destination, source);
                    if (before == null)
                    {
                        continue;
                    }
                    // Example: max 50, destination 40, source 30 gives count 10, so the
                    // destination becomes 50 and the source 20.
                    var count = System.Math.Min(room, source.m_stack);
                    destination.m_stack += count;
                    source.m_stack -= count;
                    foreach (var pair in before)
                    {
                        destination.m_customData[pair.Key] = pair.Value;
                    }
                }

                if (source.m_stack <= 0)
                {
                    inventory.RemoveItem(source);
                    // Decrementing i after the removal keeps the loop on the item that moved into
                    // this index.
                    toMerge.RemoveAt(i--);
                }
            }
            return false;
        }
    }
}
