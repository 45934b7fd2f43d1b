// Stand-in for the EpicLoot plug-in: enchanting costs, augments and crafting helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot.Crafting;
using EpicLoot_UnityLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLoot.Crafting
{
    /// <summary>
    /// Builds the item lists, tooltips and effect texts for an enchanting table, and the magic-item
    /// results of rune extraction, rune etching, set etching and crafting transfer.
    /// EnchantingUIController filters the player's inventory joined with TableStorageItems, and
    /// wraps each kept item in an InventoryItemListElement. Augment and rune queries go through
    /// MagicItemEffectDefinitions.GetAvailableEffects, each with its own set of flags. The etch
    /// builders change a JSON round-trip copy of the item's MagicItem and return it without saving
    /// it. Rune extraction and crafting transfer write back through SaveMagicItem or
    /// RemoveMagicItem. AugmentChoiceDialog keeps the callback from Show until a selection or close
    /// clears it. Several members return fixed results: EffectIsDeprecated gives false, conversion
    /// recipes and potential rolls give empty lists, and the two patch methods do nothing.
    /// </summary>
    public static class AugmentHelper
    {
        public class AugmentRecipe
        {
            public int EffectIndex;
        }

        public static List<MagicItemEffectDefinition> GetAvailableAugments(AugmentRecipe recipe, ItemDrop.ItemData item, MagicItem magicItem)
        {
            var available = MagicItemEffectDefinitions.GetAvailableEffects(item, magicItem, recipe.EffectIndex, false, true, false);
            return available;
        }

        // Replaces the button's Text label by a TextMeshPro label with the same text.
        public static void ConvertLabelToTmp(Button button)
        {
            Text label = button.GetComponentInChildren<Text>(true);
            if (label == null) return;
            GameObject holder = label.gameObject;
            string text = label.text;
            UnityEngine.Object.DestroyImmediate(label);
            holder.AddComponent<TMPro.TextMeshProUGUI>().text = text;
        }
    }

    public static class EnchantHelper
    {
        public static Heightmap.Biome GetBiomeFromUnidentifiedItem(ItemDrop.ItemData item) =>
            Enum.TryParse(item.m_dropPrefab.name.Split('_')[0], out Heightmap.Biome biome) ? biome : Heightmap.Biome.None;
    }

    public static class EnchantCostsHelper
    {
        public static bool EffectIsDeprecated(string effectType) => false;

        public static bool EffectIsDeprecated(MagicItemEffectDefinition effectDef) => EffectIsDeprecated(effectDef.Type);

        public static readonly Dictionary<string, List<ItemAmountConfig>> SacrificeProducts = new();

        public static List<ItemAmountConfig> GetSacrificeProducts(ItemDrop.ItemData item) =>
            SacrificeProducts.TryGetValue(item.m_shared.m_name, out var products) ? products : new();
    }

    public class ItemAmountConfig
    {
        public string Item;
        public int Amount;
    }

    public class IdentifyTypeConfig
    {
    }

    public static class CraftingItemExtensions
    {
        public static bool IsSetRune(this ItemDrop.ItemData item) => item.m_shared.m_name.Contains("setrune");
    }

    public static class TransferMagicalEffects
    {
        public static void TransferMagicToCraftedItem(ItemDrop.ItemData source, ItemDrop.ItemData crafted)
        {
            var magic = source.GetMagicItem();
            if (magic == null)
            {
                return;
            }
            var copy = new MagicItem { Rarity = magic.Rarity, LegendaryID = magic.LegendaryID, SetID = magic.SetID, SocketCount = magic.SocketCount };
            foreach (var effect in magic.Effects)
            {
                copy.Effects.Add(new MagicItemEffect(effect.EffectType, effect.EffectValue));
            }
            foreach (var socket in magic.Sockets)
            {
                copy.Sockets.Add(socket?.Effect == null ? socket : new SocketedEffect(new MagicItemEffect(socket.Effect.EffectType, socket.Effect.EffectValue), socket.SourcePrefab, socket.SourceRarity));
            }
            crafted.SaveMagicItem(copy);
        }
    }

    public static class ItemDrop_Awake_Patch
    {
        public static void InitializeItemData(ItemDrop.ItemData itemData)
        {
        }
    }

    public class AugmentChoiceDialog : MonoBehaviour
    {
        private Action<ItemDrop.ItemData, int, MagicItemEffect> _onComplete;
        private ItemDrop.ItemData _item;
        private int _effectIndex;

        public void Show(ItemDrop.ItemData fromItem, int effectIndex, Action<ItemDrop.ItemData, int, MagicItemEffect> onCompleteCallback)
        {
            _onComplete = onCompleteCallback;
            (_item, _effectIndex) = (fromItem, effectIndex);
            gameObject.SetActive(true);
        }

        // The player picks one of the offered effects: the roll completes and the dialog closes.
        public void OnEffectSelected(MagicItemEffect effect)
        {
            _onComplete?.Invoke(_item, _effectIndex, effect);
            OnClose();
        }

        public void OnClose()
        {
            _onComplete = null;
            gameObject.SetActive(false);
        }
    }
}

