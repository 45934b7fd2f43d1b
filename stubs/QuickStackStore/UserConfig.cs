// Stand-in for the Quick Stack - Store - Sort plug-in (goldenrevolver.quick_stack_store): each character's favorited and trash-flagged items and slots.
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace QuickStackStore
{
    public class UserConfig
    {
        private static readonly Dictionary<long, UserConfig> PlayerConfigs = new Dictionary<long, UserConfig>();

        private readonly string _configPath;
        private HashSet<string> favoritedItems = new HashSet<string>();
        private HashSet<Vector2i> favoritedSlots = new HashSet<Vector2i>();
        private HashSet<string> trashFlaggedItems = new HashSet<string>();

        public UserConfig(string path)
        {
            _configPath = path;
        }

        public static UserConfig GetPlayerConfig(long playerId)
        {
            if (PlayerConfigs.TryGetValue(playerId, out UserConfig config))
                return config;
            config = new UserConfig(Path.Combine(Paths.ConfigPath, "QuickStackStore_player_" + playerId + ".dat"));
            config.Load();
            PlayerConfigs[playerId] = config;
            return config;
        }

        public void Load()
        {
            favoritedItems.Clear();
            favoritedSlots.Clear();
            trashFlaggedItems.Clear();
            if (!File.Exists(_configPath))
                return;
            foreach (string line in File.ReadAllLines(_configPath))
            {
                string[] parts = line.Split(' ');
                if (parts.Length == 2 && parts[0] == "item") favoritedItems.Add(parts[1]);
                else if (parts.Length == 2 && parts[0] == "trash") trashFlaggedItems.Add(parts[1]);
                else if (parts.Length == 3 && parts[0] == "slot" && int.TryParse(parts[1], out int x) && int.TryParse(parts[2], out int y)) favoritedSlots.Add(new Vector2i(x, y));
            }
        }

        public void Save()
        {
            List<string> lines = new List<string>();
            foreach (string name in favoritedItems) lines.Add("item " + name);
            foreach (string name in trashFlaggedItems) lines.Add("trash " + name);
            foreach (Vector2i slot in favoritedSlots) lines.Add("slot " + slot.x + " " + slot.y);
            File.WriteAllLines(_configPath, lines);
        }

        public bool IsItemNameFavorited(ItemDrop.ItemData.SharedData item) => favoritedItems.Contains(item.m_name);

        public bool IsSlotFavorited(Vector2i position) => favoritedSlots.Contains(position);

        public bool IsItemNameOrSlotFavorited(ItemDrop.ItemData item) => IsItemNameFavorited(item.m_shared) || IsSlotFavorited(item.m_gridPos);

        public bool IsItemNameLiterallyTrashFlagged(ItemDrop.ItemData.SharedData item) => trashFlaggedItems.Contains(item.m_name);

        // Trophies count as trash once trophies are flagged.
        public bool IsItemNameConsideredTrashFlagged(ItemDrop.ItemData.SharedData item)
        {
            return IsItemNameLiterallyTrashFlagged(item) ||
                item.m_itemType == ItemDrop.ItemData.ItemType.Trophy && trashFlaggedItems.Contains("$QuickStackStore_trophies");
        }

        public bool ToggleItemNameFavoriting(ItemDrop.ItemData.SharedData item)
        {
            bool added = favoritedItems.Add(item.m_name) || !favoritedItems.Remove(item.m_name);
            Save();
            return added;
        }

        public bool ToggleItemNameTrashFlagging(ItemDrop.ItemData.SharedData item)
        {
            bool added = trashFlaggedItems.Add(item.m_name) || !trashFlaggedItems.Remove(item.m_name);
            Save();
            return added;
        }

        public void ToggleSlotFavoriting(Vector2i position)
        {
            if (!favoritedSlots.Add(position)) favoritedSlots.Remove(position);
            Save();
        }

        public void ResetAllFavoriting()
        {
            favoritedItems.Clear();
            favoritedSlots.Clear();
            Save();
        }
    }
}
