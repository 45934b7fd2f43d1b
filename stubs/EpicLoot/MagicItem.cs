// Stand-in for the EpicLoot plug-in: magic items, their effects and the item extensions.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using global::EpicLoot.LegendarySystem;
using global::EpicLoot.ShardStones;
using Newtonsoft.Json;

namespace EpicLoot
{
    public enum ItemRarity
    {
        Magic,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Ancient
    }

    public class MagicItemEffect
    {
        public float EffectValue;

        public string EffectType { get; set; }

        public MagicItemEffect()
        {
        }

        public MagicItemEffect(string type, float value = 1)
        {
            EffectType = type;
            EffectValue = value;
        }
    }

    public class SocketedEffect
    {
        public MagicItemEffect Effect;
        public string SourcePrefab;
        public ItemRarity SourceRarity;
        public ShardType ShardType;
        public float StackMultiplier = 1;

        public SocketedEffect()
        {
        }

        public SocketedEffect(MagicItemEffect effect, string sourcePrefab, ItemRarity sourceRarity)
        {
            Effect = effect;
            SourcePrefab = sourcePrefab;
            SourceRarity = sourceRarity;
        }
    }

    public class MagicItem
    {
        private static readonly Dictionary<string, Func<float, object[]>> DisplayValueProviders = new();

        public static bool ShowEffectDetails;

        public ItemRarity Rarity;
        public List<MagicItemEffect> Effects = new();
        public List<SocketedEffect> Sockets = new();
        public int SocketCount;
        public string TypeNameOverride;
        public string DisplayName;
        public string LegendaryID;
        public string SetID;
        public bool IsUnidentified;
        public int AugmentedEffectIndex = -1;
        public List<int> AugmentedEffectIndices = new();
        public List<int> TemperedEffectIndices = new();

        public static void RegisterDisplayValues(string effectType, Func<float, object[]> provider) => DisplayValueProviders[effectType] = provider;

        public List<MagicItemEffect> GetEffects(string effectType = null, bool includeSocketed = true)
        {
            var effects = includeSocketed ? Effects.Concat(GetSocketedEffects()) : Effects;
            return effects.Where(effect => effectType == null || effect.EffectType == effectType).ToList();
        }

        public List<MagicItemEffect> GetSocketedEffects() => Sockets.Select((socket, index) => GetSocketEffect(index)).Where(effect => effect != null).ToList();

        public MagicItemEffect GetSocketEffect(int index) => index >= 0 && index < Sockets.Count ? Sockets[index]?.Effect : null;

        public bool HasEffect(string effectType, bool includeSocketed = true, bool rolledOnly = false)
        {
            return Effects.Any(effect => effect.EffectType == effectType) || (includeSocketed && !rolledOnly && GetSocketedEffects().Any(effect => effect.EffectType == effectType));
        }

        public void RemoveEffectAt(int index) => Effects.RemoveAt(index);

        public float GetTotalEffectValue(string effectType, float scale = 1, bool includeSocketed = true) =>
            GetEffects(effectType, includeSocketed).Sum(effect => effect.EffectValue) * scale;

        public int GetBestTier() => MagicEffectRarity.GetBestTier(this);

        public string GetColorString() => EpicLoot.GetRarityColor(Rarity);

        private static object[] GetDisplayArgs(string effectType, float value) =>
            DisplayValueProviders.TryGetValue(effectType, out var provider) ? provider(value) : new object[] { value };

        private static object[] GetGenericArgs(string effectType, string valueToken) => new object[] { valueToken };

        public static object[] GetRangeArgs(string effectType, MagicItemEffectDefinition.ValueDef values) =>
            values == null ? null : GetDisplayArgs(effectType, values.MinValue).Concat(GetDisplayArgs(effectType, values.MaxValue)).ToArray();

        public static string FormatDisplayText(string displayText, object[] args) => string.Format(displayText ?? "", args);

        public static string GetEffectText(MagicItemEffectDefinition effectDef, float value) =>
            FormatDisplayText(effectDef.DisplayText, GetDisplayArgs(effectDef.Type, value));

        public static string GetEffectText(MagicItemEffect effect, ItemRarity rarity, bool showRange = false, string legendaryID = null) =>
            GetEffectText(effect, rarity, showRange, legendaryID, null);

        public static string GetEffectText(MagicItemEffect effect, ItemRarity rarity, bool showRange, string legendaryID, MagicItemEffectDefinition.ValueDef valuesOverride)
        {
            var definition = MagicItemEffectDefinitions.Get(effect.EffectType);
            var text = GetEffectText(definition, effect.EffectValue);
            var values = valuesOverride ?? definition.GetValuesForRarity(rarity);
            return showRange && values != null ? text + " " + GetEffectTextRange(definition, values) : text;
        }

