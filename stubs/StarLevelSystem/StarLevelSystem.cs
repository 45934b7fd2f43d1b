// Stand-in for the StarLevelSystem plug-in: the plug-in with its settings and icon bundle, the data
// objects its creatures carry, and its per-creature cache of level, stats and modifiers.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using StarLevelSystem.common;
using StarLevelSystem.Data;
using UnityEngine;

namespace StarLevelSystem
{
    [BepInPlugin("MidnightsFX.StarLevelSystem", "StarLevelSystem", "1.35.0")]
    public class StarLevelSystem : BaseUnityPlugin
    {
        public static AssetBundle EmbeddedResourceBundle;

        public void Awake()
        {
            ValConfig.Bind(Config);
            EmbeddedResourceBundle = new EmbeddedBundle();
            new Harmony("MidnightsFX.StarLevelSystem").PatchAll(typeof(StarLevelSystem).Assembly);
        }
    }

    /// <summary>The plug-in's embedded bundle: its modifier icons.</summary>
    public class EmbeddedBundle : AssetBundle
    {
        public EmbeddedBundle()
        {
            foreach (string style in new[] { "icons", "icons2" })
                assets["assets/custom/starlevels/" + style + "/eitreater.png"] = new Sprite { name = "eitreater" };
        }
    }
}

namespace StarLevelSystem.common
{
    public static class ValConfig
    {
        public static ConfigEntry<bool> LootEggsDropIncreaseStacks;
        public static ConfigEntry<bool> EggLevelDeterminedByItemQuality;
        public static ConfigEntry<float> PerLevelLootScale;
        public static ConfigEntry<bool> UseVanillaRaidConfiguration;

        internal static void Bind(ConfigFile config)
        {
            LootEggsDropIncreaseStacks = config.Bind("Loot", "LootEggsDropIncreaseStacks", true, "Eggs dropped by leveled creatures come as a larger stack.");
            EggLevelDeterminedByItemQuality = config.Bind("Creatures", "EggLevelDeterminedByItemQuality", true, "An egg hatches at its item quality.");
            PerLevelLootScale = config.Bind("Loot", "PerLevelLootScale", 1f, "Loot added per creature level.");
            UseVanillaRaidConfiguration = config.Bind("Raids", "UseVanillaRaidConfiguration", true, "Raids follow the game's own raid settings.");
        }
    }

    public static class DataObjects
    {
        public const string SLS_NAME = "SLS_NAME";
        public const string SLS_NEMESIS_BOSS = "SLS_NEMESIS_BOSS";
        public const string SLS_NEMESIS_SPAWN = "SLS_NEMESIS_SPAWN";
        public const string SLS_DAMAGE_MODIFIER = "SLS_DAMAGE_MODIFIER";
        public const string SLS_SOULEATER = "SLS_SOULEATER";

        public enum CreatureBaseAttribute { BaseHealth, BaseDamage, Speed, Size }
        public enum CreaturePerLevelAttribute { HealthPerLevel, DamagePerLevel, SpeedPerLevel, SizePerLevel }
        public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
        public enum ModifierType { Major, Minor, Boss }

        public class CreatureSpecificSetting
        {
            public int CreatureMaxLevel { get; set; } = 6;
            public float MaxSizeScale { get; set; } = 3f;
        }

        public class BiomeSpecificSetting
        {
            public int BiomeMaxLevel { get; set; } = 6;
            public SortedDictionary<int, float> CustomCreatureLevelUpChance { get; set; } = new();
        }

        public class DistanceLootModifier
        {
            public float MinAmountScaleFactorBonus { get; set; }
            public float MaxAmountScaleFactorBonus { get; set; }
        }

        public class PlayerRequirements
        {
            public Heightmap.Biome PlayerCurrentBiome { get; set; }
        }

        /// <summary>A number kept on an object's ZDO under a key.</summary>
        public class DoubleZNetProperty
        {
            public ZNetView zNetView;
            public string Key { get; }

            public DoubleZNetProperty(string key, ZNetView view, double defaultValue)
            {
                Key = key;
                zNetView = view;
            }

            public double Get() => zNetView && zNetView.IsValid() ? zNetView.GetZDO().GetFloat(Key, 0f) : 0d;

            public void Set(double value) => SetValue(value);

            public void SetValue(double value)
            {
                if (zNetView && zNetView.IsValid()) zNetView.GetZDO().Set(Key, (float)value);
            }
        }

        public class RaidMonitor
        {
            public double NextSpawn { get; set; }
        }

        /// <summary>The raid monitors kept on an object's ZDO under a key.</summary>
        public class RaidMonitorListZNetProperty
        {
            public ZNetView zNetView;
            public string Key { get; }
            private List<RaidMonitor> monitors = new();

            public RaidMonitorListZNetProperty(string key, ZNetView view, List<RaidMonitor> defaultValue)
            {
                Key = key;
                zNetView = view;
            }

            public List<RaidMonitor> Get() => monitors;

            public void Set(List<RaidMonitor> value) => SetValue(value);

            public void SetValue(List<RaidMonitor> value) => monitors = value ?? new List<RaidMonitor>();
        }

        public class NemesisChanceEntry
        {
            public bool Enabled { get; set; } = true;
            public string Action { get; set; } = "";
            public List<Heightmap.Biome> AllowedBiomes { get; set; } = new();
            public List<string> SpawnConfig { get; set; } = new();
            public PlayerRequirements PlayerReqs { get; set; } = new();
        }
    }

