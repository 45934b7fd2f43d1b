// Stand-in for the PlantEasily plug-in (advize.PlantEasily): the plug-in and its settings.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Advize_PlantEasily
{
    [BepInPlugin("advize.PlantEasily", "PlantEasily", "2.3.1")]
    public class PlantEasily : BaseUnityPlugin
    {
        public void Awake()
        {
            ModContext.config = new ModConfig(Config);
            new Harmony("advize.PlantEasily").PatchAll(typeof(PlantEasily).Assembly);
        }
    }

    public static class ModContext
    {
        public static ModConfig config;
    }

    public enum HarvestStyle
    {
        LikeResources,
        AllResources
    }

    public class ModConfig
    {
        private readonly ConfigEntry<bool> modActive;
        private readonly ConfigEntry<int> rows;
        private readonly ConfigEntry<int> columns;
        private readonly ConfigEntry<KeyCode> keyboardModifierKey;
        private readonly ConfigEntry<bool> enableBulkHarvest;
        private readonly ConfigEntry<HarvestStyle> harvestStyle;
        private readonly ConfigEntry<float> harvestRadius;
        private readonly ConfigEntry<KeyCode> keyboardHarvestModifierKey;

        public ModConfig(ConfigFile file)
        {
            modActive = file.Bind("General", "ModActive", true, "Enables the plug-in.");
            rows = file.Bind("Grid", "Rows", 2, "Rows of the planting grid.");
            columns = file.Bind("Grid", "Columns", 2, "Columns of the planting grid.");
            keyboardModifierKey = file.Bind("Controls", "KeyboardModifierKey", KeyCode.LeftShift, "Key held to plant one piece.");
            enableBulkHarvest = file.Bind("Harvesting", "EnableBulkHarvest", true, "Harvest around the target.");
            harvestStyle = file.Bind("Harvesting", "HarvestStyle", HarvestStyle.AllResources, "Which resources a bulk harvest takes.");
            harvestRadius = file.Bind("Harvesting", "HarvestRadius", 3f, "Radius of a bulk harvest.");
            keyboardHarvestModifierKey = file.Bind("Controls", "KeyboardHarvestModifierKey", KeyCode.LeftShift, "Key held to harvest around the target.");
        }

        public bool ModActive => modActive.Value;
        public int Rows => rows.Value;
        public int Columns => columns.Value;
        public KeyCode KeyboardModifierKey => keyboardModifierKey.Value;
        public bool EnableBulkHarvest => enableBulkHarvest.Value;
        public HarvestStyle HarvestStyle => harvestStyle.Value;
        public float HarvestRadius => harvestRadius.Value;
        public KeyCode KeyboardHarvestModifierKey => keyboardHarvestModifierKey.Value;
    }
}
