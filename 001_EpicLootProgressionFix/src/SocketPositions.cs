/*
 * Remembers which panel column each socket's gem occupies, as a JSON array indexed by socket in
 * the equipment's custom data. It also keeps that array and the order of the sockets in step as
 * shards are added and removed. Read validates the save and falls back to one column per socket,
 * and Store writes only a mapping that differs from that identity. The AddShard and RemoveShard
 * patches capture the array in a Prefix through __state and remap it in the Postfix. Every remap
 * also renumbers SocketFavorites' records, so both saves keep the same indices.
 */
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using HarmonyLib;
using Newtonsoft.Json;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class SocketPositions
{
    // socket index -> column, in the item's m_customData.
    private const string Key = "valheim.epiclootprogressionfix.socket-positions";

    /// <summary>
    /// A save counts only with one distinct column per socket, each below SocketCount. Example:
    /// count 2 with SocketCount 3 accepts [0, 2] but rejects [1, 1] and [0, 3].
    /// </summary>
    private static int[] Read(ItemDrop.ItemData item, int count)
    {
        if (item.m_customData.TryGetValue(Key, out string? json))
        {
            try
            {
                int[]? saved = JsonConvert.DeserializeObject<int[]>(json);
                if (saved != null && saved.Length == count
                    && saved.Distinct().Count() == count
                    && saved.All(column => column >= 0
                        && column < item.GetMagicItem().SocketCount))
                {
                    return saved;
                }
            }
            catch (JsonException)
            {
            }
        }
        // A missing or invalid save falls back to one socket per column.
        return Enumerable.Range(0, count).ToArray();
    }

    private static void Store(ItemDrop.ItemData item, int[] positions)
    {
        // The identity mapping is what Read falls back to, so it is kept as no key at all.
        if (positions.SequenceEqual(Enumerable.Range(0, positions.Length)))
        {
            item.m_customData.Remove(Key);
        }
        else
        {
            item.m_customData[Key] = JsonConvert.SerializeObject(positions);
        }
    }

    internal static int Column(ItemDrop.ItemData item, int socket)
    {
        int[] positions = Read(item, item.GetMagicItem().Sockets.Count);
        // An index outside the array is its own column.
        return socket >= 0 && socket < positions.Length ? positions[socket] : socket;
    }

    internal static int Index(ItemDrop.ItemData item, int column)
    {
        return System.Array.IndexOf(
            Read(item, item.GetMagicItem().Sockets.Count), column);
    }

    // Saves the occupied columns, ascending, when they match the socket count.
    [HarmonyPatch(typeof(SocketsUI), nameof(SocketsUI.SaveSockets))]
    [HarmonyPostfix]
    private static void Save()
    {
        ItemDrop.ItemData equipment = SocketsUI.OpenEquipment!;
        Inventory inventory = SocketsUI.OpenInventory!;
        if (equipment == null || inventory == null || !equipment.IsMagic(out MagicItem magic))
        {
            return;
        }

        // Sorted columns pair socket i with the i-th gem from the left, so the save is always
        // ascending. A panel whose gem count differs from the socket count keeps the previous
        // save. Example: gems at columns 3 and 1 store [1, 3].
        int[] columns = inventory.GetAllItems()
            .OrderBy(occupant => occupant.m_gridPos.x)
            .Select(occupant => occupant.m_gridPos.x)
            .ToArray();
        if (columns.Length == magic.Sockets.Count)
        {
            Store(equipment, columns);
        }
    }

    // Moves the open panel's items back into their saved columns.
    internal static void Restore(ItemDrop.ItemData item)
    {
        if (item == null || SocketsUI.OpenEquipment != item || SocketsUI.OpenInventory == null
            || !item.IsMagic(out MagicItem magic))
        {
            return;
        }

        int[] positions = Read(item, magic.Sockets.Count);
        ItemDrop.ItemData[] occupants = SocketsUI.OpenInventory.GetAllItems()
            .OrderBy(occupant => occupant.m_gridPos.x)
            .ToArray();
        for (int i = 0; i < System.Math.Min(occupants.Length, positions.Length); i++)
        {
            occupants[i].m_gridPos = new Vector2i(positions[i], 0);
        }
    }

    // Keeps the positions of the sockets that are still present.
    internal static void Retain(ItemDrop.ItemData item,
        System.Collections.Generic.IReadOnlyList<SocketedEffect> before,
        System.Collections.Generic.IList<SocketedEffect> retained)
    {
        // Sockets are matched with ==, and kept indices stay in their old order. Example: before
        // [a, b, c] with b gone gives [0, 2].
        int[] kept = Enumerable.Range(0, before.Count)
            .Where(index => retained.Any(
                socket => socket == before[index]))
            .ToArray();
        Remap(item, Read(item, before.Count), kept);
    }

    private static void Remap(ItemDrop.ItemData item, int[] positions, int[] indices)
    {
        // indices holds old socket indices in their new order, so positions is read by old index.
        Store(item, indices.Select(index => positions[index]).ToArray());
        SocketFavorites.Retain(item, indices);
    }

    [HarmonyPatch(typeof(ShardSocketManager), nameof(ShardSocketManager.AddShard))]
    private static class Added
    {
        private static void Prefix(ItemDrop.ItemData __0, out int[]? __state)
        {
            if (__0 != null)
            {
                RerollShardstones.CloseOpenSockets(__0);
            }

            // A null __state, for an item that is not magic, makes the Postfix do nothing.
            __state = __0 != null && __0.IsMagic(out MagicItem magic)
                ? Read(__0, magic.Sockets.Count) : null;
        }

        private static void Postfix(ItemDrop.ItemData __0, bool __result, int[]? __state)
        {
            if (!__result || __state == null)
            {
                return;
            }

            // Appended: the column nothing owned before.
            MagicItem magic = __0.GetMagicItem();
            // The new socket is last in the list and takes the lowest column no old socket owns.
            // Example: old [0, 2] gives free 1 and occupied [0, 2, 1]. Column order gives
            // occupants [0, 2, 1], so the stored positions become [0, 1, 2] and the sockets are
            // reordered to old 0, new, old 1.
            int free = Enumerable.Range(0, magic.SocketCount)
                .First(column => !__state.Contains(column));
            var occupied = __state.Concat(new[] { free }).ToArray();
            var occupants = Enumerable.Range(0, occupied.Length)
                .OrderBy(index => occupied[index])
                .ToArray();
            Remap(__0, occupied, occupants);
            // Sockets already in column order need no reorder or re-save.
            if (occupants.SequenceEqual(Enumerable.Range(0, occupied.Length)))
            {
                return;
            }

            // The sockets follow their columns' order.
            magic.Sockets = occupants.Select(index => magic.Sockets[index]).ToList();
            ShardSocketManager.RecomputeSocketValues(__0, magic);
            __0.SaveMagicItem(magic);
        }
    }

    [HarmonyPatch(typeof(ShardSocketManager), nameof(ShardSocketManager.RemoveShard))]
    private static class Removed
    {
        private static void Prefix(ItemDrop.ItemData __0, out int[]? __state)
        {
            if (__0 != null)
            {
                RerollShardstones.CloseOpenSockets(__0);
            }

            __state = __0 != null && __0.IsMagic(out MagicItem magic)
                ? Read(__0, magic.Sockets.Count) : null;
        }

        /// <summary>
        /// __1 is the removed socket's index. Example: positions [0, 2, 3] with socket 1 removed
        /// keep [0, 3], and a favorite on socket 2 becomes socket 1.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __0, int __1, int[]? __state)
        {
            // An unchanged socket count means nothing was removed, so both saves stay as they are.
            if (__state == null || __0.GetMagicItem().Sockets.Count == __state.Length)
            {
                return;
            }

            // The removed socket's position goes with its index.
            Remap(__0, __state, Enumerable.Range(0, __state.Length)
                .Where(index => index != __1)
                .ToArray());
        }
    }
}
