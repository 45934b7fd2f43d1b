// Stand-in for the EpicLoot plug-in: magic effect definitions and their requirements.
using System.Collections.Generic;
using System.Linq;
using global::EpicLoot.Crafting;

namespace EpicLoot
{
    public enum RequirementFailure
    {
        None,
        NoRoll,
        ExcludedRarity,
        BlacklistTags,
        MissingEffect,
        ConflictingEffect
    }

    public class MagicItemEffectRequirements
    {
        public bool NoRoll;
        public List<ItemRarity> AllowedRarities = new();
        public List<ItemRarity> ExcludedRarities = new();
        public List<string> MustHaveEffectTypes = new();
        public List<string> ExclusiveEffectTypes = new();
        public bool ExclusiveSelf = true;
        public List<string> ExternalRequirements = new();
        public bool? ItemUsesHealthOnAttack;

        public static bool EffectsExclude(string effectType, string otherEffectType) =>
            MagicItemEffectDefinitions.TryGet(effectType, out var definition) && definition.Requirements?.ExclusiveEffectTypes.Contains(otherEffectType) == true;

        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, string effectType, bool hasOrRequirement, bool skipDisabledChecks, bool skipArmorCheck, bool isShardstone) =>
            CheckRequirements(itemData, magicItem, out _, out _, effectType, hasOrRequirement, skipDisabledChecks, skipArmorCheck, isShardstone);

        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, out RequirementFailure failure, out string conflict,
            string effectType, bool hasOrRequirement, bool skipDisabledChecks, bool skipArmorCheck, bool isShardstone)
        {
            failure = RequirementFailure.None;
            conflict = null;
            if (NoRoll && !skipDisabledChecks && !isShardstone)
            {
                failure = RequirementFailure.NoRoll;
                return false;
            }
            if ((AllowedRarities.Count > 0 && !AllowedRarities.Contains(magicItem.Rarity)) || ExcludedRarities.Contains(magicItem.Rarity))
            {
                failure = RequirementFailure.ExcludedRarity;
                return false;
            }
            foreach (var type in MustHaveEffectTypes)
            {
                if (!magicItem.HasEffect(type, true, false))
                {
                    failure = RequirementFailure.MissingEffect;
                    conflict = type;
                    return false;
                }
            }
            conflict = magicItem.GetEffects().Select(effect => effect.EffectType).FirstOrDefault(type => type != effectType && EffectsExclude(effectType, type));
            if (conflict != null)
            {
                failure = RequirementFailure.ConflictingEffect;
                return false;
            }
            return skipArmorCheck || CheckItemTypeRequirements(itemData, magicItem);
        }

        /// <summary>
        /// Only the health-on-attack condition is tested in this stub; EpicLoot's requirements also
        /// cover allowed and excluded item types, skills and other item conditions, which it checks
        /// at this point.
        /// </summary>
        public bool CheckItemTypeRequirements(ItemDrop.ItemData itemData, MagicItem magicItem)
        {
            return ItemUsesHealthOnAttack != true || itemData.HasMagicEffect(MagicEffectType.Bloodlust, false);
        }
    }

    public class GuaranteedMagicEffect
    {
        public string Type;
        public MagicItemEffectDefinition.ValueDef Values;
        public MagicItemEffectDefinition.ValuesPerRarityDef ValuesPerRarity;
    }

    public class MagicItemEffectDefinition
    {
        public class ValueDef
        {
            public float MinValue;
            public float MaxValue;
            public float Increment;
        }

        public class ValuesPerRarityDef
        {
            public ValueDef Magic;
            public ValueDef Rare;
            public ValueDef Epic;
            public ValueDef Legendary;
            public ValueDef Mythic;
            public ValueDef Ancient;
        }

        public string Type;
        public string DisplayText;
        public string Description;
        public float SelectionWeight = 1;
        public bool CanBeAugmented = true;
        public bool CanBeRunified = true;
        public MagicItemEffectRequirements Requirements = new();
        public ValuesPerRarityDef ValuesPerRarity;
        public Dictionary<string, float> Config;

        public ValueDef GetValuesForRarity(ItemRarity rarity) => ValuesPerRarity == null ? null : rarity switch
        {
            ItemRarity.Magic => ValuesPerRarity.Magic,
            ItemRarity.Rare => ValuesPerRarity.Rare,
            ItemRarity.Epic => ValuesPerRarity.Epic,
            ItemRarity.Legendary => ValuesPerRarity.Legendary,
            ItemRarity.Mythic => ValuesPerRarity.Mythic,
            _ => ValuesPerRarity.Ancient
        };

        public string GetConfigLabel(string key) => key;

        // An effect already on the item is refused when it may be taken only once.
        public bool CheckRequirements(ItemDrop.ItemData itemData, MagicItem magicItem, bool lootRoll, bool augmentRoll, bool runeRoll) =>
            (!augmentRoll || CanBeAugmented) && (!runeRoll || CanBeRunified) && (Requirements == null
            || (!Requirements.ExclusiveSelf || magicItem.Effects.All(effect => effect.EffectType != Type))
            && Requirements.CheckRequirements(itemData, magicItem, Type, false, !lootRoll, false, false));
    }

    public static class MagicItemEffectDefinitions
    {
        public static readonly Dictionary<string, MagicItemEffectDefinition> AllDefinitions = new();

        public static void Initialize(List<MagicItemEffectDefinition> definitions)
        {
            AllDefinitions.Clear();
            foreach (var definition in definitions) AllDefinitions[definition.Type] = definition;
        }

        public static MagicItemEffectDefinition Get(string type) => AllDefinitions.TryGetValue(type, out var definition) ? definition : null;

        public static bool TryGet(string type, out MagicItemEffectDefinition definition) => AllDefinitions.TryGetValue(type ?? "", out definition);

        public static Dictionary<string, float> GetEffectConfig(string type) => Get(type)?.Config;

        public static bool IsValuelessEffect(string type) => Get(type)?.ValuesPerRarity == null;

        public static MagicItemEffectDefinition.ValueDef GetRollRange(MagicItem magicItem, string type) => Get(type)?.GetValuesForRarity(magicItem.Rarity);

        public static List<MagicItemEffectDefinition> GetAvailableEffects(ItemDrop.ItemData itemData, MagicItem magicItem, int ignoreEffectIndex = -1,
            bool checklootroll = true, bool checkaugment = false, bool checkruneroll = false)
        {
            var ignored = ignoreEffectIndex >= 0 && ignoreEffectIndex < magicItem.Effects.Count ? magicItem.Effects[ignoreEffectIndex] : null;
            if (ignored != null) magicItem.Effects.RemoveAt(ignoreEffectIndex);
            try
            {
                return AllDefinitions.Values.Where(definition => definition.CheckRequirements(itemData, magicItem, checklootroll, checkaugment, checkruneroll)).ToList();
            }
            finally
            {
                if (ignored != null) magicItem.Effects.Insert(ignoreEffectIndex, ignored);
            }
        }
    }

    public static class MagicEffectRarity
    {
        public static int GetTier(MagicItemEffectDefinition effectDef) => 0;

        public static int GetBestTier(MagicItem magicItem) =>
            magicItem == null ? 0 : magicItem.Effects.Select(effect => GetTier(MagicItemEffectDefinitions.Get(effect.EffectType))).DefaultIfEmpty().Max();

        public static string Decorate(int tier, string text, bool prefix) => tier > 0 ? new string('*', tier) + " " + text : text;

        public static string Decorate(MagicItemEffectDefinition effectDef, string text, bool prefix) => Decorate(GetTier(effectDef), text, prefix);

        public static string Decorate(string effectType, string text, bool prefix) => Decorate(MagicItemEffectDefinitions.Get(effectType), text, prefix);
    }
}
