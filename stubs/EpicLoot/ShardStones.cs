// Stand-in for the EpicLoot plug-in: shard stones and item sockets.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot.ShardStones
{
    public enum ShardType
    {
        NotInitialized,
        Unknown,
        Empty,
        Shardstone,
        Enchant,
        Rune,
        RuneExtractionPower,
        Etched_Rune_Stone,
        Bloodletting,
        Excalibur
    }

    public enum SocketRemoval
    {
        Allowed,
        Destroy,
        Forbidden
    }

    public static class Shards
    {
        private static readonly Dictionary<string, MagicItemEffect> ShardEffects = new();

        public static bool IsShard(ItemDrop.ItemData item) => item != null && ShardEffects.ContainsKey(ShardSocketManager.GetSourcePrefabName(item));

        public static MagicItemEffect GetShardEffect(ItemDrop.ItemData item, ShardType shardType) =>
            shardType == ShardType.Empty || item == null ? null : item.GetMagicItem()?.Effects.FirstOrDefault() ?? (ShardEffects.TryGetValue(ShardSocketManager.GetSourcePrefabName(item), out var effect) ? effect : null);

        private static void InitializeShardDefinitions() => ShardEffects.Clear();
    }

    public static class ShardSocketManager
    {
        public static bool RuneSocketingEnabled = true;

        private static bool AllowMatchingItemEffect(ShardType shardType) => shardType == ShardType.Rune;

        // The name of the prefab the stone was made from.
        public static string GetSourcePrefabName(ItemDrop.ItemData item) => item == null ? null : item.m_dropPrefab ? item.m_dropPrefab.name : "";

        public static bool ResolveSocketedEffect(ItemDrop.ItemData equipment, ItemDrop.ItemData input, out MagicItemEffect effect, out ShardType shardType, out ItemRarity rarity)
        {
            effect = null;
            shardType = Shards.IsShard(input) ? ShardType.Shardstone : GetSourcePrefabName(input)?.StartsWith("EtchedRunestone", StringComparison.Ordinal) == true ? ShardType.Etched_Rune_Stone : ShardType.Unknown;
            rarity = input == null ? ItemRarity.Magic : input.GetRarity();
            var source = Shards.GetShardEffect(input, shardType);
            if (source == null) return false;
            effect = new MagicItemEffect(source.EffectType, source.EffectValue);
            return true;
        }

        public static bool CanSocket(ItemDrop.ItemData equipment, ItemDrop.ItemData input, out string reason)
        {
            reason = null;
            var magic = equipment.GetMagicItem();
            if (magic == null || !ResolveSocketedEffect(equipment, input, out var effect, out _, out _)) return false;
            if (!MagicItemEffectDefinitions.TryGet(effect.EffectType, out var definition)) return true;
            return definition.Requirements.CheckRequirements(equipment, magic, out _, out reason, effect.EffectType, false, false, false, true);
        }

        public static bool CanCoexist(ItemDrop.ItemData equipment, ItemDrop.ItemData input, IEnumerable<ItemDrop.ItemData> coResident, out string reason)
        {
            reason = null;
            var magic = equipment.GetMagicItem();
            if (magic == null || !ResolveSocketedEffect(equipment, input, out var effect, out _, out _)) return false;
            if (!MagicItemEffectDefinitions.TryGet(effect.EffectType, out var definition)) return true;
            return definition.Requirements.CheckRequirements(equipment, magic, out _, out reason, effect.EffectType, false, false, false, true);
        }

        public static SocketRemoval GetRemovalPolicy(ItemDrop.ItemData equipment, ItemDrop.ItemData occupant) =>
            ResolveSocketedEffect(equipment, occupant, out var effect, out var shardType, out _) ? GetRemovalPolicy(shardType, effect) : SocketRemoval.Allowed;

        public static SocketRemoval GetRemovalPolicy(ShardType shardType, MagicItemEffect effect) =>
            shardType == ShardType.Rune ? SocketRemoval.Destroy : SocketRemoval.Allowed;

        public static string DescribeRemovalPolicy(SocketRemoval removal) => removal.ToString();

        public static ItemDrop.ItemData ReconstructShardItem(SocketedEffect socketed)
        {
            if (socketed?.Effect == null) return null;
            // Built from the stone's own item prefab when the database holds it.
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(socketed.SourcePrefab ?? "") : null;
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.SaveMagicItem(new MagicItem { Rarity = socketed.SourceRarity, Effects = { new MagicItemEffect(socketed.Effect.EffectType, socketed.Effect.EffectValue) } });
            return item;
        }

        public static void RecomputeSocketValues(ItemDrop.ItemData item, MagicItem magicItem)
        {
            foreach (var socket in magicItem.Sockets.Where(socket => socket?.Effect != null))
            {
                socket.Effect.EffectValue = MagicItemEffectDefinitions.GetRollRange(magicItem, socket.Effect.EffectType)?.MaxValue * socket.StackMultiplier ?? socket.Effect.EffectValue;
            }
        }

        public static bool AddShard(ItemDrop.ItemData item, ItemDrop.ItemData shard, int index)
        {
            var magic = item.GetMagicItem();
            if (magic == null || !ResolveSocketedEffect(item, shard, out var effect, out var shardType, out var rarity)) return false;
            // A stone put in past the occupied sockets is added after them.
            var socketed = new SocketedEffect(effect, GetSourcePrefabName(shard), rarity) { ShardType = shardType };
            if (index < magic.Sockets.Count)
            {
                magic.Sockets[index] = socketed;
            }
            else
            {
                magic.Sockets.Add(socketed);
            }
            item.SaveMagicItem(magic);
            return true;
        }

        public static ItemDrop.ItemData RemoveShard(ItemDrop.ItemData item, int index)
        {
            var magic = item.GetMagicItem();
            if (magic == null || index < 0 || index >= magic.Sockets.Count) return null;
            var removed = ReconstructShardItem(magic.Sockets[index]);
            magic.Sockets.RemoveAt(index);
            item.SaveMagicItem(magic);
            return removed;
        }
    }

    public static class ShardSlotChisel
    {
        public const string PrefabName = "ShardSlotChisel";

        public static bool IsChisel(ItemDrop.ItemData item) => ShardSocketManager.GetSourcePrefabName(item) == PrefabName;

        private static int SlotsAddedBy(ItemRarity rarity) => (int)rarity + 1;

        public static bool CanApply(ItemDrop.ItemData chisel, ItemDrop.ItemData target, out string error)
        {
            error = null;
            var magic = target.GetMagicItem();
            if (magic == null) return Fail(out error, "$mod_epicloot_slotchisel_notmagic");
            return chisel.GetShardSlotChiselRarity() >= magic.Rarity ? true : Fail(out error, "$mod_epicloot_slotchisel_raritytoolow");
        }

        private static bool Fail(out string error, string message)
        {
            error = message;
            return false;
        }
    }

    public class ShardSlotPanel
    {
        public InventoryGrid Grid { get; set; }
    }

    public static class ShardUI
    {
        private static ItemDrop.ItemData _item;
        private static Inventory _slots;
        private static ShardSlotPanel _panel = new();
        public static string Message;

        public static bool IsOpen => _item != null;

        public static bool IsOpenFor(ItemDrop.ItemData item) => IsOpen && _item == item;

        public static void Open(InventoryGui invGui, ItemDrop.ItemData item)
        {
            _item = item;
            // The slot row is the socket overlay's row.
            SocketsUI.OpenSocketOverlay(item);
            _slots = SocketsUI.OpenInventory;
        }

        public static void Close()
        {
            SaveSockets();
            _item = null;
            _slots = null;
        }

        // The sockets are saved as the overlay shows them.
        public static void SaveSockets() => SocketsUI.SaveSockets();

        private static void ShowSocketMessage(string message) => Message = message;

        private static bool QuickSocket(InventoryGui invGui, ItemDrop.ItemData item) => _item != null;

        private static bool QuickRemoveFromSocket() => _item != null;

        private static bool SwapIntoSocket(Inventory source, ItemDrop.ItemData input, Vector2i pos, ItemDrop.ItemData occupant) => _item != null;
    }

    public static class SocketsUI
    {
        public static Inventory OpenInventory;
        public static ItemDrop.ItemData OpenEquipment;
        public static string Message;

        public static void OpenSocketOverlay(ItemDrop.ItemData item)
        {
            // The stones in the item's sockets are shown one a column, in socket order.
            OpenEquipment = item;
            var magic = item.GetMagicItem();
            OpenInventory = new Inventory("Sockets", null, Math.Max(4, Math.Max(magic?.SocketCount ?? 0, magic?.Sockets.Count ?? 0)), 1);
            for (int index = 0; index < (magic?.Sockets.Count ?? 0); index++)
            {
                var stone = ShardSocketManager.ReconstructShardItem(magic.Sockets[index]);
                if (stone != null)
                {
                    OpenInventory.AddItem(stone, new Vector2i(index, 0));
                }
            }
        }

        public static void SaveSockets()
        {
        }

        private static void ShowSocketMessage(string message) => Message = message;

        public static bool QuickSocket(InventoryGui invGui, ItemDrop.ItemData item) => OpenEquipment != null;

        public static bool QuickRemoveFromSocket() => OpenEquipment != null;

        public static bool SwapIntoSocket(Inventory source, ItemDrop.ItemData input, Vector2i pos, ItemDrop.ItemData occupant) => OpenEquipment != null;
    }
}