        public static string GetEffectTextRange(MagicItemEffectDefinition effectDef, MagicItemEffectDefinition.ValueDef values) =>
            values == null ? "" : FormatDisplayText("[{0}-{1}]", new object[] { values.MinValue, values.MaxValue });

        public static string GetEffectTextGeneric(MagicItemEffectDefinition effectDef, string valueToken) =>
            FormatDisplayText(effectDef.DisplayText, GetGenericArgs(effectDef.Type, valueToken));

        public static string GetEffectDescription(MagicItemEffectDefinition effectDef, float value) =>
            FormatDisplayText(effectDef.Description, GetDisplayArgs(effectDef.Type, value));

        public static string GetEffectDescriptionGeneric(MagicItemEffectDefinition effectDef, string valueToken) =>
            FormatDisplayText(effectDef.Description, GetGenericArgs(effectDef.Type, valueToken));

        public static string GetEffectDetailBlock(MagicItemEffect effect, ItemRarity rarity, string legendaryID, MagicItemEffectDefinition.ValueDef valuesOverride, string indent)
        {
            if (!ShowEffectDetails || !MagicItemEffectDefinitions.TryGet(effect.EffectType, out var definition)) return "";
            return indent + GetEffectDescription(definition, effect.EffectValue) + "\n";
        }
    }

    // The item's magic data, serialized into the item's custom data under TypeID; copies of the item carry it.
    public class MagicItemComponent
    {
        public const string TypeID = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";
        private static readonly ConditionalWeakTable<ItemDrop.ItemData, MagicItemComponent> Components = new();

        public ItemDrop.ItemData Item;
        public MagicItem MagicItem;
        public string Value;

        public MagicItemComponent(ItemDrop.ItemData item) => Item = item;

        internal static MagicItemComponent For(ItemDrop.ItemData item) => Components.GetValue(item, data =>
        {
            var component = new MagicItemComponent(data);
            component.Load();
            return component;
        });

        internal void Load() => Parse(Value = Item.m_customData.TryGetValue(TypeID, out var value) ? value : null);

        public void SetMagicItem(MagicItem magicItem)
        {
            MagicItem = magicItem;
            Value = magicItem == null ? null : Serialize();
            if (Value == null)
            {
                Item.m_customData.Remove(TypeID);
            }
            else
            {
                Item.m_customData[TypeID] = Value;
            }
        }

        public string Serialize() => JsonConvert.SerializeObject(MagicItem, Formatting.None);

        public MagicItem Parse(string value) => MagicItem = string.IsNullOrEmpty(value) ? null : JsonConvert.DeserializeObject<MagicItem>(value);

        public static MagicItem VanillaMagicFor(string itemName) => null;
    }

    public static class ItemDataExtensions
    {
        public static MagicItem GetMagicItem(this ItemDrop.ItemData itemData) => itemData == null ? null : MagicItemComponent.For(itemData).MagicItem;

        public static void SaveMagicItem(this ItemDrop.ItemData itemData, MagicItem magicItem) => MagicItemComponent.For(itemData).SetMagicItem(magicItem);

        public static void RemoveMagicItem(this ItemDrop.ItemData itemData) => MagicItemComponent.For(itemData).SetMagicItem(null);

        public static void InitializeCustomData(this ItemDrop.ItemData itemData) => MagicItemComponent.For(itemData).Load();

        public static bool IsMagic(this ItemDrop.ItemData itemData) => itemData.GetMagicItem() != null;

        public static bool IsMagic(this ItemDrop.ItemData itemData, out MagicItem magicItem)
        {
            magicItem = itemData.GetMagicItem();
            return magicItem != null;
        }

        public static bool IsUnidentified(this ItemDrop.ItemData itemData) => itemData.GetMagicItem()?.IsUnidentified == true;

        public static ItemRarity GetRarity(this ItemDrop.ItemData itemData) => itemData.GetMagicItem()?.Rarity ?? ItemRarity.Magic;

        public static bool HasMagicEffect(this ItemDrop.ItemData itemData, string effectType, bool includeSocketed = true) =>
            itemData.GetMagicItem()?.HasEffect(effectType, includeSocketed) == true;

        public static string GetDisplayName(this ItemDrop.ItemData itemData) => itemData.GetMagicItem()?.DisplayName;

