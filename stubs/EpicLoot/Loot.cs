// Stand-in for the EpicLoot plug-in: loot tables and the loot roller.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EpicLoot
{
    public enum LootDropType
    {
        None,
        Mundane,
        Magic
    }

    public class LootDrop
    {
        public string Item;
        public float Weight = 1;
        public float WeightPerStar;
        public float[] Rarity;
        public string[] RarityItems;
        public string ExtraData;
    }

    public class LeveledLootDef
    {
        public int Level;
        public LootDrop[] Loot;
    }

    public class LootItemSet
    {
        public string Name;
        public LootDrop[] Loot;
    }

    public class LootTable
    {
        public string Object;
        public float[][] Drops;
        public LootDrop[] Loot;
        public List<LeveledLootDef> LeveledLoot = new();

        public static LootTable Simple(string objectName, float[][] drops, LootDrop[] loot) => new() { Object = objectName, Drops = drops, Loot = loot };
    }

    public class LootScalingContext
    {
        public int LootSteps;
    }

    public static class LootScalingMath
    {
        public static float ScaledWeight(LootDrop drop, int lootSteps) => drop.Weight + drop.WeightPerStar * lootSteps;

        public static int AddBonusDrops(int count, float bonus, float roll, int maximum) => Mathf.Min(maximum, count + (roll < bonus ? 1 : 0));

        public static List<KeyValuePair<int, float>> ApplyDropRate(List<KeyValuePair<int, float>> drops, float globalRate) =>
            drops.Select(pair => new KeyValuePair<int, float>(pair.Key, pair.Key == 0 ? pair.Value : pair.Value * globalRate)).ToList();
    }

    public static class LootRoller
    {
        public class LootOutput
        {
            public List<GameObject> Objects;
            public List<ItemDrop.ItemData> Items;

            public LootOutput(List<GameObject> objects, List<ItemDrop.ItemData> items)
            {
                Objects = objects;
                Items = items;
            }

            public ItemDrop.ItemData Create(GameObject prefab, Vector3 position, out ItemDrop drop)
            {
                if (Objects == null)
                {
                    drop = prefab.GetComponent<ItemDrop>();
                    var data = drop.m_itemData.Clone();
                    Items.Add(data);
                    return data;
                }
                var spawned = Object.Instantiate(prefab, position, Quaternion.identity);
                drop = spawned.GetComponent<ItemDrop>();
                Objects.Add(spawned);
                return drop.m_itemData;
            }
        }

        public class RollPlan
        {
            public LootTable Table;
            public int Level;
            public LootScalingContext Scaling;
        }

        public static readonly Dictionary<string, LootItemSet> ItemSets = new();
        public static readonly Dictionary<string, List<LootTable>> LootTables = new();
        public static bool CheatDisableGating;
        public static int CheatEffectCount;
        public static int CheatEffectRarityTier;
        public static string CheatForceUniqueID;
        public static ItemRarity? CheatForceUniqueRarity;

        public static List<LootTable> GetLootTable(string objectName) => LootTables.TryGetValue(objectName, out var tables) ? tables : new List<LootTable>();

        public static List<LootDrop> GetLootForLevel(LootTable lootTable, int level, bool useNextHighestIfNotPresent = true)
        {
            var leveled = lootTable.LeveledLoot.Where(row => row.Level <= level).OrderByDescending(row => row.Level).FirstOrDefault();
            return (leveled?.Loot ?? lootTable.Loot ?? new LootDrop[0]).ToList();
        }

        public static List<LootTable> GetFullyResolvedLootTable(string item) =>
            LootTables.Values.SelectMany(tables => tables).Where(table => table.Loot?.Any(drop => drop.Item == item) == true).ToList();

        public static bool LootSetContainsEntry(string item) => ItemSets.Values.Any(set => set.Loot.Any(drop => drop.Item == item));

        public static RollPlan PlanRoll(LootTable lootTable, int level, string objectName) =>
            new() { Table = lootTable, Level = level, Scaling = new LootScalingContext { LootSteps = level - 1 } };

        private static bool TryResolveTableReference(string item, LootScalingContext rolling, out LootDrop[] drops, out LootScalingContext referenced)
        {
            var parts = item.Split('.');
            referenced = rolling ?? new LootScalingContext();
            drops = parts.Length == 2 ? GetLootTable(parts[0]).SelectMany(table => GetLootForLevel(table, int.TryParse(parts[1], out int level) ? level : 1)).ToArray() : null;
            return drops != null;
        }

        public static float GetLuckFactor(Vector3 fromPoint)
        {
            var players = new List<Player>();
            Player.GetPlayersInRange(fromPoint, 100f, players);
            // Each player's luck as published in their networked data.
            return players.Sum(player => player.m_nview != null && player.m_nview.IsValid() ? player.m_nview.GetZDO().GetInt("el-luk") * 0.01f : 0f);
        }

        public static Dictionary<ItemRarity, float> GetRarityWeights(float[] rarity, float luckFactor) =>
            Enumerable.Range(0, rarity?.Length ?? 0).ToDictionary(index => (ItemRarity)index, index => rarity[index] * (1 + luckFactor * index));

        public static ItemRarity RollItemRarity(LootDrop lootDrop, float luckFactor)
        {
            var weights = GetRarityWeights(lootDrop.Rarity, luckFactor);
            // This stub takes the largest weight rather than drawing one, so the same table and
            // luck always give the same rarity; EpicLoot draws the rarity at random by these
            // luck-scaled weights.
            return weights.Count == 0 ? ItemRarity.Magic : weights.OrderByDescending(pair => pair.Value).First().Key;
        }

        /// <summary>
        /// This stub returns a fixed list of one entry, the rarity's index plus one effects with
        /// weight one; EpicLoot reads the effect counts for each rarity from its loot
        /// configuration.
        /// </summary>
        public static List<KeyValuePair<int, float>> GetEffectCountsPerRarity(ItemRarity rarity, bool useEnchantingUpgrades) => new() { new((int)rarity + 1, 1) };

        public static LootDropType SelectDropType(LootDrop lootDrop, bool forceMagic, float luckFactor) =>
            forceMagic || lootDrop.Rarity?.Any(weight => weight > 0) == true ? LootDropType.Magic : LootDropType.Mundane;

        public static LootDrop ResolveLootDrop(LootDrop lootDrop, float luckFactor, bool includeConditionalNestedDrops, LootScalingContext scaling = null)
        {
            if (ItemSets.TryGetValue(lootDrop.Item, out var set))
            {
                int steps = scaling?.LootSteps ?? 0;
                var pool = new WeightedRandomCollection<LootDrop>();
                pool.Setup(set.Loot, drop => LootScalingMath.ScaledWeight(drop, steps));
                return ResolveLootDrop(pool.Roll(), luckFactor, includeConditionalNestedDrops, scaling);
            }
            if (includeConditionalNestedDrops && TryResolveTableReference(lootDrop.Item, scaling, out var drops, out var referenced))
            {
                var pool = new WeightedRandomCollection<LootDrop>();
                pool.Setup(drops, drop => LootScalingMath.ScaledWeight(drop, referenced.LootSteps));
                return ResolveLootDrop(pool.Roll(), luckFactor, includeConditionalNestedDrops, referenced);
            }
            return lootDrop;
        }

        private static List<GameObject> RollLootTableInternal(LootTable lootTable, int level, string objectName, Vector3 dropPoint, bool initializeObject)
        {
            var results = new List<GameObject>();
            var plan = PlanRoll(lootTable, level, objectName);
            var drops = GetLootForLevel(lootTable, level);
            float luckFactor = GetLuckFactor(dropPoint);
            // The table's Drops weights are ignored here: one drop is taken, plus one more when
            // Random.value falls under the luck factor, capped at the number of drops; EpicLoot
            // draws how many items drop from Drops.
            int count = LootScalingMath.AddBonusDrops(drops.Count == 0 ? 0 : 1, luckFactor, Random.value, drops.Count);
            var output = new LootOutput(results, null);
            foreach (var drop in drops.Take(count))
            {
                var resolved = ResolveLootDrop(drop, luckFactor, true, plan.Scaling);
                if (!TrySpawnUnidentified(resolved, dropPoint, luckFactor, initializeObject, results))
                {
                    SpawnNormalItem(resolved, objectName, dropPoint, luckFactor, output);
                }
            }
            return results;
        }

        public static List<GameObject> RollLootTableAndSpawnObjects(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint) =>
            lootTables.SelectMany(table => RollLootTableInternal(table, level, objectName, dropPoint, true)).ToList();

        public static List<ItemDrop.ItemData> RollLootTable(List<LootTable> lootTables, int level, string objectName, Vector3 dropPoint) =>
            RollLootTableAndSpawnObjects(lootTables, level, objectName, dropPoint).Select(spawned => spawned.GetComponent<ItemDrop>().m_itemData).ToList();

        public static List<ItemDrop.ItemData> RollLootNoTableWithSpecifics(Vector3 dropPoint, List<LootTable> lootTables, int level, ItemRarity rarity, bool forceEffects, int count = 1)
        {
            var items = new List<ItemDrop.ItemData>();
            var output = new LootOutput(null, items);
            foreach (var drop in lootTables.SelectMany(table => GetLootForLevel(table, level)).Take(count))
            {
                SpawnNormalItem(drop, "", dropPoint, 0, output);
            }
            return items;
        }

        public static Dictionary<string, float> GetLootTableChances(Vector3 dropPoint, List<LootTable> lootTables)
        {
            var drops = lootTables.SelectMany(table => GetLootForLevel(table, 1)).ToList();
            float total = drops.Sum(drop => drop.Weight);
            return drops.GroupBy(drop => drop.Item).ToDictionary(group => group.Key, group => total > 0 ? group.Sum(drop => drop.Weight) / total : 0);
        }

        public static bool TrySpawnUnidentified(LootDrop lootDrop, Vector3 dropPoint, float luckFactor, bool initializeObject, List<GameObject> results) => false;

        public static GameObject SpawnLootForDrop(GameObject prefab, Vector3 dropPoint, bool initializeObject) => prefab;

        public static void SpawnNormalItem(LootDrop lootDrop, string objectName, Vector3 dropPoint, float luckFactor, LootOutput output)
        {
            // None leaves the choice to the caller's guarantee: the item drops enchanted.
            var dropType = SelectDropType(lootDrop, false, luckFactor);
            var itemName = lootDrop.Item;
            // A gated item or item type resolves to the item the gating mode allows; null drops nothing, with the missing-item error.
            if (GatedItemType.GatedItemTypeHelper.AllItemsWithDetails.ContainsKey(itemName) || GatedItemType.GatedItemTypeHelper.ItemsByTypeAndBoss.ContainsKey(itemName))
            {
                itemName = GatedItemType.GatedItemTypeHelper.GetGatedItemNameFromItemOrType(itemName, EpicLoot.GetGatedItemTypeMode());
            }
            var prefab = itemName == null ? null : ObjectDB.instance.GetItemPrefab(itemName);
            if (prefab == null)
            {
                EpicLoot.LogError("Tried to spawn loot (" + (itemName ?? lootDrop.Item) + ") for " + objectName + ", but the item does not exist.");
                return;
            }
            var item = output.Create(prefab, dropPoint, out _);
            if (dropType != LootDropType.Mundane && EpicLoot.CanBeMagicItem(item))
            {
                item.SaveMagicItem(RollMagicItem(lootDrop, item, luckFactor));
            }
        }

        public static MagicItem RollMagicItem(LootDrop lootDrop, ItemDrop.ItemData baseItem, float luckFactor)
        {
            var magic = new MagicItem { Rarity = RollItemRarity(lootDrop, luckFactor) };
            foreach (var count in GetEffectCountsPerRarity(magic.Rarity, true).Select(pair => pair.Key).Take(1))
            {
                var available = MagicItemEffectDefinitions.GetAvailableEffects(baseItem, magic);
                magic.Effects.AddRange(available.Take(count).Select(definition => RollEffect(definition, magic.Rarity)));
            }
            return magic;
        }

        public static MagicItemEffect RollEffect(MagicItemEffectDefinition effectDef, ItemRarity itemRarity, MagicItemEffectDefinition.ValueDef valuesOverride = null, float powerModifier = 1)
        {
            var values = valuesOverride ?? effectDef.GetValuesForRarity(itemRarity);
            // This stub uses the range's MinValue times powerModifier, or 1 when there is no
            // range; EpicLoot rolls a value between MinValue and MaxValue in steps of Increment.
            return new MagicItemEffect(effectDef.Type, values == null ? 1 : values.MinValue * powerModifier);
        }

        public static List<MagicItemEffect> RollEffects(List<MagicItemEffectDefinition> availableEffects, ItemRarity itemRarity, int count) =>
            availableEffects.Take(count).Select(definition => RollEffect(definition, itemRarity)).ToList();

        public static List<MagicItemEffect> RollAugmentEffects(ItemDrop.ItemData item, MagicItem magicItem, int effectIndex)
        {
            var available = MagicItemEffectDefinitions.GetAvailableEffects(item, magicItem, effectIndex, false, true, false);
            return RollEffects(available, magicItem.Rarity, 2);
        }
    }

    public static class LootDenyList
    {
        private static readonly HashSet<string> Denied = new();

        public static bool IsDenied(string itemName) => Denied.Contains(itemName);
    }

    public static class EpicLootDropsHelper
    {
        public static void OnCharacterDeath(string characterName, int level, Vector3 dropPoint) => OnCharacterDeath(characterName, level, dropPoint, false);

        public static void OnCharacterDeath(string characterName, int level, Vector3 dropPoint, bool isBoss) =>
            LootRoller.RollLootTableAndSpawnObjects(LootRoller.GetLootTable(characterName), level, characterName, dropPoint);
    }

    public class ChestLootPending
    {
    }

    public static class PendingChestLoot
    {
        // A chest is pending while its data carries the flag; its tables are those named after its prefab.
        public static bool TryGetLootTables(Container container, out string objectName, out List<LootTable> lootTables)
        {
            ZNetView view = container.GetComponent<ZNetView>();
            objectName = container.gameObject.name.Replace("(Clone)", "");
            lootTables = LootRoller.GetLootTable(objectName);
            return view && view.GetZDO() != null && view.GetZDO().GetBool("EpicLoot.ChestLootPending") && lootTables.Count > 0;
        }
    }
}