    public static class WorldRates
    {
        public static float LevelUpMultiplier = 1f;
        public static float SizeMultiplier = 1f;

        public static float LevelUpRate => LevelUpMultiplier;

        public static float CreatureSizeFactor() => SizeMultiplier;
    }

    public class QuickConfigBroker : MonoBehaviour
    {
        public GameObject mainMenuButton;
        public GameObject pauseButton;

        /// <summary>Makes the corner button of the main or the pause menu once, with its caption.</summary>
        public GameObject EnsureCornerButton(bool pauseMenu)
        {
            GameObject button = pauseMenu ? pauseButton : mainMenuButton;
            if (button) return button;
            button = new GameObject(pauseMenu ? "ModQuickConfigPause" : "ModQuickConfigMainMenu");
            GameObject caption = new GameObject("Text");
            caption.transform.SetParent(button.transform);
            caption.AddComponent<UnityEngine.UI.Text>().text = "Mod Settings";
            if (pauseMenu) pauseButton = button;
            else mainMenuButton = button;
            return button;
        }
    }
}

namespace StarLevelSystem.Data
{
    using static DataObjects;

    /// <summary>What the plug-in knows of one creature: its level, settings and stat changes.</summary>
    public class CharacterCacheEntry
    {
        public int Level { get; set; } = 1;
        public string CreatureNameLocalizable { get; set; }
        public CreatureSpecificSetting CreatureSettings { get; set; } = new();
        public BiomeSpecificSetting BiomeSettings { get; set; } = new();
        public Dictionary<CreatureBaseAttribute, float> CreatureBaseValueModifiers { get; set; } = new();
        public Dictionary<CreaturePerLevelAttribute, float> CreaturePerLevelValueModifiers { get; set; } = new();
        public Dictionary<DamageType, float> DamageRecievedModifiers { get; set; } = new();
        public Dictionary<string, ModifierType> CreatureModifiers { get; set; } = new();
    }

    public static class CompositeLazyCache
    {
        public static readonly Dictionary<Character, CharacterCacheEntry> Entries = new();

        public static CharacterCacheEntry GetCacheEntry(Character character)
            => character != null && Entries.TryGetValue(character, out CharacterCacheEntry entry) ? entry : null;

        public static CharacterCacheEntry GetAndSetLocalCache(Character character, int leveloverride = 0, Dictionary<string, ModifierType> requiredModifiers = null, List<string> notAllowedModifiers = null, bool spawnMultiplyCheck = false)
        {
            if (character == null) return null;
            if (!Entries.TryGetValue(character, out CharacterCacheEntry entry))
            {
                entry = new CharacterCacheEntry();
                entry.CreatureBaseValueModifiers[CreatureBaseAttribute.BaseHealth] = 1f;
                entry.CreatureBaseValueModifiers[CreatureBaseAttribute.BaseDamage] = 1f;
                entry.CreaturePerLevelValueModifiers[CreaturePerLevelAttribute.HealthPerLevel] = 1f;
                entry.CreaturePerLevelValueModifiers[CreaturePerLevelAttribute.DamagePerLevel] = 0.5f;
                Entries[character] = entry;
            }
            if (!string.IsNullOrEmpty(character.m_name)) entry.CreatureNameLocalizable = character.m_name;
            entry.Level = leveloverride > 0 ? leveloverride : character.GetLevel();
            if (requiredModifiers != null)
                foreach (KeyValuePair<string, ModifierType> modifier in requiredModifiers)
                    entry.CreatureModifiers[modifier.Key] = modifier.Value;
            ApplyPersistedStatOverrides(character.GetComponent<ZNetView>()?.GetZDO(), entry);
            return entry;
        }

        public static void ApplyPersistedStatOverrides(ZDO zdo, CharacterCacheEntry entry)
        {
            if (zdo == null || entry == null) return;
            float health = zdo.GetFloat("SLS_BaseHealth", 0f);
            if (health > 0f) entry.CreatureBaseValueModifiers[CreatureBaseAttribute.BaseHealth] = health;
        }
    }

    public class CreatureModifierDefinition
    {
        public string Name { get; set; }
        public string StarVisual { get; set; }
    }

    public static class CreatureModifiersData
    {
        public static int SelectedModifierDisplayStyle;
        public static Dictionary<string, Sprite> LoadedModifierSprites = new();
        public static Dictionary<string, CreatureModifierDefinition> ModifierDefinitions = new()
        {
            ["EitrDrain"] = new CreatureModifierDefinition { Name = "EitrDrain", StarVisual = "eitrdrain" },
            ["SoulEater"] = new CreatureModifierDefinition { Name = "SoulEater", StarVisual = "souleater" },
            ["Splitter"] = new CreatureModifierDefinition { Name = "Splitter", StarVisual = "splitter" }
        };
    }

    public class NemesisChanceChanges
    {
        public Dictionary<string, NemesisChanceEntry> CreatureOps { get; set; } = new();
    }

    public class NemesisSettings
    {
        public NemesisChanceChanges ChanceChanges { get; set; } = new();
    }

    public static class NemesisSystemData
    {
        public static NemesisSettings SLE_Nemesis_Settings = new();
    }
}