        public static string GetDecoratedName(this ItemDrop.ItemData itemData) => itemData.GetDisplayName();

        public static string GetDescription(this ItemDrop.ItemData itemData) => "";

        public static bool IsSetItem(this ItemDrop.ItemData itemData) => itemData.IsMagicSetItem() || itemData.IsMundaneSetItem();

        public static bool IsMagicSetItem(this ItemDrop.ItemData itemData) => !string.IsNullOrEmpty(itemData.GetMagicItem()?.SetID);

        public static bool IsMundaneSetItem(this ItemDrop.ItemData itemData) => !string.IsNullOrEmpty(itemData.m_shared.m_setName);

        public static LegendarySetInfo GetLegendarySetInfo(this ItemDrop.ItemData itemData) =>
            UniqueLegendaryHelper.TryGetLegendarySetInfo(itemData.GetMagicItem()?.SetID, out var info) ? info : null;

        public static string GetSetTooltip(this ItemDrop.ItemData itemData, string setID, int setCount, bool isMagic)
        {
            var text = "";
            if (UniqueLegendaryHelper.TryGetLegendarySetInfo(setID, out var info))
            {
                foreach (var bonus in info.SetBonuses)
                {
                    text += MagicItem.GetEffectText(MagicItemEffectDefinitions.Get(bonus.Effect.Type), bonus.Effect.Values?.MinValue ?? 0) + "\n";
                }
            }
            return text;
        }

        public static bool IsShardStone(this ItemDrop.ItemData itemData) => Shards.IsShard(itemData);

        public static bool IsShardSlotChisel(this ItemDrop.ItemData itemData) => ShardSlotChisel.IsChisel(itemData);

        public static ItemRarity GetShardSlotChiselRarity(this ItemDrop.ItemData itemData) => itemData.GetRarity();

        public static Player GetPlayerWithEquippedItem(this ItemDrop.ItemData itemData) => Player.m_localPlayer;
    }

    public static class PlayerExtensions
    {
        public static List<ItemDrop.ItemData> GetMagicEquipment(this Player player) => player.m_inventory?.GetAllItems().Where(item => item.m_equipped && item.IsMagic()).ToList() ?? new();

        public static List<MagicItemEffect> GetAllActiveMagicEffects(this Player player, string effectType = null) =>
            player.GetMagicEquipment().SelectMany(item => item.GetMagicItem().GetEffects(effectType)).ToList();

        public static float GetTotalActiveMagicEffectValue(this Player player, string effectType, float scale = 1, ItemDrop.ItemData ignoreThisItem = null)
        {
            if (EquipmentEffectCache.TryGetValue(player, effectType, out float? cached) && cached.HasValue) return cached.Value * scale;
            float total = player.GetMagicEquipment().Where(item => item != ignoreThisItem).SelectMany(item => item.GetMagicItem().GetEffects(effectType)).Sum(effect => effect.EffectValue);
            EquipmentEffectCache.Store(player, effectType, total);
            return total * scale;
        }

        public static bool HasActiveMagicEffect(this Player player, string effectType, ItemDrop.ItemData ignoreThisItem = null) =>
            player.GetTotalActiveMagicEffectValue(effectType, 1, ignoreThisItem) > 0;

        public static bool HasActiveMagicEffect(this Player player, string effectType, out float effectValue, float scale = 1, ItemDrop.ItemData ignoreThisItem = null)
        {
            effectValue = player.GetTotalActiveMagicEffectValue(effectType, scale, ignoreThisItem);
            return effectValue > 0;
        }
    }

    public static class MagicItemNames
    {
        public static string TranslateAndCapitalize(string baseName) => baseName;

        public static string GetNameForItem(ItemDrop.ItemData item, MagicItem magicItem)
        {
            var baseName = TranslateAndCapitalize(item.m_shared.m_name);
            switch (magicItem.Rarity)
            {
                case ItemRarity.Magic:
                    return string.Format(global::Localization.instance.Localize("$mod_epicloot_basicmagicnameformat"), baseName);
                case ItemRarity.Rare:
                    return string.Format(global::Localization.instance.Localize("$mod_epicloot_fullnameformat"), GetPrefix(magicItem), baseName, GetSuffix(magicItem));
                case ItemRarity.Epic:
                    return BuildEpicName(magicItem, baseName);
                case ItemRarity.Legendary:
                    return GetLegendaryName(magicItem, baseName);
                default:
                    return GetTopTierName(magicItem, baseName);
            }
        }