namespace EpicLoot.GatedItemType
{
    public enum GatedItemTypeMode
    {
        CraftableItems,
        CraftingMaterials,
        CraftingHistory,
        PlayerMustHaveCraftedItem
    }

    public class GatedItemDetails
    {
        public string Type;
        public List<string> RequiredBosses = new();
    }

    public class Fallback
    {
        public string Type;
        public string Item;
    }

    public static class GatedItemTypeHelper
    {
        public static readonly Dictionary<string, GatedItemDetails> AllItemsWithDetails = new();
        public static readonly Dictionary<string, Dictionary<string, List<string>>> ItemsByTypeAndBoss = new();
        public static readonly Dictionary<string, Fallback> FallbackByType = new();
        public static readonly List<Heightmap.Biome> BiomesInOrder = new();

        public static void Initialize()
        {
        }

        /// <summary>
        /// In this stub the mode is ignored and the passed list comes back as it is, or an empty
        /// list where it is null; in EpicLoot the valid bosses come from which bosses are recorded
        /// as defeated under the given mode.
        /// </summary>
        public static List<string> DetermineValidBosses(GatedItemTypeMode mode, bool lowestFirst, List<string> requiredBosses = null) => requiredBosses ?? new List<string>();

        public static bool CheckIfItemNeedsGate(GatedItemTypeMode mode, string itemName) => AllItemsWithDetails.ContainsKey(itemName);

