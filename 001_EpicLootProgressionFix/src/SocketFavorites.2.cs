/*
 * Keeps the favorite markers on socketed gems across closing and reopening the socket panel. Save
 * pairs each socket index with the panel item in the same place by column order, and stores that
 * gem's markers as JSON records in the equipment's custom data. Restore first lets SocketPositions
 * move the items back to their saved columns, then finds each gem by its socket's column, so both
 * classes must agree on the index-to-column mapping. Retain renumbers the records when sockets are
 * dropped, and is called from SocketPositions' remapping.
 */
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.CraftingV2;
using EpicLoot.ShardStones;
using HarmonyLib;
using Newtonsoft.Json;

namespace EpicLootProgressionFix;

// Persistent favorite marks on socketed gems: saved on the equipment when the
// socket panel saves, and put back onto the gems when the panel opens.
[HarmonyPatch]
internal static class SocketFavorites
{
    internal static bool Showing(InventoryGrid grid)
    {
        // False whenever no socket panel is open, so no grid then counts as the panel.
        return SocketsUI.OpenInventory != null && grid.GetInventory() == SocketsUI.OpenInventory;
    }

    // The equipment's save: each socket the panel carries, id and marks.
    private const string Key = "valheim.epiclootprogressionfix.socket-favorites";

    /// <summary>
    /// Socket is an index into the equipment's sockets, Effect is the effect type that socket held
    /// when saved, and Markers are the gem's marker entries copied as they were.
    /// </summary>
    internal sealed class Record
    {
        public int Socket;
        public string? Effect;
        public Dictionary<string, string>? Markers;
    }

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

        // The i-th gem from the left is paired with socket i. When the counts differ, only the
        // first min(sockets, gems) pairs are considered.
        var occupants = inventory.GetAllItems()
            .OrderBy(item => item.m_gridPos.x)
            .ToList();
        var records = new List<Record>();
        for (int i = 0; i < magic.Sockets.Count && i < occupants.Count; i++)
        {
            string? effect = magic.Sockets[i]?.Effect?.EffectType;
            ItemDrop.ItemData gem = occupants[i];

            // Unfavorited, a gem saves no record at all.
            if (effect != null && gem.m_customData.Keys.Any(PersistentFavorites.IsMarker))
            {
                records.Add(new Record
                {
                    Socket = i,
                    Effect = effect,
                    Markers = gem.m_customData
                        .Where(pair => PersistentFavorites.IsMarker(pair.Key))
                        .ToDictionary(pair => pair.Key, pair => pair.Value)
                });
            }
        }

        // With no record left the key is removed, so a stale save never outlives the last
        // favorite.
        if (records.Count > 0)
        {
            equipment.m_customData[Key] = JsonConvert.SerializeObject(records);
        }
        else
        {
            equipment.m_customData.Remove(Key);
        }
    }

    [HarmonyPatch(typeof(SocketsUI), "OpenSocketOverlay")]
    [HarmonyPostfix]
    private static void Restore(ItemDrop.ItemData item)
    {
        SocketPositions.Restore(item);
        // Positions are restored first and unconditionally, because the gem lookup below reads the
        // columns the gems are moved to.
        if (item == null || SocketsUI.OpenEquipment != item || SocketsUI.OpenInventory == null
            || !item.IsMagic(out MagicItem magic) || !item.m_customData.TryGetValue(Key, out string? json))
        {
            return;
        }

        List<Record>? records;
        try
        {
            // Malformed JSON leaves the gems unmarked instead of throwing. A JSON null gives an
            // empty loop.
            records = JsonConvert.DeserializeObject<List<Record>>(json);
        }
        catch (JsonException)
        {
            return;
        }

        foreach (Record record in records ?? new List<Record>())
        {
            // Gems sit on row 0, and the column comes from the saved position of the record's
            // socket.
            ItemDrop.ItemData gem = SocketsUI.OpenInventory.GetItemAt(
                SocketPositions.Column(item, record.Socket), 0);
            if (gem == null || record.Markers == null || record.Socket >= magic.Sockets.Count)
            {
                continue;
            }

            // Only onto a gem whose socket still holds the recorded effect.
            if (magic.Sockets[record.Socket]?.Effect?.EffectType != record.Effect)
            {
                continue;
            }

            foreach (var marker in record.Markers)
            {
                // Markers overwrite existing values under the same keys; other custom data is left
                // as it is.
                gem.m_customData[marker.Key] = marker.Value;
            }
        }
    }

    // Keeps only the records of the retained sockets, renumbered to their
    // new indices.
    internal static void Retain(ItemDrop.ItemData item, int[] indices)
    {
        if (!item.m_customData.TryGetValue(Key, out string? json))
        {
            return;
        }

        List<Record>? records;
        try
        {
            records = JsonConvert.DeserializeObject<List<Record>>(json);
        }
        catch (JsonException)
        {
            return;
        }

        var retained = new List<Record>();
        foreach (Record record in records ?? new List<Record>())
        {
            // indices lists the kept old socket indices in their new order. Example: indices [0,
            // 2] keeps record 0 as 0, renumbers record 2 to 1 and drops record 1.
            int retained_index = System.Array.IndexOf(indices, record.Socket);
            if (retained_index >= 0)
            {
                record.Socket = retained_index;
                retained.Add(record);
            }
        }

        if (retained.Count > 0)
        {
            item.m_customData[Key] = JsonConvert.SerializeObject(retained);
        }
        else
        {
            item.m_customData.Remove(Key);
        }
    }
}