        public static string GetPrefix(MagicItem magicItem) =>
            magicItem.Effects.Count == 0 ? "" : global::Localization.instance.Localize($"$mod_epicloot_me_{magicItem.Effects[0].EffectType.ToLowerInvariant()}_prefix1");

        public static string GetSuffix(MagicItem magicItem) =>
            magicItem.Effects.Count < 2 ? "" : global::Localization.instance.Localize($"$mod_epicloot_me_{magicItem.Effects[1].EffectType.ToLowerInvariant()}_suffix1");

        public static string BuildEpicName(MagicItem magicItem, string baseName) =>
            string.Format(global::Localization.instance.Localize("$mod_epicloot_epicnameformat"), GetPrefix(magicItem), baseName, GetSuffix(magicItem));

        public static string GetLegendaryName(MagicItem magicItem, string baseName) =>
            string.Format(global::Localization.instance.Localize("$mod_epicloot_basiclegendarynameformat"), baseName);

        public static string GetTopTierName(MagicItem magicItem, string baseName) =>
            string.Format(global::Localization.instance.Localize(magicItem.Rarity == ItemRarity.Mythic ? "$mod_epicloot_basicmythicnameformat" : "$mod_epicloot_basicancientnameformat"), baseName);
    }

    public static class EquipmentEffectCache
    {
        private static readonly ConditionalWeakTable<Player, Dictionary<string, float?>> Values = new();

        public static bool TryGetValue(Player player, string effect, out float? value)
        {
            value = null;
            return Values.TryGetValue(player, out var values) && values.TryGetValue(effect, out value);
        }

        public static void Store(Player player, string effect, float? value) => Values.GetOrCreateValue(player)[effect] = value;

        public static void Reset(Player player) => Values.Remove(player);

        public static void ResetAll() => Values.Clear();
    }