        /// <summary>
        /// In this stub the mode, valid bosses, flags and random source are ignored, and the first
        /// item listed under the type is returned; in EpicLoot the item is picked from those whose
        /// required bosses are among the valid ones.
        /// </summary>
        public static string GetGatedItemFromType(string itemType, GatedItemTypeMode mode, HashSet<string> currentTypeCheck, List<string> validBosses,
            bool rollBestBossTier = false, bool allowMissing = false, bool lowestFirst = false, System.Random random = null) =>
            ItemsByTypeAndBoss.TryGetValue(itemType, out var byBoss) ? byBoss.Values.SelectMany(items => items).FirstOrDefault() : null;

        public static string GetGatedItemNameFromItemOrType(string itemOrType, GatedItemTypeMode gatedMode) =>
            AllItemsWithDetails.ContainsKey(itemOrType) ? itemOrType : GetGatedItemFromType(itemOrType, gatedMode, new HashSet<string>(), new List<string>());
    }
}

namespace EpicLoot.LegendarySystem
{
    public class LegendaryInfo
    {
        public string ID;
        public float SelectionWeight = 1;
        public List<GuaranteedMagicEffect> GuaranteedMagicEffects = new();
        public int GuaranteedEffectCount = -1;
    }

    public class SetBonusInfo
    {
        public int Count;
        public GuaranteedMagicEffect Effect;
    }

    public class LegendarySetInfo
    {
        public string ID;
        public string Name;
        public List<string> LegendaryIDs = new();
        public List<SetBonusInfo> SetBonuses = new();
    }

    public static class SetBonusEvaluator
    {
        public static float GetBonusValue(SetBonusInfo bonus, ItemRarity rarity) =>
            (bonus.Effect.ValuesPerRarity == null ? bonus.Effect.Values : new MagicItemEffectDefinition { ValuesPerRarity = bonus.Effect.ValuesPerRarity }.GetValuesForRarity(rarity))?.MinValue ?? 0;
    }

    public static class UniqueLegendaryHelper
    {
        public static readonly Dictionary<string, LegendaryInfo> LegendaryInfo = new();
        public static readonly Dictionary<string, LegendarySetInfo> AllSets = new();

        public static bool TryGetLegendarySetInfo(string setID, out LegendarySetInfo legendarySetInfo)
        {
            legendarySetInfo = null;
            return setID != null && AllSets.TryGetValue(setID, out legendarySetInfo);
        }

        public static string GetSetForLegendaryItem(LegendaryInfo legendaryInfo) =>
            AllSets.Values.FirstOrDefault(set => set.LegendaryIDs.Contains(legendaryInfo.ID))?.ID;

        public static bool IsGenericLegendary(LegendaryInfo legendaryInfo) => legendaryInfo == null || string.IsNullOrEmpty(legendaryInfo.ID);

        public static bool AnySetEnabledAt(ItemRarity rarity) => AllSets.Count > 0;

        public static bool AnyUniqueEnabledAt(ItemRarity rarity) => LegendaryInfo.Count > 0;

        public static List<LegendaryInfo> GetAvailableUniques(ItemDrop.ItemData baseItem, MagicItem magicItem, ItemRarity rarity) => LegendaryInfo.Values.ToList();

        public static List<LegendaryInfo> GetAvailableSetPieces(ItemDrop.ItemData baseItem, MagicItem magicItem, ItemRarity rarity) =>
            LegendaryInfo.Values.Where(info => GetSetForLegendaryItem(info) != null).ToList();

        public static MagicItemEffectDefinition.ValueDef ResolveValues(GuaranteedMagicEffect effect, ItemRarity rarity) => effect.Values;
    }
}
