/*
 * Keeps favourite markers on socketed stone cards by storing them as JSON on the equipment item.
 * Save runs after SaveSockets and records, for each socket, the effect type and marker entries of
 * the matching card. Restore runs after Open and writes markers back to cards whose socket still
 * holds that effect. Retain renumbers records when sockets are kept by index, and RestoreReturned
 * copies a socket's markers onto a stone taken out.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.ShardStones;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EpicLootProgressionFix;

[HarmonyPatch]
internal static class SocketFavorites
{
    private const string Key = "valheim.epiclootprogressionfix.socket-favorites";

    /// <summary>
    /// Effect keeps markers from being applied after the socket's effect has changed.
    /// </summary>
    internal sealed class Record
    {
        public int Socket;
        public string? Effect;
        public Dictionary<string, string>? Markers;
    }

    internal static bool Showing(InventoryGrid grid) =>
        OpenSockets.Row != null && grid.GetInventory() == OpenSockets.Row;

    [HarmonyPatch(typeof(ShardUI), nameof(ShardUI.SaveSockets))]
    [HarmonyPostfix]
    private static void Save()
    {
        ItemDrop.ItemData? item = OpenSockets.Item;
        Inventory? row = OpenSockets.Row;
        if (item == null || row == null || !item.IsMagic(out MagicItem? magic))
        {
            return;
        }

        // The n-th card from the left pairs with socket n, and anything past the shorter list is
        // skipped.
        System.Collections.Generic.List<ItemDrop.ItemData> cards = row.GetAllItems()
            .OrderBy(item => item.m_gridPos.x).ToList();
        var records = new System.Collections.Generic.List<Record>();
        for (int index = 0; index < magic.Sockets.Count && index < cards.Count; index++)
        {
            string? effect = magic.Sockets[index]?.Effect?.EffectType;
            ItemDrop.ItemData card = cards[index];
            if (effect != null && card.m_customData.Keys.Any(PersistentFavorites.IsMarker))
            {
                records.Add(new Record
                {
                    Socket = index,
                    Effect = effect,
                    Markers = card.m_customData.Where(pair => PersistentFavorites.IsMarker(pair.Key))
                        .ToDictionary(pair => pair.Key, pair => pair.Value),
                });
            }
        }

        // With no marked socket the key is removed, so no stale list outlives a save.
        if (records.Count > 0)
        {
            item.m_customData[Key] = JsonConvert.SerializeObject(records);
        }
        else
        {
            item.m_customData.Remove(Key);
        }
    }

    [HarmonyPatch(typeof(ShardUI), nameof(ShardUI.Open), typeof(InventoryGui), typeof(ItemDrop.ItemData))]
    [HarmonyPostfix]
    private static void Restore(ItemDrop.ItemData? item)
    {
        // Runs before any early return, even when no markers are saved.
        SocketPositions.Restore(item);
        if (item == null || OpenSockets.Item != item || OpenSockets.Row == null ||
            !item.IsMagic(out MagicItem? magic) || !item.m_customData.TryGetValue(Key, out string? text))
        {
            return;
        }

        System.Collections.Generic.List<Record>? records;
        try
        {
            records = JsonConvert.DeserializeObject<System.Collections.Generic.List<Record>>(text);
        }
        catch (JsonException)
        {
            // Malformed data leaves the cards unmarked.
            return;
        }

        foreach (Record record in records ?? new System.Collections.Generic.List<Record>())
        {
            // Here cards are found in row 0 at the column SocketPositions gives, not by the
            // left-to-right order that Save used.
            ItemDrop.ItemData? card = OpenSockets.Row.GetItemAt(SocketPositions.Column(item, record.Socket), 0);
            // Markers are applied only if the socket still exists and holds the recorded effect
            // type.
            if (card != null && record.Markers != null && record.Socket < magic.Sockets.Count &&
                magic.Sockets[record.Socket]?.Effect?.EffectType == record.Effect)
            {
                foreach (KeyValuePair<string, string> marker in record.Markers)
                {
                    card.m_customData[marker.Key] = marker.Value;
                }
            }
        }
    }

    /// <summary>
    /// indices lists the old socket for each new position. Example: [2, 0] moves socket 2's record
    /// to 0 and socket 0's record to 1, and drops socket 1's record.
    /// </summary>
    internal static void Retain(ItemDrop.ItemData item, int[] indices)
    {
        if (!item.m_customData.TryGetValue(Key, out string? text))
        {
            return;
        }

        System.Collections.Generic.List<Record>? records;
        try
        {
            records = JsonConvert.DeserializeObject<System.Collections.Generic.List<Record>>(text);
        }
        catch (JsonException)
        {
            return;
        }

        var retained = new System.Collections.Generic.List<Record>();
        foreach (Record record in records ?? new System.Collections.Generic.List<Record>())
        {
            int index = System.Array.IndexOf(indices, record.Socket);
            if (index >= 0)
            {
                record.Socket = index;
                retained.Add(record);
            }
        }

        // If nothing survives, including when the JSON held null, the key is removed.
        if (retained.Count > 0)
        {
            item.m_customData[Key] = JsonConvert.SerializeObject(retained);
        }
        else
        {
            item.m_customData.Remove(Key);
        }
    }

    internal static void RestoreReturned(ItemDrop.ItemData item, int socket, ItemDrop.ItemData returned)
    {
        if (!item.m_customData.TryGetValue(Key, out string? text))
        {
            return;
        }

        System.Collections.Generic.List<Record>? records;
        try
        {
            records = JsonConvert.DeserializeObject<System.Collections.Generic.List<Record>>(text);
        }
        catch (JsonException)
        {
            return;
        }

        // Compares with the socket's current effect, so markers are copied only while the socket
        // still holds the recorded one; socket must be in range.
        string? effect = ItemDataExtensions.GetMagicItem(item).Sockets[socket]?.Effect?.EffectType;
        foreach (Record record in records ?? new System.Collections.Generic.List<Record>())
        {
            if (record.Socket == socket && record.Effect == effect && record.Markers != null)
            {
                // Only marker keys are copied, and they overwrite same-named entries on the
                // returned stone.
                foreach (KeyValuePair<string, string> marker in record.Markers.Where(pair => PersistentFavorites.IsMarker(pair.Key)))
                {
                    returned.m_customData[marker.Key] = marker.Value;
                }
            }
        }
    }
}