    public static class MagicEffectType
    {
        public const string AddAxesSkill = nameof(AddAxesSkill);
        public const string AddBlockingSkill = nameof(AddBlockingSkill);
        public const string AddBloodMagicSkill = nameof(AddBloodMagicSkill);
        public const string AddBluntDamage = nameof(AddBluntDamage);
        public const string AddBluntResistancePercentage = nameof(AddBluntResistancePercentage);
        public const string AddBowsSkill = nameof(AddBowsSkill);
        public const string AddCarryWeight = nameof(AddCarryWeight);
        public const string AddChoppingResistancePercentage = nameof(AddChoppingResistancePercentage);
        public const string AddClubsSkill = nameof(AddClubsSkill);
        public const string AddCrafterSkills = nameof(AddCrafterSkills);
        public const string AddCrossbowsSkill = nameof(AddCrossbowsSkill);
        public const string AddElementalMagicSkill = nameof(AddElementalMagicSkill);
        public const string AddElementalResistancePercentage = nameof(AddElementalResistancePercentage);
        public const string AddFireDamage = nameof(AddFireDamage);
        public const string AddFireResistancePercentage = nameof(AddFireResistancePercentage);
        public const string AddFishingSkill = nameof(AddFishingSkill);
        public const string AddFrostDamage = nameof(AddFrostDamage);
        public const string AddFrostResistancePercentage = nameof(AddFrostResistancePercentage);
        public const string AddHealthRegen = nameof(AddHealthRegen);
        public const string AddKnivesSkill = nameof(AddKnivesSkill);
        public const string AddLightningDamage = nameof(AddLightningDamage);
        public const string AddLightningResistancePercentage = nameof(AddLightningResistancePercentage);
        public const string AddMovementSkills = nameof(AddMovementSkills);
        public const string AddPhysicalResistancePercentage = nameof(AddPhysicalResistancePercentage);
        public const string AddPickaxesSkill = nameof(AddPickaxesSkill);
        public const string AddPiercingDamage = nameof(AddPiercingDamage);
        public const string AddPiercingResistancePercentage = nameof(AddPiercingResistancePercentage);
        public const string AddPoisonDamage = nameof(AddPoisonDamage);
        public const string AddPoisonResistancePercentage = nameof(AddPoisonResistancePercentage);
        public const string AddPolearmsSkill = nameof(AddPolearmsSkill);
        public const string AddSlashingDamage = nameof(AddSlashingDamage);
        public const string AddSlashingResistancePercentage = nameof(AddSlashingResistancePercentage);
        public const string AddSpearsSkill = nameof(AddSpearsSkill);
        public const string AddSpiritDamage = nameof(AddSpiritDamage);
        public const string AddSpiritResistancePercentage = nameof(AddSpiritResistancePercentage);
        public const string AddSwordsSkill = nameof(AddSwordsSkill);
        public const string AddUnarmedSkill = nameof(AddUnarmedSkill);
        public const string AdrenalineCharge = nameof(AdrenalineCharge);
        public const string AdrenalineFrostWave = nameof(AdrenalineFrostWave);
        public const string AdrenalineIncreasesHealthRegen = nameof(AdrenalineIncreasesHealthRegen);
        public const string AmmoConservation = nameof(AmmoConservation);
        public const string AnchoredBlock = nameof(AnchoredBlock);
        public const string Andvaranaut = nameof(Andvaranaut);
        public const string Apportation = nameof(Apportation);
        public const string ArmorFromMovementPenalty = nameof(ArmorFromMovementPenalty);
        public const string Artillery = nameof(Artillery);
        public const string AutoMead = nameof(AutoMead);
        public const string AvoidDamageTaken = nameof(AvoidDamageTaken);
        public const string AvoidDamageTakenLowHealth = nameof(AvoidDamageTakenLowHealth);
        public const string BatteringRam = nameof(BatteringRam);
        public const string BlockAsDodgeAsBlock = nameof(BlockAsDodgeAsBlock);
        public const string BlockAsWoodCuttingAndPickaxes = nameof(BlockAsWoodCuttingAndPickaxes);
        public const string BloodBaseBlock = nameof(BloodBaseBlock);
        public const string BloodDrinker = nameof(BloodDrinker);
        public const string BloodMagicLevelIncreasesHealthRegen = nameof(BloodMagicLevelIncreasesHealthRegen);
        public const string BloodStaggerBlock = nameof(BloodStaggerBlock);
        public const string Bloodlust = nameof(Bloodlust);
        public const string Bloodrage = nameof(Bloodrage);
        public const string BountifulHarvest = nameof(BountifulHarvest);
        public const string BulkUp = nameof(BulkUp);
        public const string Bulwark = nameof(Bulwark);
        public const string BurdenedBlock = nameof(BurdenedBlock);
        public const string BurningAdrenaline = nameof(BurningAdrenaline);
        public const string BurningSpeed = nameof(BurningSpeed);
        public const string CarryWeightForMovementPenalty = nameof(CarryWeightForMovementPenalty);
        public const string ChainLightning = nameof(ChainLightning);
        public const string ChanceDoubleDamage = nameof(ChanceDoubleDamage);
        public const string ChanceToCritOnHit = nameof(ChanceToCritOnHit);
        public const string CloseQuarter = nameof(CloseQuarter);
        public const string CoilingVenom = nameof(CoilingVenom);
        public const string CoinHoarder = nameof(CoinHoarder);
        public const string Coinplated = nameof(Coinplated);
        public const string Comfortable = nameof(Comfortable);
        public const string Conduit = nameof(Conduit);
        public const string ConjuredArrows = nameof(ConjuredArrows);
        public const string ConsumeEitrFirstForBloodCosts = nameof(ConsumeEitrFirstForBloodCosts);
        public const string ConvertEitrCostToStaminaCost = nameof(ConvertEitrCostToStaminaCost);
        public const string ConvertPhysicalDamageToLightning = nameof(ConvertPhysicalDamageToLightning);
        public const string CorpseRot = nameof(CorpseRot);
        public const string DamageBonusFromPlayerWeight = nameof(DamageBonusFromPlayerWeight);
        public const string DamageIncreaseFromMovementPenalty = nameof(DamageIncreaseFromMovementPenalty);
        public const string DamageReductionAtNight = nameof(DamageReductionAtNight);
        public const string DamageTakenGivesAdrenaline = nameof(DamageTakenGivesAdrenaline);
        public const string DartingThoughts = nameof(DartingThoughts);
        public const string DayArmor = nameof(DayArmor);
        public const string DayBlocker = nameof(DayBlocker);
        public const string DayDiscovery = nameof(DayDiscovery);
        public const string DayHealthRegen = nameof(DayHealthRegen);
        public const string DaySailingSpeed = nameof(DaySailingSpeed);
        public const string DayStaminaRegen = nameof(DayStaminaRegen);
        public const string DecreaseDodgeCost = nameof(DecreaseDodgeCost);
        public const string DecreaseForsakenCooldown = nameof(DecreaseForsakenCooldown);
        public const string DecreaseMeadCooldown = nameof(DecreaseMeadCooldown);
        public const string DeepWell = nameof(DeepWell);
        public const string DodgeBuff = nameof(DodgeBuff);
        public const string DoubleJump = nameof(DoubleJump);
        public const string DoubleMagicShot = nameof(DoubleMagicShot);
        public const string Duelist = nameof(Duelist);
        public const string DvergerCirclet = nameof(DvergerCirclet);
        public const string EitrGainOnBlock = nameof(EitrGainOnBlock);
        public const string EitrImbueAttack = nameof(EitrImbueAttack);
        public const string EitrLeech = nameof(EitrLeech);
        public const string EitrShield = nameof(EitrShield);
        public const string EitrUseGivesAdrenaline = nameof(EitrUseGivesAdrenaline);
        public const string EitrWeave = nameof(EitrWeave);
        public const string ElementalArchery = nameof(ElementalArchery);
        public const string ElementalWarding = nameof(ElementalWarding);
        public const string EnergeticEitr = nameof(EnergeticEitr);
        public const string Everflow = nameof(Everflow);
        public const string EveryXPointsOfEitrIncreasesStamina = nameof(EveryXPointsOfEitrIncreasesStamina);
        public const string Executioner = nameof(Executioner);
        public const string ExplosiveArrows = nameof(ExplosiveArrows);
        public const string FeatherFall = nameof(FeatherFall);
        public const string ForestsAid = nameof(ForestsAid);
        public const string FreeBuild = nameof(FreeBuild);
        public const string FrostDamageAOE = nameof(FrostDamageAOE);
        public const string GainAdrenalineFromHarvesting = nameof(GainAdrenalineFromHarvesting);
        public const string GainAdrenalineWhenApplyingPoison = nameof(GainAdrenalineWhenApplyingPoison);
        public const string GainAdrenalineWhenSacrificingHealth = nameof(GainAdrenalineWhenSacrificingHealth);
        public const string GainEitrWhenSacrificingHealth = nameof(GainEitrWhenSacrificingHealth);
        public const string GainMaxCarryWeightFromRested = nameof(GainMaxCarryWeightFromRested);
        public const string GainMaxStaminaBasedOnPlayerMaxHealth = nameof(GainMaxStaminaBasedOnPlayerMaxHealth);
        public const string Glowing = nameof(Glowing);
        public const string GreenThumb = nameof(GreenThumb);
        public const string HeadHunter = nameof(HeadHunter);
        public const string HealthGainPerXDamageDone = nameof(HealthGainPerXDamageDone);
        public const string HealthOnEitrUse = nameof(HealthOnEitrUse);
        public const string HeartyEitr = nameof(HeartyEitr);
        public const string HelsHarvest = nameof(HelsHarvest);
        public const string Hexen = nameof(Hexen);
        public const string IcyRetribution = nameof(IcyRetribution);
        public const string IcyWeight = nameof(IcyWeight);
        public const string Immovable = nameof(Immovable);
        public const string IncreaseAllPoisonDamageDone = nameof(IncreaseAllPoisonDamageDone);
        public const string IncreaseDamageDuringDaytime = nameof(IncreaseDamageDuringDaytime);
        public const string IncreaseDamageDuringNighttime = nameof(IncreaseDamageDuringNighttime);
        public const string IncreaseEitr = nameof(IncreaseEitr);
        public const string IncreaseHarvestDamage = nameof(IncreaseHarvestDamage);
        public const string IncreaseHarvestXPGain = nameof(IncreaseHarvestXPGain);
        public const string IncreaseHealth = nameof(IncreaseHealth);
        public const string IncreaseHeatResistance = nameof(IncreaseHeatResistance);
        public const string IncreaseMeleeSkills = nameof(IncreaseMeleeSkills);
        public const string IncreaseMiningDrop = nameof(IncreaseMiningDrop);
        public const string IncreaseRangedSkills = nameof(IncreaseRangedSkills);
        public const string IncreaseStamina = nameof(IncreaseStamina);
        public const string IncreaseTreeDrop = nameof(IncreaseTreeDrop);
        public const string IncreaseXPGainFromMovementPenalty = nameof(IncreaseXPGainFromMovementPenalty);
        public const string Indestructible = nameof(Indestructible);
        public const string Inspiration = nameof(Inspiration);
        public const string InstantMead = nameof(InstantMead);
        public const string KillsReduceNextBloodCost = nameof(KillsReduceNextBloodCost);
        public const string Kindling = nameof(Kindling);
        public const string KineticQuake = nameof(KineticQuake);
        public const string LifeAfterKill = nameof(LifeAfterKill);
        public const string LifeGainOnBlock = nameof(LifeGainOnBlock);
        public const string LifeGainOnHit = nameof(LifeGainOnHit);
        public const string LifeSteal = nameof(LifeSteal);
        public const string LifeStealLowHealth = nameof(LifeStealLowHealth);
        public const string Luck = nameof(Luck);
        public const string LuckWhileFishing = nameof(LuckWhileFishing);
        public const string LuckyBlock = nameof(LuckyBlock);
        public const string LuckyCraft = nameof(LuckyCraft);
        public const string LuckyLoot = nameof(LuckyLoot);
        public const string Megingjord = nameof(Megingjord);
        public const string Mercenary = nameof(Mercenary);
        public const string MeteorSummoner = nameof(MeteorSummoner);
        public const string ModifyArmor = nameof(ModifyArmor);
        public const string ModifyArmorLowHealth = nameof(ModifyArmorLowHealth);
        public const string ModifyAttackEitrUse = nameof(ModifyAttackEitrUse);
        public const string ModifyAttackHealthUse = nameof(ModifyAttackHealthUse);
        public const string ModifyAttackSpeed = nameof(ModifyAttackSpeed);
        public const string ModifyAttackSpeedLowHealth = nameof(ModifyAttackSpeedLowHealth);
        public const string ModifyAttackStaminaUse = nameof(ModifyAttackStaminaUse);
        public const string ModifyBackstab = nameof(ModifyBackstab);
        public const string ModifyBlockForce = nameof(ModifyBlockForce);
        public const string ModifyBlockPower = nameof(ModifyBlockPower);
        public const string ModifyBlockPowerLowHealth = nameof(ModifyBlockPowerLowHealth);
        public const string ModifyBlockStaminaUse = nameof(ModifyBlockStaminaUse);
        public const string ModifyBuildDistance = nameof(ModifyBuildDistance);
        public const string ModifyDamage = nameof(ModifyDamage);
        public const string ModifyDamageLowHealth = nameof(ModifyDamageLowHealth);
        public const string ModifyDiscoveryRadius = nameof(ModifyDiscoveryRadius);
        public const string ModifyDodgeStaminaUse = nameof(ModifyDodgeStaminaUse);
        public const string ModifyDrawStaminaUse = nameof(ModifyDrawStaminaUse);
        public const string ModifyDurability = nameof(ModifyDurability);
        public const string ModifyEitrRegen = nameof(ModifyEitrRegen);
        public const string ModifyEitrRegenLowHealth = nameof(ModifyEitrRegenLowHealth);
        public const string ModifyElementalDamage = nameof(ModifyElementalDamage);
        public const string ModifyFireRate = nameof(ModifyFireRate);
        public const string ModifyHealthRegen = nameof(ModifyHealthRegen);
        public const string ModifyHealthRegenLowHealth = nameof(ModifyHealthRegenLowHealth);
        public const string ModifyJumpStaminaUse = nameof(ModifyJumpStaminaUse);
        public const string ModifyLowHealth = nameof(ModifyLowHealth);
        public const string ModifyMagicFireRate = nameof(ModifyMagicFireRate);
        public const string ModifyMovementSpeed = nameof(ModifyMovementSpeed);
        public const string ModifyMovementSpeedLowHealth = nameof(ModifyMovementSpeedLowHealth);
        public const string ModifyNoise = nameof(ModifyNoise);
        public const string ModifyParry = nameof(ModifyParry);
        public const string ModifyParryLowHealth = nameof(ModifyParryLowHealth);
        public const string ModifyParryWindow = nameof(ModifyParryWindow);
        public const string ModifyPhysicalDamage = nameof(ModifyPhysicalDamage);
        public const string ModifyPickupRange = nameof(ModifyPickupRange);
        public const string ModifyProjectileSpeed = nameof(ModifyProjectileSpeed);
        public const string ModifySprintStaminaUse = nameof(ModifySprintStaminaUse);
        public const string ModifyStaggerDamage = nameof(ModifyStaggerDamage);
        public const string ModifyStaggerDuration = nameof(ModifyStaggerDuration);
        public const string ModifyStaminaRegen = nameof(ModifyStaminaRegen);
        public const string ModifyStaminaRegenLowHealth = nameof(ModifyStaminaRegenLowHealth);
        public const string ModifySummonDamage = nameof(ModifySummonDamage);
        public const string ModifySummonHealth = nameof(ModifySummonHealth);
        public const string ModifyWispRange = nameof(ModifyWispRange);
        public const string NecroticFire = nameof(NecroticFire);
        public const string NightBlocker = nameof(NightBlocker);
        public const string NightCarryWeight = nameof(NightCarryWeight);
        public const string NightStaminaRegenIncrease = nameof(NightStaminaRegenIncrease);
        public const string OffSetAttack = nameof(OffSetAttack);
        public const string Opportunist = nameof(Opportunist);
        public const string Paralyze = nameof(Paralyze);
        public const string PercentEitr = nameof(PercentEitr);
        public const string PercentHealth = nameof(PercentHealth);
        public const string PercentStamina = nameof(PercentStamina);
        public const string PerfectDodge = nameof(PerfectDodge);
        public const string PerfectDodgeGivesEitr = nameof(PerfectDodgeGivesEitr);
        public const string PerfectDodgeGivesHealth = nameof(PerfectDodgeGivesHealth);
        public const string PerfectDodgeGivesSpeed = nameof(PerfectDodgeGivesSpeed);
        public const string PerfectDodgeGivesStamina = nameof(PerfectDodgeGivesStamina);
        public const string PhysToFire = nameof(PhysToFire);
        public const string PhysToFireOnBlock = nameof(PhysToFireOnBlock);
        public const string PhysToFrost = nameof(PhysToFrost);
        public const string PhysToFrostOnBlock = nameof(PhysToFrostOnBlock);
        public const string PhysToLightning = nameof(PhysToLightning);
        public const string PhysToLightningOnBlock = nameof(PhysToLightningOnBlock);
        public const string PhysToPoison = nameof(PhysToPoison);
        public const string PhysToPoisonOnBlock = nameof(PhysToPoisonOnBlock);
        public const string PoisonToTrueDamage = nameof(PoisonToTrueDamage);
        public const string PotionEfficacy = nameof(PotionEfficacy);
        public const string QuarryMark = nameof(QuarryMark);
        public const string QuickDraw = nameof(QuickDraw);
        public const string QuickLearner = nameof(QuickLearner);
        public const string RecallWeapon = nameof(RecallWeapon);
        public const string ReduceArmorIncreaseDamage = nameof(ReduceArmorIncreaseDamage);
        public const string ReduceEitrCost = nameof(ReduceEitrCost);
        public const string ReduceFallDamage = nameof(ReduceFallDamage);
        public const string ReduceFishingStaminaCost = nameof(ReduceFishingStaminaCost);
        public const string ReduceWeight = nameof(ReduceWeight);
        public const string ReflectDamage = nameof(ReflectDamage);
        public const string RemoveSpeedPenalty = nameof(RemoveSpeedPenalty);
        public const string RestingHealthRegen = nameof(RestingHealthRegen);
        public const string Riches = nameof(Riches);
        public const string RollCleanse = nameof(RollCleanse);
        public const string RunningOnEmpty = nameof(RunningOnEmpty);
        public const string SailingSpeed = nameof(SailingSpeed);
        public const string ShockingCharge = nameof(ShockingCharge);
        public const string Slow = nameof(Slow);
        public const string SpellSword = nameof(SpellSword);
        public const string SpiritAnimal = nameof(SpiritAnimal);
        public const string StaggerOnBlock = nameof(StaggerOnBlock);
        public const string StaggerOnDamageTaken = nameof(StaggerOnDamageTaken);
        public const string StaminaGainOnBlock = nameof(StaminaGainOnBlock);
        public const string StaminaIncreaseForMovementPenalty = nameof(StaminaIncreaseForMovementPenalty);
        public const string StaminaOnKill = nameof(StaminaOnKill);
        public const string StaminaRegenBonusFromPlayerWeight = nameof(StaminaRegenBonusFromPlayerWeight);
        public const string StaminaReturnFromEitr = nameof(StaminaReturnFromEitr);
        public const string StormFury = nameof(StormFury);
        public const string StormRider = nameof(StormRider);
        public const string StrikeCausesLightning = nameof(StrikeCausesLightning);
        public const string SummonBatWhenActivatingAdrenaline = nameof(SummonBatWhenActivatingAdrenaline);
        public const string Throwable = nameof(Throwable);
        public const string Trailblazer = nameof(Trailblazer);
        public const string TravelLight = nameof(TravelLight);
        public const string TripleBowShot = nameof(TripleBowShot);
        public const string Undying = nameof(Undying);
        public const string UseAdrenalineAsStamina = nameof(UseAdrenalineAsStamina);
        public const string Wager = nameof(Wager);
        public const string Warding = nameof(Warding);
        public const string Warmth = nameof(Warmth);
        public const string Waterproof = nameof(Waterproof);
        public const string Weightless = nameof(Weightless);
        public const string Wishbone = nameof(Wishbone);
    }
}