namespace EpicLoot.CraftingV2
{
    public enum MaterialConversionType
    {
        Upgrade,
        Junk,
        Shard,
        ShardstoneUpgrade
    }

    public enum SacrificeCategory
    {
        Inventory,
        TableStorage
    }

    public static class EnchantingUIController
    {
        private static readonly SacrificeCategory[] SacrificeCategoryOptions = { SacrificeCategory.Inventory, SacrificeCategory.TableStorage };
        private static readonly Dictionary<string, IdentifyTypeConfig> IdentifyStyles = new();
        private static readonly Dictionary<EnchantingFeature, bool> EnabledUpgrades = new();

        private static List<ItemDrop.ItemData> Items => InventoryManagement.Instance.GetAllItems();

        public static readonly List<ItemDrop.ItemData> TableStorageItems = new();

        // The table offers the player's items and the items stored at the table.
        private static IEnumerable<ItemDrop.ItemData> Offered => Items.Concat(TableStorageItems);

        private static List<InventoryItemListElement> ToList(IEnumerable<ItemDrop.ItemData> items) => items.Select(item => new InventoryItemListElement { Item = item }).ToList();

        private static List<InventoryItemListElement> MagicItems() => ToList(Offered.Where(item => item.IsMagic()));

        private static bool UpgradesActive(EnchantingFeature feature, out bool enabled) => EnabledUpgrades.TryGetValue(feature, out enabled);

        public static void SetItemTooltip(ItemDrop.ItemData item, UITooltip tooltip)
        {
            if (item.IsMagic(out var magicItem))
            {
                SetMagicItem(magicItem, item, tooltip);
            }
        }

        private static void SetMagicItem(MagicItem magicItem, ItemDrop.ItemData item, UITooltip tooltip) =>
            tooltip.Set(item.GetDecoratedName() ?? item.m_shared.m_name, string.Join("\n", magicItem.Effects.Select(effect => MagicItem.GetEffectText(effect, magicItem.Rarity))));

        public static void SetEtchedEffect(MagicItem magicItem, int index) => magicItem.AugmentedEffectIndex = index;

        public static List<ConversionRecipeUnity> GetConversionRecipes(MaterialConversionType mode) => new();

        public static List<InventoryItemListElement> GetSacrificeItems() => ToList(Items.Concat(TableStorageItems).Where(item => EnchantCostsHelper.GetSacrificeProducts(item)?.Count > 0));

        public static List<InventoryItemListElement> GetEnchantableItems() => ToList(Offered.Where(item => EpicLoot.CanBeMagicItem(item) && !item.IsMagic()));

        public static List<InventoryItemListElement> GetAugmentableItems() => MagicItems();

        public static List<InventoryItemListElement> GetDisenchantItems() => ToList(Items.Concat(TableStorageItems).Where(item => item.IsMagic()));

        public static List<InventoryItemListElement> GetRuneModifyableItems() => MagicItems();

        public static List<InventoryItemListElement> GetRuneExtractItems() => MagicItems();

        public static List<InventoryItemListElement> GetRuneSetExtractItems() => ToList(Offered.Where(item => item.IsMagicSetItem()));

        public static List<InventoryItemListElement> GetRuneEtchItems() => MagicItems();

        public static List<InventoryItemListElement> GetRuneSetEtchItems() => MagicItems();

        public static List<InventoryItemListElement> GetApplyableRunesforItem(ItemDrop.ItemData item, string selectedEffect)
        {
            var magicItem = item.GetMagicItem();
            int index = magicItem.Effects.FindIndex(effect => effect.EffectType == selectedEffect);
            var available = MagicItemEffectDefinitions.GetAvailableEffects(item, magicItem, index, false, false, true);
            return ToList(Offered.Where(rune => rune != item && rune.GetMagicItem()?.Effects.Count == 1 && available.Any(definition => definition.Type == rune.GetMagicItem().Effects[0].EffectType)));
        }

        public static List<InventoryItemListElement> GetApplyableSetRunesForItem(ItemDrop.ItemData item) => ToList(Offered.Where(rune => rune != item && rune.IsMagicSetItem()));

        internal static string GetAvailableAugmentEffects(ItemDrop.ItemData item, int augmentindex)
        {
            var recipe = new AugmentHelper.AugmentRecipe { EffectIndex = augmentindex };
            var effects = AugmentHelper.GetAvailableAugments(recipe, item, item.GetMagicItem());
            return string.Join("\n", effects.Select(definition => definition.DisplayText));
        }

        // The effect counts for the rarity, then the available effects heading and the effects the item can roll.
        private static string GetEnchantInfo(ItemDrop.ItemData item, ItemRarity _rarity) =>
            EpicLoot.GetRarityDisplayName(_rarity) + "\n" + string.Join("\n", LootRoller.GetEffectCountsPerRarity(_rarity, true).Select(pair => pair.Key + ": " + (pair.Value * 100).ToString("0.#") + "%"))
            + "\n\n" + global::Localization.instance.Localize("$mod_epicloot_augment_availableeffects") + "\n"
            + string.Join("\n", MagicItemEffectDefinitions.GetAvailableEffects(item, new MagicItem { Rarity = _rarity })
                .Select(definition => "‣ " + definition.DisplayText + " " + MagicItem.GetEffectTextRange(definition, definition.GetValuesForRarity(_rarity))));

        private static ItemDrop.ItemData BuildEnchantedRune(ItemDrop.ItemData selectedItem, int targetEnchant, float powerModifier)
        {
            var magicItem = selectedItem.GetMagicItem();
            var effect = magicItem.Effects[targetEnchant];
            // An etched rune of the item's rarity, holding the one enchantment.
            var rune = new ItemDrop.ItemData();
            rune.m_shared.m_name = "$mod_epicloot_etched_rune " + effect.EffectType;
            rune.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            rune.m_shared.m_ammoType = magicItem.Rarity + "|Runestone";
            rune.SaveMagicItem(new MagicItem { Rarity = magicItem.Rarity, Effects = { new MagicItemEffect(effect.EffectType, effect.EffectValue * powerModifier) } });
            return rune;
        }

        private static void ReduceItemAfterRuneExtract(ItemDrop.ItemData item, int targetEnchant, bool reduceRarity)
        {
            var magicItem = item.GetMagicItem();
            magicItem.RemoveEffectAt(targetEnchant);
            if (reduceRarity && magicItem.Rarity > ItemRarity.Magic)
            {
                magicItem.Rarity--;
            }
            // An item left with no enchantment is no longer magic.
            if (magicItem.Effects.Count == 0)
            {
                item.RemoveMagicItem();
                return;
            }
            item.SaveMagicItem(magicItem);
        }

        internal static MagicItem BuildRuneEtchResult(ItemDrop.ItemData item, ItemDrop.ItemData rune, int effectIndex)
        {
            var magicItem = JsonConvert.DeserializeObject<MagicItem>(JsonConvert.SerializeObject(item.GetMagicItem()));
            var runeEffect = rune.GetMagicItem().Effects[0];
            var etched = new MagicItemEffect(runeEffect.EffectType, runeEffect.EffectValue);
            if (effectIndex >= 0 && effectIndex < magicItem.Effects.Count)
            {
                magicItem.Effects[effectIndex] = etched;
                SetEtchedEffect(magicItem, effectIndex);
            }
            else
            {
                magicItem.Effects.Add(etched);
            }
            return magicItem;
        }

        internal static MagicItem BuildSetEtchResult(ItemDrop.ItemData item, ItemDrop.ItemData setRune)
        {
            var magicItem = JsonConvert.DeserializeObject<MagicItem>(JsonConvert.SerializeObject(item.GetMagicItem()));
            magicItem.SetID = setRune.GetMagicItem()?.SetID;
            return magicItem;
        }

        private static IdentifyTypeConfig SelectLootIdentifyDetails(string filter) => filter != null && IdentifyStyles.TryGetValue(filter, out var config) ? config : null;

        private static List<LootTable> GetLootTablesForIdentifyStyle(IdentifyTypeConfig config, Heightmap.Biome biome) => LootRoller.GetLootTable(config + "_" + biome);

        public static List<InventoryItemListElement> GetPotentialItemRollsByCategory(string filter, List<ItemDrop.ItemData> itemsSelected, out bool hasLoot)
        {
            var config = SelectLootIdentifyDetails(filter);
            var tables = config == null ? new List<LootTable>() : itemsSelected.SelectMany(item => GetLootTablesForIdentifyStyle(config, Heightmap.Biome.Meadows)).ToList();
            hasLoot = tables.Count > 0;
            return new List<InventoryItemListElement>();
        }
    }

    public static class Piece_DropResources_Patch
    {
        public static void Postfix(Piece __instance)
        {
        }
    }
}
