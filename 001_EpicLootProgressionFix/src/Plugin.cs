/*
 * Rebalances the game and its companion mods from a single BepInEx plugin, and reports any part of
 * its startup that fails. Awake opens an optional startup patch batch from WorldPerformance and
 * runs Initialize inside it. Initialize first binds every setting into the static ConfigEntry
 * fields that the patch classes read. It then installs, each guarded on its own, the migrations,
 * the item protection patches and the integrations that must run even after a failure. Only if
 * nothing failed does it install the gameplay patches and set Ready, which gates the per-frame
 * ticks in Update and LateUpdate. Each failure goes through ReportFailure into startupError, which
 * OnGUI shows on clients together with any saved-character read problems.
 */
using System;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace EpicLootProgressionFix
{
    // The chainloader loads this plugin only if EpicLoot 0.15.6 or newer and Jotunn are present.
    // Each soft dependency is not required, but when it is installed it loads first, so its types
    // exist before the reflection-based integrations look for them. Jotunn's network check
    // requires both sides to run the mod with the same major, minor and patch version: a 1.45.2
    // server refuses a 1.45.1 client.
    [BepInPlugin(Id, "EpicLoot Progression Fix", Version)]
    [BepInDependency("randyknapp.mods.epicloot", "0.15.6")]
    [BepInDependency("tenemo.WorldPerformance", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.equipmentandquickslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.servercharacters", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("asharppen.valheim.drop_that", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.FastLink", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RustyMods.DiscordBot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nwesterhausen.DiscordConnector", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fedo.hud", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ezomic.valheim.jalsalin", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuAntiArthriticCrafting", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Searica.Valheim.SkilledCarryWeight", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Searica.Valheim.QuickCart", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.morda.storeandcraft", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("hardwire99.comfortme", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.AmmoCount", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.orianaventure.mod.LogoutTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TastyChickenLegs.NoSmokeStayLit", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MK_BetterUI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEasily", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ItemStacksItemWeights", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.MultiUserChest", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.sailing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("digitalroot.betterwisps", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("dethkube.Valheim.FortifySkillsReborn", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("uk.ainzworth.valheim.tameridingoverhaul", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.NetworkPerformanceSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.ShipStats", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jstack424.treadwell", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // The main Harmony instance uses this identifier, and the other instances add a suffix to
        // it, so the main instance's UnpatchSelf on failure removes only its own patches and
        // leaves the migration, compatibility and protection patches in place.
        public const string Id = "valheim.epiclootprogressionfix";
        public const string Version = "1.45.2";
        // Holds null until the first ReportFailure, then every reported reason joined by newlines.
        // A non-null value skips the gameplay stage of Initialize and makes OnGUI draw the failure
        // box.
        private string startupError;
        // Assigned inside Initialize before the local Initialize helper first reads it. Every
        // optional integration is registered through this one object, keyed by its type, so
        // collection, application, finishing and rollback all act on the same set.
        private OptionalIntegrations integrations;
        // The static settings below stay null until BindConfig runs during Awake. Patch classes
        // read them as shared state, and they hold the live entry objects, so a later change to a
        // value, whether local or received from the server, shows up on the next read.
        internal static ConfigEntry<bool> DungeonInteriorResets;
        internal static ConfigEntry<int> CharacterCheckpointMinutes;
        internal static ConfigEntry<float> EpicLootStarRewardIncrease;
        internal static ConfigEntry<float> OrdinaryMagicLootShare;
        internal static ConfigEntry<float> BossMagicLootShare;
        internal static ConfigEntry<float> TemplateHighRarityShare;
        internal static ConfigEntry<float> RestedDelayMultiplier;
        internal static ConfigEntry<float> AndvaranautSearchRadius;
        internal static ConfigEntry<float> AndvaranautFacingAngle;
        internal static ConfigEntry<float> AndvaranautMaxRange;
        internal static ConfigEntry<bool> DiscordAchievements;
        internal static ConfigEntry<bool> DailyDeathLeaderboard;
        internal static ConfigEntry<bool> DeathLeaderboardDryRun;
        internal static ConfigEntry<string> DeathReportPlayerTitle;
        internal static ConfigEntry<string> DeathReportCauseTitle;
        internal static ConfigEntry<string> DeathReportOtherPlayers;
        internal static ConfigEntry<string> DeathReportOtherCauses;
        internal static ConfigEntry<string> DeathReportNoDeaths;
        internal static ConfigEntry<string> DeathReportTotalDeaths;
        internal static ConfigEntry<string> DeathReportMissingName;
        internal static ConfigEntry<string> DeathReportUnknownCause;
        internal static ConfigEntry<string> DeathReportTimeZone;
        internal static ConfigEntry<bool> CoinIncomeEnabled;
        internal static ConfigEntry<bool> ItemActivityEnabled;
        internal static ConfigEntry<float> AndvaranautSlowestPing;
        internal static ConfigEntry<float> AndvaranautSearchRadiusPing;
        internal static ConfigEntry<float> AndvaranautNearestPing;
        internal static ConfigEntry<float> ClearWeatherWeight;
        internal static ConfigEntry<float> LovePotionTrollSpawnChance;
        internal static ConfigEntry<float> LovePotionZoneRecheckSeconds;
        internal static ConfigEntry<float> LovePotionStarChanceMultiplier;
        internal static ConfigEntry<int> LovePotionMinimumTrollStars;
        internal static ConfigEntry<float> CreatureSpawnMinimum;
        internal static ConfigEntry<float> CreatureSpawnMaximum;
        internal static ConfigEntry<float> LootBonusRadius;
        internal static ConfigEntry<string> CreatureRarityCeilings;
        internal static ConfigEntry<string> OozerLuckyLootExclusions;
        internal static ConfigEntry<float> HighRarityEquipmentShare;
        internal static ConfigEntry<float> HoardingRewardMultiplier;
        internal static ConfigEntry<float> StaminaRegenDelayReduction;
        internal static ConfigEntry<float> ComfortReach;
        internal static ConfigEntry<float> SoulEaterDamageCap;
        internal static ConfigEntry<float> GjallBaseMass;
        internal static ConfigEntry<float> BatPursuitRange;
        internal static ConfigEntry<float> AttackerHealthBarRange;
        internal static ConfigEntry<float> BountySpacing;
        internal static ConfigEntry<float> SnowLanternLightRadius;
        internal static ConfigEntry<float> CartHealthBonus;
        internal static ConfigEntry<int> BountyExtraEquipmentCopies;
        internal static ConfigEntry<int> RuneStackSize;
        internal static ConfigEntry<int> DeathLeaderboardHour;
        internal static ConfigEntry<int> ServerSendRate;
        internal static ConfigEntry<float> BuffRefreshWindowPercent;
        internal static ConfigEntry<float> DroppedItemLifetimeHours;
        internal static ConfigEntry<float> MeleeDamageMultiplier;
        internal static ConfigEntry<float> MeleeAttackStaminaMultiplier;
        internal static ConfigEntry<float> ShieldBlockArmorMultiplier;
        internal static ConfigEntry<float> ShieldBlockForceMultiplier;
        internal static ConfigEntry<float> RoundShieldParryIncrease;
        internal static ConfigEntry<float> BucklerParryIncrease;
        internal static ConfigEntry<float> CreatureBlockGrowth;
        internal static ConfigEntry<float> StaggerHealthShare;
        internal static ConfigEntry<float> BaseParryWindow;
        internal static ConfigEntry<bool> SmeltingRequiresBosses;
        internal static ConfigEntry<string> FlametalWorldKey;
        internal static ConfigEntry<string> BloodgoldWorldKey;
        internal static ConfigEntry<float> ShipZoomDistance;
        internal static ConfigEntry<float> LandZoomMultiplier;
        internal static ConfigEntry<float> DamageTextDistance;
        internal static ConfigEntry<float> OwnDamageTextDistance;
        internal static ConfigEntry<float> OffsetAttackVolume;
        internal static ConfigEntry<KeyCode> SpawnProtectionToggleKey;
        internal static ConfigEntry<KeyCode> HexenFormKey;
        internal static ConfigEntry<KeyCode> HexenFormGamepadButton;
        internal static ConfigEntry<Color> SpawnProtectionGroundColor;
        internal static ConfigEntry<Color> SpawnProtectionStripeColor;
        internal static ConfigEntry<Color> SpawnProtectionStripeShadowColor;
        internal static ConfigEntry<float> HarvestRadius;
        internal static ConfigEntry<float> LateBiomeSightRange;
        internal static ConfigEntry<float> LateBiomeAlertRange;
        internal static ConfigEntry<float> LateBiomeTargetMemory;
        internal static ConfigEntry<float> LateBiomeAttackTimeout;
        internal static ConfigEntry<float> LateBiomeFastSpeed;
        internal static ConfigEntry<float> LateBiomeHeavySpeed;
        internal static ConfigEntry<float> CharredBowRange;
        internal static ConfigEntry<float> AshlandsBuildingWear;

        // Adds the synced tag to the description and marks the entry IsAdminOnly. Jotunn then
        // sends the server's value to connecting clients and lets only admins change it. A null
        // range puts no limit on values; otherwise BepInEx clamps every loaded or assigned value
        // into the range.
        internal static ConfigDescription Synced(string text, AcceptableValueBase range = null) =>
            new ConfigDescription(text + " [Synced with Server]", range, new ConfigurationManagerAttributes { IsAdminOnly = true });

        // Bind returns the value already saved in the config file when one exists, so the defaults
        // written here apply only to entries that are missing. Entries bound with a plain
        // description or a ConfigDescription without Synced stay local to each machine.
        private void BindConfig()
        {
            // Local helper that binds all eight report wording entries under one section with one
            // shared description, each taking its default from the DeathReport.Text instance.
            ConfigEntry<string> ReportText(string name, string value) =>
                Config.Bind("Death leaderboard", name, value, "Dedicated server only: report wording. Blank uses the English default; long text is shortened. Restart after changing.");
            // AcceptableValueList replaces any value that is not in the list with its first entry,
            // so a hand-edited "Mine" loads as "Inherit".
            DefaultChestPullingMode = Config.Bind("Storage", "Default chest pulling mode", "Inherit",
                Synced("Initial nearby-container mode for characters without a saved choice. Inherit uses AzuCraftyBoxes' default.", new AcceptableValueList<string>("Inherit", "Off", "All", "Only mine")));
            // Clamped to 0–100: a saved 150 loads as 100, and 0 gives the multiplier no impact
            // damage to carry.
            FloatingIceImpactMultiplier = Config.Bind("Ships", "Floating ice impact damage multiplier", 1f,
                Synced("Ship collision damage multiplier when hitting drifting ocean ice, floating shore shards or ice shelf floes.", new AcceptableValueRange<float>(0f, 100f)));
            CoinIncomeEnabled = Config.Bind("Private coin income", "Enabled", true,
                Synced("Privately record currency transactions on the dedicated server. Requires ServerCharacters."));
            ItemActivityEnabled = Config.Bind("Private item activity", "Enabled", true,
                Synced("Privately record item pickups, transfers, crafting, purchases and enchanting on the dedicated server. Requires ServerCharacters."));
            DungeonInteriorResets = Config.Bind("Dungeons", "Interior-only resets", true,
                Synced("Reset configured dungeon interiors and Charred fortresses a week after first entry, once no player is inside or nearby. A dungeon keeps your belongings and builds; a fortress removes everything built or left inside except graves and tames, unless a crafting station, bed, campfire or hearth stands in it."));
            // This entry is not synced, so each dedicated server keeps its own value. Clamped to
            // 0–60, so a saved 90 loads as 60.
            CharacterCheckpointMinutes = Config.Bind("Characters", "Checkpoint interval minutes", 0,
                new ConfigDescription("Dedicated server: minutes between periodic character saves. 0 disables periodic saves.", new AcceptableValueRange<int>(0, 60)));
            // The four loot-share entries here are synced and clamped to 0–1, so a saved 1.5 loads
            // as 1 and a negative value loads as 0.
            EpicLootStarRewardIncrease = Config.Bind("Creature loot", "Reward increase per star above five", 0.1f,
                Synced("Ordinary creatures keep five-star base loot above five stars. Each further star adds this share of magic-loot rolls and Legendary/Mythic/Ancient rarity weight. 0.1 gives a 50% bonus at ten stars. 0 uses the usual uncapped loot scaling.", new AcceptableValueRange<float>(0f, 1f)));
            OrdinaryMagicLootShare = Config.Bind("Creature loot", "Ordinary magic loot share", 1f,
                Synced("Share of ordinary creatures' successful magic-loot rolls to keep.", new AcceptableValueRange<float>(0f, 1f)));
            BossMagicLootShare = Config.Bind("Creature loot", "Boss magic loot share", 1f,
                Synced("Share of successful boss equipment rolls to keep, with at least one roll.", new AcceptableValueRange<float>(0f, 1f)));
            TemplateHighRarityShare = Config.Bind("Creature loot", "Template high-rarity share", 1f,
                Synced("Share of ordinary creatures' Legendary, Mythic and Ancient chances to keep. The rest moves equally to Rare and Epic.", new AcceptableValueRange<float>(0f, 1f)));
            // The leaderboard entries use plain string descriptions, so they are neither synced
            // nor range-checked and are read on the server where they are set.
            DailyDeathLeaderboard = Config.Bind("Death leaderboard", "Enabled", true,
                "Dedicated server only: report the preceding 24 hours of deaths at the configured hour and time zone through DiscordConnector's primary webhook. Restart after changing.");
            DeathLeaderboardDryRun = Config.Bind("Death leaderboard", "Dry run", false,
                "Dedicated server only: preview reports in the log. Restart after changing.");
            // A fresh default wording object used only for its defaults. Its values reach the file
            // only for keys that are not saved yet.
            DeathReport.Text reportDefaults = new DeathReport.Text();
            DeathReportPlayerTitle = ReportText("Player report title", reportDefaults.PlayerTitle);
            DeathReportCauseTitle = ReportText("Cause report title", reportDefaults.CauseTitle);
            DeathReportOtherPlayers = ReportText("Other players label", reportDefaults.OtherPlayers);
            DeathReportOtherCauses = ReportText("Other causes label", reportDefaults.OtherCauses);
            DeathReportNoDeaths = ReportText("No deaths message", reportDefaults.NoDeaths);
            DeathReportTotalDeaths = ReportText("Total deaths label", reportDefaults.TotalDeaths);
            DeathReportMissingName = ReportText("Missing name", reportDefaults.MissingName);
            DeathReportUnknownCause = ReportText("Unknown cause", reportDefaults.UnknownCause);
            // Only a string is stored here, and no time zone identifier is checked at this point.
            DeathReportTimeZone = Config.Bind("Death leaderboard", "Report time zone", "UTC",
                "Dedicated server only: time zone identifier, such as UTC or Europe/Warsaw. Default: UTC. Restart after changing.");
            DiscordAchievements = Config.Bind("Achievements", "Discord announcements", true,
                Synced("Announce new achievements through DiscordBot. Excludes startup and retroactive unlocks."));
            // The upper bound of 1 means this can only shorten the wait: 0.5 halves it, and 0
            // removes it.
            RestedDelayMultiplier = Config.Bind("Resting", "Rested delay multiplier", 1f,
                Synced("Multiplier for the wait before Rested activates. 0.5 halves the wait.", new AcceptableValueRange<float>(0f, 1f)));
            // The three Andvaranaut distances share one range of 0–10000 meters. The facing angle
            // is limited to 0–90 degrees.
            AndvaranautSearchRadius = Config.Bind("Andvaranaut", "Search radius", 1000f,
                Synced("Within this distance in meters, Andvaranaut pings without facing the target. 0 requires facing it at every distance.", new AcceptableValueRange<float>(0f, 10000f)));
            AndvaranautFacingAngle = Config.Bind("Andvaranaut", "Facing angle", 30f,
                Synced("Outside the search radius, ping when facing within this many degrees of the target. 0 disables facing pings.", new AcceptableValueRange<float>(0f, 90f)));
            AndvaranautMaxRange = Config.Bind("Andvaranaut", "Max range", 0f,
                Synced("Maximum tracking distance in meters to an unopened treasure chest or accepted bounty. 0 means unlimited.", new AcceptableValueRange<float>(0f, 10000f)));
            // Minimum and maximum are each clamped on their own to 0–1000 meters.
            CreatureSpawnMinimum = Config.Bind("Creatures", "Ordinary spawn minimum", 80f,
                Synced("Minimum distance in meters to an ordinary biome spawn's group center.", new AcceptableValueRange<float>(0f, 1000f)));
            CreatureSpawnMaximum = Config.Bind("Creatures", "Ordinary spawn maximum", 120f,
                Synced("Maximum distance in meters to an ordinary biome spawn's group center. Set at least the minimum.", new AcceptableValueRange<float>(0f, 1000f)));
            // The lower bound of 0.1 hours keeps this positive: a saved 0 loads as 0.1, which is
            // six minutes of world time.
            DroppedItemLifetimeHours = Config.Bind("Dropped items", "Lifetime hours", 3f,
                Synced("Hours of world time before unprotected dropped items disappear.", new AcceptableValueRange<float>(0.1f, 1000f)));
            LootBonusRadius = Config.Bind("Creature loot", "Equipment bonus radius", 200f,
                Synced("Riches, Luck and Lucky Loot count players within this many meters of the drop.", new AcceptableValueRange<float>(0f, 1000f)));
            OozerLuckyLootExclusions = Config.Bind("Creature loot", "Oozer Lucky Loot exclusions", "",
                Synced("Comma-separated character names. Lucky Loot does not apply to an oozer dying within the equipment bonus radius of any listed character."));
            // The three ping intervals all have a floor of 0.1 seconds, so no saved value can
            // reach zero.
            AndvaranautSlowestPing = Config.Bind("Andvaranaut", "Slowest ping interval", 8f,
                Synced("Seconds between pings at maximum range, or beyond the search radius when range is unlimited.", new AcceptableValueRange<float>(0.1f, 60f)));
            AndvaranautSearchRadiusPing = Config.Bind("Andvaranaut", "Search radius ping interval", 1f,
                Synced("Seconds between pings at the search radius.", new AcceptableValueRange<float>(0.1f, 60f)));
            AndvaranautNearestPing = Config.Bind("Andvaranaut", "Nearest ping interval", 0.5f,
                Synced("Seconds between pings at the target.", new AcceptableValueRange<float>(0.1f, 60f)));
            ClearWeatherWeight = Config.Bind("Weather", "Clear weight", 20f,
                Synced("Clear-weather weight in Meadows, Black Forest, Plains and Ocean. 20 gives an 80% clear-weather chance.", new AcceptableValueRange<float>(0f, 1000f)));
            // A percentage from 0 to 100, not a fraction: 35 is stored as 35, not as 0.35.
            LovePotionTrollSpawnChance = Config.Bind("Love Potion", "Troll spawn chance", 35f,
                Synced("While a player with the Love Potion is in a zone, its troll spawns succeed with at least this percent chance.", new AcceptableValueRange<float>(0f, 100f)));
            LovePotionZoneRecheckSeconds = Config.Bind("Love Potion", "Zone recheck seconds", 2000f,
                Synced("While the potion lasts, a zone rolls its troll spawns again after at most this many world seconds.", new AcceptableValueRange<float>(1f, 100000f)));
            // An integer clamped to 0–10, so a saved 12 loads as 10.
            LovePotionMinimumTrollStars = Config.Bind("Love Potion", "Minimum troll stars", 2,
                Synced("Trolls spawned for the potion get at least this many stars, within the creature's maximum.", new AcceptableValueRange<int>(0, 10)));
            LovePotionStarChanceMultiplier = Config.Bind("Love Potion", "Further star chance multiplier", 1.5f,
                Synced("Multiplies StarLevelSystem's chance of each further star for trolls spawned for the potion.", new AcceptableValueRange<float>(0f, 10f)));
            // A free-form string with no acceptable-value list, so BepInEx checks neither the
            // Prefab:Rarity format nor the rarity names here.
            CreatureRarityCeilings = Config.Bind("Creature loot", "Rarity ceilings",
                "Moose:Mythic, Elaking:Legendary, ElakingLantern:Legendary, Skeleton_DeepNorth:Legendary, Greydwarf_Frozen:Legendary, Greydwarf_Shaman_Frozen:Legendary, Volture:Legendary, BlobLava:Legendary",
                Synced("Highest equipment rarity each listed creature can drop. Comma-separated Prefab:Rarity pairs using Magic, Rare, Epic, Legendary, Mythic or Ancient. Bosses are exempt."));
            HighRarityEquipmentShare = Config.Bind("Creature loot", "High-rarity equipment share", 0.5f,
                Synced("Share of creature and boss equipment's Legendary, Mythic and Ancient chances to keep. The rest moves to Rare.", new AcceptableValueRange<float>(0f, 1f)));
            // The floor of 1 keeps this from ever reducing rolls: a saved 0.5 loads as 1.
            HoardingRewardMultiplier = Config.Bind("Creature loot", "Hoarding reward multiplier", 2f,
                Synced("Creatures with StarLevelSystem's Hoarding modifier multiply their EpicLoot rolls and Legendary, Mythic and Ancient rarity weight by this. 1 gives Hoarding no EpicLoot bonus.", new AcceptableValueRange<float>(1f, 10f)));
            // Clamped to 0–1, so a value above 1 loads as 1, which is the largest reduction.
            StaminaRegenDelayReduction = Config.Bind("Stamina", "Regen delay reduction", 0.8f,
                Synced("Share of the wait before stamina refills that EpicLoot stamina regeneration removes at +100%, in proportion below: 0.8 turns the game's 1 second into 0.6 at +50% and 0.2 at +100%.", new AcceptableValueRange<float>(0f, 1f)));
            ComfortReach = Config.Bind("Resting", "Comfort radius", 20f,
                Synced("Comfort furniture counts within this distance in meters, including vertically.", new AcceptableValueRange<float>(1f, 100f)));
            SoulEaterDamageCap = Config.Bind("Creatures", "SoulEater damage cap", 0.5f,
                Synced("Maximum damage bonus from SoulEater. 0.5 allows +50% damage for an ordinary creature.", new AcceptableValueRange<float>(0f, 100f)));
            // The floor of 1 keeps the mass positive, whatever the file holds.
            GjallBaseMass = Config.Bind("Creatures", "Gjall mass", 100f,
                Synced("Gjall's base physics mass, which sets how far hits push it. Applies when a Gjall spawns or loads.", new AcceptableValueRange<float>(1f, 10000f)));
            BatPursuitRange = Config.Bind("Summoned bats", "Pursuit range", 60f,
                Synced("Summoned bats take and keep targets only within this many meters of their summoner, and a creature a bat hits retaliates against the summoner only within it.", new AcceptableValueRange<float>(5f, 500f)));
            AttackerHealthBarRange = Config.Bind("Health bars", "Attacker range", 15f,
                Synced("An alerted hostile creature targeting you within this many meters keeps its health bar through walls, rocks and terrain.", new AcceptableValueRange<float>(0f, 100f)));
            BountySpacing = Config.Bind("Bounties", "Spacing", 300f,
                Synced("A new bounty or treasure map is placed at least this many meters from every open bounty and unopened treasure chest, or as far from them as possible when no suitable spot is that far.", new AcceptableValueRange<float>(0f, 5000f)));
            BountyExtraEquipmentCopies = Config.Bind("Bounties", "Extra enchanted copies", 1,
                Synced("Extra copies of each enchanted equipment drop from a bounty's main target, each with its own enchantments.", new AcceptableValueRange<int>(0, 5)));
            SnowLanternLightRadius = Config.Bind("Lights", "Snow lantern radius", 5f,
                Synced("Light radius of snow lanterns in meters, applied as lanterns are built or loaded.", new AcceptableValueRange<float>(0.5f, 50f)));
            // A float multiple from 0 to 20, so a saved 25 loads as 20.
            CartHealthBonus = Config.Bind("Carts", "Crafting health bonus", 4f,
                Synced("A cart gains this multiple of its base health at its builder's Crafting 100, in proportion below: 4 gives +4% per level and +400% at 100. Every crafted cart applies it when it loads, so a change also rescales existing carts.", new AcceptableValueRange<float>(0f, 20f)));
            // An integer stack size from 1 to 1000, so a saved 0 loads as 1.
            RuneStackSize = Config.Bind("Runes", "Etched rune stack size", 10,
                Synced("Maximum stack of etched runes with matching effects and power. Lowering it splits larger stacks when loaded or handled.", new AcceptableValueRange<int>(1, 1000)));
            // A percentage from 0 to 100, like the troll spawn chance, not a 0–1 share.
            BuffRefreshWindowPercent = Config.Bind("Potions", "Buff refresh window percent", 10f,
                Synced("A mead or other consumable whose effect lasts a set time and restores no health, stamina or eitr can be taken again once at most this percent of the active effect's lifetime is left. The new one adds its full duration to the time left. 0 keeps the game's rule of waiting for the effect to end.", new AcceptableValueRange<float>(0f, 100f)));
            // The melee and shield multipliers have a floor of 0.1, which keeps them above zero.
            // The attack stamina multiplier alone can go down to 0.
            MeleeDamageMultiplier = Config.Bind("Melee", "Damage multiplier", 1.5f,
                Synced("Damage multiplier for players' craftable melee weapons and bare fists, including enchantment damage. Chop and mining damage are unchanged.", new AcceptableValueRange<float>(0.1f, 10f)));
            MeleeAttackStaminaMultiplier = Config.Bind("Melee", "Attack stamina multiplier", 0.75f,
                Synced("Stamina cost multiplier for attacks with players' craftable melee weapons and bare fists. 0.75 costs a quarter less.", new AcceptableValueRange<float>(0f, 10f)));
            ShieldBlockArmorMultiplier = Config.Bind("Shields", "Block armor multiplier", 1.25f,
                Synced("Block armor multiplier for craftable shields, including gains per quality.", new AcceptableValueRange<float>(0.1f, 10f)));
            ShieldBlockForceMultiplier = Config.Bind("Shields", "Block force multiplier", 1.25f,
                Synced("Block knockback multiplier for craftable shields, including gains per quality.", new AcceptableValueRange<float>(0.1f, 10f)));
            RoundShieldParryIncrease = Config.Bind("Shields", "Round shield parry increase", 0.5f,
                Synced("Added to craftable round shields' parry multiplier. 0.5 raises 1.5x to 2x.", new AcceptableValueRange<float>(0f, 10f)));
            BucklerParryIncrease = Config.Bind("Shields", "Buckler parry increase", 1f,
                Synced("Added to the parry multiplier of every craftable buckler: 1 turns the game's 2.5x into 3.5x.", new AcceptableValueRange<float>(0f, 10f)));
            // An exponent clamped to 0–1, so a saved 2 loads as 1.
            CreatureBlockGrowth = Config.Bind("Shields", "Block growth against strong creatures", 0.5f,
                Synced("Blocks and parries against a creature grow by its extra damage from stars, modifiers and world difficulty raised to this power. 0.5 grows them by its square root; 0 keeps the shield's own block armor. A block that breaks your guard still blocks its amount.", new AcceptableValueRange<float>(0f, 1f)));
            StaggerHealthShare = Config.Bind("Players", "Stagger share of max health", 0.6f,
                Synced("Stagger damage needed as a share of maximum health. A block or parry that reaches it fails.", new AcceptableValueRange<float>(0.1f, 10f)));
            BaseParryWindow = Config.Bind("Players", "Base parry window seconds", 0.375f,
                Synced("Base seconds after raising a shield or parrying weapon during which a block counts as a parry.", new AcceptableValueRange<float>(0.05f, 2f)));
            // The two key strings below are stored as typed, and no world key is checked here.
            SmeltingRequiresBosses = Config.Bind("Smelting", "Require boss defeats", true,
                Synced("Blast furnaces smelt flametal and bloodgold ore only once the world has the key set below for each."));
            FlametalWorldKey = Config.Bind("Smelting", "Flametal world key", "defeated_goblinking",
                Synced("World key, set by a boss's defeat, that lets flametal ore smelt. Boss keys: defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty needs no boss."));
            BloodgoldWorldKey = Config.Bind("Smelting", "Bloodgold world key", "defeated_queen",
                Synced("World key, set by a boss's defeat, that lets Petrified Tissue smelt into bloodgold. Boss keys: defeated_eikthyr, defeated_gdking (the Elder), defeated_bonemass, defeated_dragon (Moder), defeated_goblinking (Yagluth), defeated_queen, defeated_fader. Empty needs no boss."));
            // An integer hour from 0 to 23, so a saved 24 loads as 23.
            DeathLeaderboardHour = Config.Bind("Death leaderboard", "Report hour", 6,
                new ConfigDescription("Dedicated server only: daily report hour in Report time zone. Restart after changing.", new AcceptableValueRange<int>(0, 23)));
            ServerSendRate = Config.Bind("Network", "Server send rate", 256,
                new ConfigDescription("Dedicated server only: KiB per second sent to each player, instead of the game's 150 KB/s. Steam's connections have no bandwidth estimation, so keep the total for every player within the server's upload. Restart after changing.", new AcceptableValueRange<int>(64, 4096)));
            // The camera, damage text and sound entries below use plain ConfigDescription without
            // Synced, so every client keeps its own value.
            ShipZoomDistance = Config.Bind("Camera", "Ship zoom distance", 24f,
                new ConfigDescription("Farthest camera zoom in meters for the helmsman and passengers on a ship.", new AcceptableValueRange<float>(1f, 100f)));
            LandZoomMultiplier = Config.Bind("Camera", "Land zoom multiplier", 1.5f,
                new ConfigDescription("Maximum camera zoom multiplier while off ships.", new AcceptableValueRange<float>(1f, 5f)));
            DamageTextDistance = Config.Bind("Damage text", "Maximum distance", 100f,
                new ConfigDescription("Maximum camera distance in meters for floating combat text from other sources.", new AcceptableValueRange<float>(1f, 500f)));
            OwnDamageTextDistance = Config.Bind("Damage text", "Own damage maximum distance", 200f,
                new ConfigDescription("Maximum camera distance in meters for damage you deal, including poison, fire and spirit ticks.", new AcceptableValueRange<float>(1f, 500f)));
            OffsetAttackVolume = Config.Bind("Sounds", "OffSet Attack volume", 0.25f,
                new ConfigDescription("Volume of EpicLoot's OffSet Attack hit sound, under the game's sound effects slider.", new AcceptableValueRange<float>(0f, 1f)));
            // Key bindings use the string-description overload, so they are local and unsynced.
            // Any KeyCode is accepted, including None.
            SpawnProtectionToggleKey = Config.Bind("Spawn protection view", "Toggle key", KeyCode.G, "Pressed with Ctrl while holding the hammer, toggles the spawn protection view.");
            HexenFormKey = Config.Bind("Abilities", "Jotun Witch form hotkey", KeyCode.T,
                "Turns you into a Jotun Witch and back while the Gullveig's Rebirth set bonus is active and you hold its staff. Meanwhile the key does only this, so T doesn't open the emote wheel. None turns the keyboard key off.");
            // The gamepad default is JoystickButton9, bound as a KeyCode like the keyboard keys.
            HexenFormGamepadButton = Config.Bind("Abilities", "Jotun Witch form gamepad button", KeyCode.JoystickButton9,
                "Gamepad button (JoystickButton0-19) that turns the Jotun Witch form on and off, pressed with Epic Loot's ability modifier. None turns it off.");
            // The explicit Color type argument is needed because a Color32 default would otherwise
            // make the entry a Color32. The default converts implicitly by dividing each byte by
            // 255, so 191 becomes about 0.749 and the alpha of 82 becomes about 0.32.
            SpawnProtectionGroundColor = Config.Bind<Color>("Spawn protection view", "Ground color", new Color32(191, 51, 5, 82), "Color and transparency of protected ground.");
            SpawnProtectionStripeColor = Config.Bind("Spawn protection view", "Stripe color", new Color(1f, .22f, .02f, .62f), "Color and transparency of the border's bright stripes.");
            SpawnProtectionStripeShadowColor = Config.Bind("Spawn protection view", "Stripe shadow color", new Color(.3f, .05f, .005f, .28f), "Color and transparency of the border's dark stripes.");
            // Every late-biome entry below is synced. A value of 0 on the sight, alert and bow
            // ranges falls back to each creature's own range.
            LateBiomeSightRange = Config.Bind("Late-biome pressure", "Minimum sight range", 0f, Synced("Minimum sight distance in meters for Charred infantry and casters, northern skeletons, frozen greydwarves, Fryslings and Jotun warriors spawned in Ashlands or Deep North. Excludes tames and bosses. 0 uses the creature's usual range.", new AcceptableValueRange<float>(0f, 200f)));
            LateBiomeAlertRange = Config.Bind("Late-biome pressure", "Minimum alert range", 0f, Synced("Minimum distance in meters at which these creatures become alerted to a visible player. 0 uses the creature's usual range.", new AcceptableValueRange<float>(0f, 200f)));
            LateBiomeTargetMemory = Config.Bind("Late-biome pressure", "Target memory seconds", 30f, Synced("Seconds these creatures remember a target they can neither see nor hear.", new AcceptableValueRange<float>(1f, 3600f)));
            LateBiomeAttackTimeout = Config.Bind("Late-biome pressure", "Attack timeout seconds", 60f, Synced("Seconds these creatures pursue without attacking before giving up. Creatures hunting players are exempt.", new AcceptableValueRange<float>(1f, 3600f)));
            LateBiomeFastSpeed = Config.Bind("Late-biome pressure", "Fast pursuit speed multiplier", 1f, Synced("Walking and running speed multiplier for Charred twitchers, frozen greydwarves and Fryslings.", new AcceptableValueRange<float>(0.5f, 3f)));
            LateBiomeHeavySpeed = Config.Bind("Late-biome pressure", "Heavy infantry speed multiplier", 1f, Synced("Walking and running speed multiplier for Charred warriors, northern skeletons and Jotun warriors.", new AcceptableValueRange<float>(0.5f, 3f)));
            CharredBowRange = Config.Bind("Late-biome pressure", "Charred bow range", 0f, Synced("Minimum range in meters for Charred archers' ordinary bow attacks. 0 uses their usual range.", new AcceptableValueRange<float>(0f, 100f)));
            // A percentage from 0 to 5 of maximum health, not a 0–1 share.
            AshlandsBuildingWear = Config.Bind("Ashlands", "Building wear", 0.5f, Synced("Percent of maximum health that Ashlands heat takes about every 6 seconds from uncovered pieces that can catch fire, while a player is nearby. Ships, carts, planted Ashvines and pieces under a roof or inside a shield generator are spared. 0 turns it off.", new AcceptableValueRange<float>(0f, 5f)));
            // The three festival entries are synced booleans, so the server's choice decides for
            // everyone.
            YuleAllYear = Config.Bind("Festivals", "Yule items all year", false,
                Synced("Yuleklapps, the Yule tree, wreath and garland and mistletoe can be built all year, not only from 1 December to 6 January."));
            HalloweenAllYear = Config.Bind("Festivals", "Halloween items all year", false,
                Synced("The Jack-o-turnip can be built and the pointy hat crafted all year, not only from 1 October to 6 November."));
            MidsummerAllYear = Config.Bind("Festivals", "Midsummer items all year", false,
                Synced("The maypole can be built and the Midsummer crown crafted all year, not only from 1 June to 6 July."));
            // This entry is neither synced nor given a range, so BepInEx accepts any float here,
            // including a negative one.
            HarvestRadius = Config.Bind("Bulk interactions", "Harvest radius", 0f,
                "Radius in meters for PlantEasily harvesting, loose-loot pickup and cooking stations. Zero leaves the current radius unchanged. Pickup-range enchantments increase it.");
        }

        // True only when WorldPerformance returned a batch object and Initialize finished without
        // throwing past its own handlers. It stays false on headless servers, without
        // WorldPerformance, and after a startup exception.
        internal static bool StartupBatchCompleted { get; private set; }

        // Stays false while Initialize runs and turns true only after every gameplay patch has
        // been applied and finished. Every ReportFailure sets it back to false, and it gates all
        // per-frame work except character checkpoints.
        internal static bool Ready { get; private set; }

        // Bound in BindConfig like the fields above; only where they are declared differs.
        internal static ConfigEntry<string> DefaultChestPullingMode;
        internal static ConfigEntry<float> FloatingIceImpactMultiplier;
        internal static ConfigEntry<bool> YuleAllYear;
        internal static ConfigEntry<bool> HalloweenAllYear;
        internal static ConfigEntry<bool> MidsummerAllYear;

    // Unity calls this once when the chainloader creates the plugin component. DisabledFeatures is
    // set up before the try so that BeginWorldPerformanceBatch can record a batching failure into
    // it.
    private void Awake()
    {
        DisabledFeatures.Initialize(Logger);
        try
        {
            // A null batch is allowed in the using statement, which then skips Dispose. When it is
            // not null, Dispose closes the batch even if Initialize throws.
            IDisposable batch = BeginWorldPerformanceBatch();
            using (batch)
                Initialize();
            // Not reached when Initialize throws, so the flag stays false whenever the batch ended
            // on an exception.
            StartupBatchCompleted = batch != null;
        }
        catch (Exception exception)
        {
            // Only exceptions that escape Initialize's own guarded steps land here, for example
            // from binding the settings or from reporting unsupported plugins. GetBaseException
            // reports the innermost cause, not a wrapping exception.
            ReportFailure("Startup patch batch failed: " + exception.GetBaseException().Message);
        }
    }

    // Returns null, meaning no batch, when there is no graphics device (a headless dedicated
    // server) or when WorldPerformance is not loaded.
    private IDisposable BeginWorldPerformanceBatch()
    {
        if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null
            || !Chainloader.PluginInfos.TryGetValue("tenemo.WorldPerformance", out PluginInfo worldPerformance))
            return null;
        try
        {
            // Looks up a public method named BeginStartupPatchBatch that takes a single int, on
            // the loaded plugin instance's type. A missing instance or method gives null and no
            // batch.
            System.Reflection.MethodInfo method = worldPerformance.Instance?.GetType().GetMethod(
                "BeginStartupPatchBatch", new[] { typeof(int) });
            // Invoked with no target object and the argument 1. The result is cast to IDisposable,
            // so a non-disposable result throws and is handled below.
            return method == null ? null : (IDisposable)method.Invoke(null, new object[] { 1 });
        }
        catch (Exception exception)
        {
            // A failure here only turns off batching: it is recorded as a disabled feature and
            // startup continues unbatched, with no startup error.
            DisabledFeatures.Set("Startup patch batching", exception.GetBaseException().Message);
            return null;
        }
    }

    // Runs in stages. It binds the settings, then installs the migrations and protections, then
    // the integrations that must survive a failure, and then checks for unsupported plugins. Only
    // when startupError is still null does it install the gameplay patches. Each guarded step
    // reports its own failure and lets the later steps still run, except that the gameplay stage
    // is skipped once any failure exists.
    private void Initialize()
    {
        // Cleared first so that nothing gated by Ready runs on partial state while patches are
        // being installed.
        Ready = false;
        // Runs before any integration, because its Unsupported list is read after the durable
        // integrations to decide whether the gameplay stage may start.
        PluginIds.Inspect();
        BindConfig();
        // Durable integrations are patched under their own suffixed identifier; the main instance
        // takes over this variable just before the gameplay stage.
        Harmony harmony = new Harmony(Id + ".durable");
        // This local helper shadows the method's own name, so every two-argument Initialize call
        // below registers a type's setup with the shared integrations object and the Harmony
        // instance that harmony holds at the call. It reads the integrations field when called,
        // after the next line assigns it.
        void Initialize(Type type, Action<IntegrationPatches> initialize) => integrations.Initialize(type, initialize, harmony);
        integrations = new OptionalIntegrations(Logger);
        try
        {
            // Uses its own Harmony identifier, so the main instance's UnpatchSelf after a gameplay
            // failure leaves this handshake patched.
            IntegrationCompatibility.Initialize(new Harmony(Id + ".compatibility"), Logger);
        }
        catch (Exception exception)
        {
            ReportFailure("Integration handshake failed: " + exception.GetBaseException().Message);
        }
        // OnGUI draws only with explicit rectangles, so Unity's GUILayout pass is switched off and
        // OnGUI is not called again for layout events.
        useGUILayout = false;
        try
        {
            // Like the handshake, this migration and the enchantment migration below use their own
            // Harmony identifiers and stay patched if the gameplay stage is rolled back.
            LegacyStarterGear.Initialize(new Harmony(Id + ".legacy-starter"));
            Logger.LogInfo("Legacy Starter Gear migration enabled: saved IDs resolve to Meadows gear.");
        }
        catch (Exception exception)
        {
            ReportFailure("Legacy Starter Gear migration failed: " + exception.GetBaseException().Message);
        }
        try
        {
            EnchantmentMigration.Initialize(new Harmony(Id + ".enchantment-migration"), Logger);
        }
        catch (Exception exception)
        {
            ReportFailure("Enchantment migration gate failed: " + exception.GetBaseException().Message);
        }
        Harmony protection = new Harmony(Id + ".sacrifice");
        try
        {
            // Set up before its patch classes are applied, and inside the same guard, so a failure
            // in either one reports a single protection failure.
            FavoriteProtection.Initialize(Logger);
            // These classes are patched only here, under the separate ".sacrifice" Harmony
            // identifier. The collection loop at the end of Initialize skips them, so they are not
            // applied a second time and are not removed by UnpatchSelf.
            foreach (Type patchClass in ProtectionPatches)
            {
                // Forces each class's static initializer to run now, so an exception there
                // surfaces inside this guard and not at the first patched call.
                System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(patchClass.TypeHandle);
                // Applies the Harmony patch attributes declared on this class, and only that
                // class, to the protection instance.
                protection.CreateClassProcessor(patchClass).Patch();
            }
        }
        catch (Exception exception)
        {
            ReportFailure("Sacrifice, Disenchant, rune extraction and Salvage junk protection failed: " + exception.GetBaseException().Message);
        }
        try
        {
            // The world binding storage, refusal reason, records flush and checkpoint steps each
            // have their own guard, so one of them failing leaves the others installed.
            Initialize(typeof(JalsalinBindingStorage), patches => JalsalinBindingStorage.Initialize(patches, Logger));
        }
        catch (Exception exception)
        {
            ReportFailure("World binding storage failed: " + exception.GetBaseException().Message);
        }
        try
        {
            Initialize(typeof(JalsalinRefusalReason), JalsalinRefusalReason.Initialize);
        }
        catch (Exception exception)
        {
            ReportFailure("Jalsalin refusal reason failed: " + exception.GetBaseException().Message);
        }
        try
        {
            Initialize(typeof(DiscordConnectorRecords), patches => DiscordConnectorRecords.Initialize(patches, Logger));
            DiscordConnectorCheckpoint.Initialize(harmony, Logger);
        }
        catch (Exception exception)
        {
            ReportFailure("DiscordConnector records flush failed: " + exception.GetBaseException().Message);
        }
        try
        {
            // Receives this plugin component. Update keeps ticking checkpoints while their
            // integration is enabled, even after Ready has dropped because another step failed.
            Initialize(typeof(CharacterCheckpoints), patches => CharacterCheckpoints.Initialize(patches, Logger, this));
        }
        catch (Exception exception)
        {
            ReportFailure("Character checkpoints and verified shutdown failed: " + exception.GetBaseException().Message);
        }
        // These Discord steps share one guard, so an exception in one skips every later step in
        // the group while the earlier ones stay registered.
        try
        {
            // Lambdas that ignore the patches argument still register their type through the
            // helper, so the setup runs under the same integration bookkeeping.
            Initialize(typeof(DiscordBot), patches => DiscordBot.Initialize());
            Initialize(typeof(DeathFeedWithoutEmbed), patches => DeathFeedWithoutEmbed.Initialize(patches));
            Initialize(typeof(DiscordOnlyNotifications), patches => DiscordOnlyNotifications.Initialize(patches));
            Initialize(typeof(DiscordBotHeartbeat), patches => DiscordBotHeartbeat.Initialize(patches));
            Initialize(typeof(DiscordMentions), patches => DiscordMentions.Initialize(patches));
            Initialize(typeof(DiscordStartupHelp), patches => DiscordStartupHelp.Initialize(patches));
            Initialize(typeof(DiscordGatewayMessages), patches => DiscordGatewayMessages.Initialize(patches, Logger));
            Initialize(typeof(DiscordPlayerStatus), patches => DiscordPlayerStatus.Initialize(patches, Logger));
            Initialize(typeof(AchievementAnnouncements), patches => AchievementAnnouncements.Initialize(patches, Logger));
        }
        catch (Exception exception)
        {
            ReportFailure("DiscordBot integration failed: " + exception.GetBaseException().Message);
        }
        try
        {
            // Collects every type for which integrations.Durable returns true. Open generic types
            // and compiler-generated types are skipped, which excludes lambda closures and
            // iterator classes that carry no patch attributes of their own.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
                if (integrations.Durable(type) && !type.ContainsGenericParameters
                    && !type.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
                    integrations.Collect(type, harmony);
            // Applied with true before the startupError check, so these integrations are installed
            // even when the gameplay stage is skipped below.
            integrations.Apply(true);
        }
        catch (Exception exception)
        {
            ReportFailure("Durable integrations failed: " + exception.GetBaseException().Message);
        }
        // Each unsupported plugin problem becomes its own startup error line and also blocks the
        // gameplay stage.
        foreach (string problem in PluginIds.Unsupported)
            ReportFailure(problem);
        // Any failure reported so far stops here, leaving only the steps already installed and
        // Ready false.
        if (startupError != null) return;
        harmony = new Harmony(Id);
        try
        {
            // The gameplay setups run in this order and share one guard, so the first exception
            // abandons the remaining setups and leads to rollback. Each call registers under its
            // type, the same key that OptionalIntegrations.Enabled looks up later.
            Initialize(typeof(StarLevelSystem), patches => StarLevelSystem.Initialize());
            Initialize(typeof(StarLevelLocationNames), patches => StarLevelLocationNames.Initialize(patches));
            Initialize(typeof(SpiritRecordCapture), patches => SpiritRecordCapture.Initialize(patches));
            Initialize(typeof(NetworkPerformanceOwnership), patches => NetworkPerformanceOwnership.Initialize(patches));
            Initialize(typeof(DamageTextRange), patches => DamageTextRange.Initialize(patches));
            Initialize(typeof(EquipmentAndQuickSlots), patches => EquipmentAndQuickSlots.Initialize());
            Initialize(typeof(ServerCharacterTemplate), patches => ServerCharacterTemplate.Initialize());
            Initialize(typeof(CraftingHistory), patches => CraftingHistory.Initialize(patches, Logger));
            Initialize(typeof(TreasureProgression), patches => TreasureProgression.Initialize(patches, Logger));
            Initialize(typeof(WithheldEquipmentLog), patches => WithheldEquipmentLog.Initialize(patches, Logger));
            Initialize(typeof(FirstJoinEnrollment), patches => FirstJoinEnrollment.Initialize(patches, Logger));
            Initialize(typeof(PersistentFavorites), patches => PersistentFavorites.Initialize(patches, Logger));
            Initialize(typeof(QuickStackEquipmentSlots), patches => QuickStackEquipmentSlots.Initialize(patches, Logger));
            Initialize(typeof(QuickStackSorting), patches => QuickStackSorting.Initialize(patches, Logger));
            Initialize(typeof(ChestPullingDefaults), patches => ChestPullingDefaults.Initialize(patches));
            Initialize(typeof(QuickStackPullingMode), patches => QuickStackPullingMode.Initialize(patches, Logger));
            Initialize(typeof(QuickStackKey), patches => QuickStackKey.Initialize(patches, Logger));
            Initialize(typeof(PlantingGridModifier), patches => PlantingGridModifier.Initialize(patches, Logger));
            Initialize(typeof(PlantingGridSafety), patches => PlantingGridSafety.Initialize(patches));
            Initialize(typeof(QuickStackSingleItems), patches => QuickStackSingleItems.Initialize(patches));
            Initialize(typeof(QuickStackUnload), patches => QuickStackUnload.Initialize(patches));
            Initialize(typeof(AutoPickupKey), patches => AutoPickupKey.Initialize(patches, Logger));
            Initialize(typeof(GraveCarryWeight), patches => GraveCarryWeight.Initialize(patches, Logger));
            Initialize(typeof(BulkPickup), patches => BulkPickup.Initialize(patches));
            Initialize(typeof(ChestSupplyEligibility), patches => ChestSupplyEligibility.Initialize(patches));
            Initialize(typeof(BulkProcessing), patches => BulkProcessing.Initialize(patches));
            Initialize(typeof(BulkFermenting), patches => BulkFermenting.Initialize(patches));
            Initialize(typeof(StationInputPreviews), patches => StationInputPreviews.Initialize(patches));
            Initialize(typeof(StationInputFedo), patches => StationInputFedo.Initialize(patches));
            Initialize(typeof(StarDropRolls), patches => StarDropRolls.Initialize());
            Initialize(typeof(DropThatSyncCache), patches => DropThatSyncCache.Initialize(patches, Logger));
            Initialize(typeof(StarLootScaling), patches => StarLootScaling.Initialize(patches));
            Initialize(typeof(CreatureLootBalance), patches => CreatureLootBalance.Initialize(patches));
            Initialize(typeof(EpicLootStarRewards), patches => EpicLootStarRewards.Initialize(patches));
            Initialize(typeof(BossLoot), patches => BossLoot.Initialize(patches));
            Initialize(typeof(BountyLoot), patches => BountyLoot.Initialize(patches, Logger));
            Initialize(typeof(EliteRunestones), patches => EliteRunestones.Initialize(patches));
            Initialize(typeof(BossRewardStacks), patches => BossRewardStacks.Initialize(patches));
            Initialize(typeof(ServingTrayStacks), patches => ServingTrayStacks.Initialize(patches));
            Initialize(typeof(StackInventoryLifetime), patches => StackInventoryLifetime.Initialize(patches));
            Initialize(typeof(RuneStacks), patches => RuneStacks.Initialize(patches));
            Initialize(typeof(PotionBuffRefresh), patches => PotionBuffRefresh.Initialize(patches));
            Initialize(typeof(ChestRequestLifetime), patches => ChestRequestLifetime.Initialize(patches));
            Initialize(typeof(ChestRequestRoom), patches => ChestRequestRoom.Initialize(patches));
            Initialize(typeof(StackLabels), patches => StackLabels.Initialize(patches));
            Initialize(typeof(PlantHoverText), patches => PlantHoverText.Initialize());
            Initialize(typeof(BowVolleySound), patches => BowVolleySound.Initialize(this, Logger));
            Initialize(typeof(SameSoundLimit), patches => SameSoundLimit.Initialize(patches));
            Initialize(typeof(LoopingSoundLimit), patches => LoopingSoundLimit.Initialize(patches));
            Initialize(typeof(TotalArmor), patches => TotalArmor.Initialize(patches));
            Initialize(typeof(ShieldBalance), patches => ShieldBalance.Initialize());
            Initialize(typeof(AffixDisplayValues), patches => AffixDisplayValues.Initialize());
            Initialize(typeof(EffectTooltips), patches => EffectTooltips.Initialize());
            // The dungeon interior, grave chest, sleep pause and bow volley setups receive this
            // plugin component, as the checkpoints setup does.
            Initialize(typeof(DungeonInteriors), patches => DungeonInteriors.Initialize(patches, Logger, this));
            Initialize(typeof(DungeonOccupancy), patches => DungeonOccupancy.Initialize(patches));
            Initialize(typeof(NorthGraveChests), patches => NorthGraveChests.Initialize(Logger, this));
            Initialize(typeof(SoulEaterCap), patches => SoulEaterCap.Initialize(patches));
            Initialize(typeof(SpawnerDamageProtection), patches => SpawnerDamageProtection.Initialize(patches));
            Initialize(typeof(CreatureAreaDamage), patches => CreatureAreaDamage.Initialize(patches));
            Initialize(typeof(BountyTargetStrength), patches => BountyTargetStrength.Initialize(patches));
            Initialize(typeof(FreshCreatureSpawns), patches => FreshCreatureSpawns.Initialize(patches));
            Initialize(typeof(NightSpawnCleanup), patches => NightSpawnCleanup.Initialize(patches, Logger));
            Initialize(typeof(SummonedBats), patches => SummonedBats.Initialize(patches));
            Initialize(typeof(CreatureSpawnPlacement), patches => CreatureSpawnPlacement.Initialize(patches, Logger));
            Initialize(typeof(StarLevelModifierIcons), patches => StarLevelModifierIcons.Initialize(Logger));
            Initialize(typeof(SealColors), patches => SealColors.Initialize(patches));
            Initialize(typeof(MooseAntlers), patches => MooseAntlers.Initialize(patches));
            Initialize(typeof(BountyPlacement), patches => BountyPlacement.Initialize(patches, Logger));
            Initialize(typeof(BountyRecovery), patches => BountyRecovery.Initialize(patches, Logger));
            Initialize(typeof(CreatureSizeCompatibility), patches => CreatureSizeCompatibility.Initialize(patches));
            Initialize(typeof(StarLevelWorldBalance), patches => StarLevelWorldBalance.Initialize(patches));
            Initialize(typeof(NemesisMinibosses), patches => NemesisMinibosses.Initialize(patches));
            Initialize(typeof(NemesisScore), patches => NemesisScore.Initialize(patches, Logger));
            Initialize(typeof(SummonHealth), patches => SummonHealth.Initialize(patches));
            Initialize(typeof(NemesisOverheadHealthBars), patches => NemesisOverheadHealthBars.Initialize(patches));
            Initialize(typeof(NemesisHuntingPacks), patches => NemesisHuntingPacks.Initialize(patches, Logger));
            Initialize(typeof(NemesisFactions), patches => NemesisFactions.Initialize(patches));
            Initialize(typeof(LateBiomePressure), patches => LateBiomePressure.Initialize(patches));
            Initialize(typeof(BossStars), patches => BossStars.Initialize(patches));
            Initialize(typeof(StarLevelAuthority), patches => StarLevelAuthority.Initialize(patches));
            Initialize(typeof(SharedWeather), patches => SharedWeather.Initialize(patches));
            Initialize(typeof(WeatherParticles), patches => WeatherParticles.Initialize(patches));
            Initialize(typeof(AshlandsSeaLight), patches => AshlandsSeaLight.Initialize(patches));
            Initialize(typeof(HighAltitudeFog), patches => HighAltitudeFog.Initialize(patches));
            Initialize(typeof(ModerWindShift), patches => ModerWindShift.Initialize(patches));
            Initialize(typeof(ForsakenPowerRefresh), patches => ForsakenPowerRefresh.Initialize(patches));
            Initialize(typeof(TableUpgradeSettlement), patches => TableUpgradeSettlement.Initialize(patches));
            Initialize(typeof(PheromoneLevels), patches => PheromoneLevels.Initialize(patches));
            Initialize(typeof(NightLevelUpChances), patches => NightLevelUpChances.Initialize(patches));
            Initialize(typeof(EggStackLevels), patches => EggStackLevels.Initialize(patches));
            Initialize(typeof(DeathMessageFormatting), patches => DeathMessageFormatting.Initialize(patches, Logger));
            Initialize(typeof(EnglishItemNames), patches => EnglishItemNames.Initialize(patches));
            Initialize(typeof(DiscordSystemMessages), patches => DiscordSystemMessages.Initialize(patches));
            Initialize(typeof(ServerWideChat), patches => ServerWideChat.Initialize(patches));
            Initialize(typeof(BlockAfterArmor), patches => BlockAfterArmor.Initialize(patches));
            Initialize(typeof(CreatureStrengthBlocks), patches => CreatureStrengthBlocks.Initialize(patches));
            Initialize(typeof(DamageTakenEffects), patches => DamageTakenEffects.Initialize(patches));
            Initialize(typeof(MeadCooldown), patches => MeadCooldown.Initialize(patches));
            Initialize(typeof(BountifulHarvestPicks), patches => BountifulHarvestPicks.Initialize(patches));
            Initialize(typeof(StaggerDuration), patches => StaggerDuration.Initialize(patches));
            Initialize(typeof(EquipmentTiming), patches => EquipmentTiming.Initialize(patches));
            Initialize(typeof(CookingProgress), patches => CookingProgress.Initialize(patches));
            Initialize(typeof(CreatureMeleeReach), patches => CreatureMeleeReach.Initialize(patches));
            Initialize(typeof(KrigenCharge), patches => KrigenCharge.Initialize(patches));
            Initialize(typeof(WaterExits), patches => WaterExits.Initialize(patches));
            Initialize(typeof(CreatureReachability), patches => CreatureReachability.Initialize(patches));
            Initialize(typeof(TameRiding), patches => TameRiding.Initialize(patches, Config));
            Initialize(typeof(SummonOwnership), patches => SummonOwnership.Initialize(patches));
            Initialize(typeof(SummonNames), patches => SummonNames.Initialize(patches));
            Initialize(typeof(HexenCollateralDamage), patches => HexenCollateralDamage.Initialize(patches));
            Initialize(typeof(SummonedFollowers), patches => SummonedFollowers.Initialize(patches));
            Initialize(typeof(SleepEnemyPause), patches => SleepEnemyPause.Initialize(patches, Logger, this));
            Initialize(typeof(FastSleep), patches => FastSleep.Initialize(patches));
            Initialize(typeof(SummonDismissal), patches => SummonDismissal.Initialize(patches));
            Initialize(typeof(SummonDungeonTravel), patches => SummonDungeonTravel.Initialize(patches));
            Initialize(typeof(ProtectionCasterExperience), patches => ProtectionCasterExperience.Initialize(patches));
            Initialize(typeof(ProtectionBubble), patches => ProtectionBubble.Initialize(patches));
            Initialize(typeof(CorpseRotKillCredit), patches => CorpseRotKillCredit.Initialize(patches));
            Initialize(typeof(RangedHitConfirmation), patches => RangedHitConfirmation.Initialize(patches, Logger));
            Initialize(typeof(MeteorFlight), patches => MeteorFlight.Initialize(patches));
            Initialize(typeof(MeteorTiming), patches => MeteorTiming.Initialize(patches));
            Initialize(typeof(PerTargetSkillXp), patches => PerTargetSkillXp.Initialize(patches));
            Initialize(typeof(EpicLootSkillLevels), patches => EpicLootSkillLevels.Initialize(patches));
            Initialize(typeof(ResourcePools), patches => ResourcePools.Initialize(patches));
            Initialize(typeof(InspirationAwards), patches => InspirationAwards.Initialize(patches));
            Initialize(typeof(WeaponMistRange), patches => WeaponMistRange.Initialize(patches));
            Initialize(typeof(TerrainBrushSnow), patches => TerrainBrushSnow.Initialize(patches));
            Initialize(typeof(FedoHudPosition), patches => FedoHudPosition.Initialize(patches));
            Initialize(typeof(FedoHudSkills), patches => FedoHudSkills.Initialize(Logger));
            Initialize(typeof(FedoHudPreferences), patches => FedoHudPreferences.Initialize(Logger));
            Initialize(typeof(CombatStatsSettings), patches => CombatStatsSettings.Initialize(Logger));
            Initialize(typeof(CombatStatsDps), patches => CombatStatsDps.Initialize(patches, Logger));
            Initialize(typeof(FedoHudDeaths), patches => FedoHudDeaths.Initialize(patches));
            Initialize(typeof(ShipStatsHelm), patches => ShipStatsHelm.Initialize(patches));
            Initialize(typeof(BetterUiProgressLog), patches => BetterUiProgressLog.Initialize(patches));
            Initialize(typeof(CookingTooltips), patches => CookingTooltips.Initialize(patches));
            Initialize(typeof(BetterUiCharacterLayout), patches => BetterUiCharacterLayout.Initialize(patches));
            Initialize(typeof(InventoryIconLifetime), patches => InventoryIconLifetime.Initialize(patches));
            Initialize(typeof(FedoHudCooking), patches => FedoHudCooking.Initialize(patches));
            Initialize(typeof(ArmorDisplay), patches => ArmorDisplay.Initialize(patches));
            Initialize(typeof(SkillNotifications), patches => SkillNotifications.Initialize(patches, Logger));
            Initialize(typeof(EmergencyBackupRestore), patches => EmergencyBackupRestore.Initialize(patches, Logger));
            Initialize(typeof(LogoutInventory), patches => LogoutInventory.Initialize(patches));
            Initialize(typeof(CoinIncomeChannel), patches => CoinIncomeChannel.Initialize(Logger));
            Initialize(typeof(ItemActivityChannel), patches => ItemActivityChannel.Initialize(Logger));
            Initialize(typeof(SendWindow), patches => SendWindow.Initialize(patches, Logger));
            Initialize(typeof(KeepLitFires), patches => KeepLitFires.Initialize(patches, Logger));
            Initialize(typeof(EpicLootChestItems), patches => EpicLootChestItems.Initialize(patches));
            Initialize(typeof(EpicLootServerItems), patches => EpicLootServerItems.Register());
            Initialize(typeof(DeferredChestLoot), patches => DeferredChestLoot.Initialize(patches, Logger));
            Initialize(typeof(ChestSupplySwitch), patches => ChestSupplySwitch.Initialize(patches, Logger));
            Initialize(typeof(AttachedCartMaterials), patches => AttachedCartMaterials.Initialize(patches, Logger));
            Initialize(typeof(BuildMaterialPull), patches => BuildMaterialPull.Initialize(patches, Logger));
            Initialize(typeof(CraftyBoxesUnload), patches => CraftyBoxesUnload.Initialize(patches, Logger));
            Initialize(typeof(SailingShipHealth), patches => SailingShipHealth.Initialize());
            Initialize(typeof(HelmSimulation), patches => HelmSimulation.Initialize(patches, Logger));
            Initialize(typeof(PiecePlacement), patches => PiecePlacement.Initialize(patches));
            Initialize(typeof(FestivalItems), patches => FestivalItems.Initialize(patches));
            Initialize(typeof(SailingDeathPenalty), patches => SailingDeathPenalty.Initialize(patches));
            Initialize(typeof(StoreAndCraftInventory), patches => StoreAndCraftInventory.Initialize(patches));
            Initialize(typeof(ComfortRoomPanel), patches => ComfortRoomPanel.Initialize(patches, Logger));
            Initialize(typeof(ComfortChipGain), patches => ComfortChipGain.Initialize(patches, Logger));
            Initialize(typeof(ComfortChipRefresh), patches => ComfortChipRefresh.Initialize(patches, Logger));
            Initialize(typeof(ComfortBuildActions), patches => ComfortBuildActions.Initialize(patches));
            Initialize(typeof(ComfortPlateHiding), patches => ComfortPlateHiding.Initialize(patches, Logger));
            Initialize(typeof(ComfortBadgeRefresh), patches => ComfortBadgeRefresh.Initialize(harmony, Logger));
            Initialize(typeof(StationCapacity), patches => StationCapacity.Initialize(patches));
            Initialize(typeof(BeehiveQueenBees), patches => BeehiveQueenBees.Initialize(patches, Logger));
            Initialize(typeof(ChestWithdrawal), patches => ChestWithdrawal.Initialize(Logger));
            Initialize(typeof(ConfirmedMaterials), patches => ConfirmedMaterials.Initialize());
            Initialize(typeof(ChestHotbarTransfer), patches => ChestHotbarTransfer.Initialize(patches));
            Initialize(typeof(CopiedIndestructibleItems), patches => CopiedIndestructibleItems.Initialize(patches));
            Initialize(typeof(QuickCartKey), patches => QuickCartKey.Initialize(patches, Logger));
            Initialize(typeof(AmmoCountBadge), patches => AmmoCountBadge.Initialize(patches, Logger));
            Initialize(typeof(ServerListQueries), patches => ServerListQueries.Initialize(patches));
            Initialize(typeof(ModSettingsCaption), patches => ModSettingsCaption.Initialize(patches));
            Initialize(typeof(CraftingBonus), patches => CraftingBonus.Initialize(patches, Logger));
            Initialize(typeof(CraftingAmountReset), patches => CraftingAmountReset.Initialize(patches, Logger));
            Initialize(typeof(CraftingMaxAmount), patches => CraftingMaxAmount.Initialize(patches, Logger));
            Initialize(typeof(CraftingTutorialOverlay), patches => CraftingTutorialOverlay.Initialize(patches, Logger));
            Initialize(typeof(CraftingRecipeTooltips), patches => CraftingRecipeTooltips.Initialize(patches, Logger));
            Initialize(typeof(CraftingFavoritesIndicator), patches => CraftingFavoritesIndicator.Initialize(patches, Logger));
            Initialize(typeof(CraftedAnvil), patches => CraftedAnvil.Initialize(patches));
            Initialize(typeof(CraftingUncraftedFilter), patches => CraftingUncraftedFilter.Initialize(patches, Logger));
            Initialize(typeof(EnchantingTableFeatures), patches => EnchantingTableFeatures.Initialize(Logger));
            Initialize(typeof(RecallPriority), patches => RecallPriority.Initialize(patches));
            Initialize(typeof(RecallRecovery), patches => RecallRecovery.Initialize(patches));
            Initialize(typeof(ThrownWeaponToolTier), patches => ThrownWeaponToolTier.Initialize(patches));
            Initialize(typeof(DeathAttribution), patches => DeathAttribution.Initialize(patches));
            Initialize(typeof(DeathLeaderboard), patches => DeathLeaderboard.Initialize(patches, Logger));
            Initialize(typeof(CoilingVenomImmunity), patches => CoilingVenomImmunity.Initialize(patches));
            Initialize(typeof(CoilingVenomPacing), patches => CoilingVenomPacing.Initialize(patches));
            Initialize(typeof(SetEffectFriendlyFire), patches => SetEffectFriendlyFire.Initialize(patches));
            Initialize(typeof(SetEitrRegeneration), patches => SetEitrRegeneration.Initialize(patches));
            Initialize(typeof(SummonLifesteal), patches => SummonLifesteal.Initialize(patches));
            Initialize(typeof(HexenFormControls), patches => HexenFormControls.Initialize(patches));
            Initialize(typeof(HexenFormCombat), patches => HexenFormCombat.Initialize(patches));
            Initialize(typeof(HexenFormToggle), patches => HexenFormToggle.Initialize(patches));
            Initialize(typeof(VanishHunters), patches => VanishHunters.Initialize(patches));
            Initialize(typeof(HelsHarvestRaises), patches => HelsHarvestRaises.Initialize(patches));
            Initialize(typeof(SpellbladeMagicSwords), patches => SpellbladeMagicSwords.Initialize(patches));
            Initialize(typeof(QuarryMarkInFlight), patches => QuarryMarkInFlight.Initialize(patches));
            Initialize(typeof(EarthshakerWeaponDamage), patches => EarthshakerWeaponDamage.Initialize(patches));
            Initialize(typeof(UndyingGrace), patches => UndyingGrace.Initialize(patches));
            // Collects every remaining eligible type for the main Harmony instance. It skips the
            // protection classes, which already carry their own patches, along with open generic
            // and compiler-generated types.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes())
                if (!ProtectionPatches.Contains(type) && !type.ContainsGenericParameters
                    && !type.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
                    integrations.Collect(type, harmony);
            // Runs after collection and before the patches are applied.
            InvalidTemperRecipes.Initialize();
            // Applied with false to mark the gameplay set, separate from the durable set applied
            // earlier with true.
            integrations.Apply(false);
            integrations.Finish();
            // Reached only when every setup, collection, apply and finish step above has
            // succeeded. From here on, Update and LateUpdate run their Ready-gated work.
            Ready = true;
            Logger.LogInfo("Progression fixes loaded for EpicLoot 0.15.6.");
        }
        catch (Exception exception)
        {
            // Rollback is attempted first and is guarded on its own, so a rollback failure is
            // reported and the original failure is still reported and logged after it.
            try { integrations.Rollback(); }
            catch (Exception rollback) { ReportFailure("Integration rollback failed: " + rollback.GetBaseException().Message); }
            ReportFailure("Gameplay patches failed: " + exception.GetBaseException().Message);
            // Logs the whole exception with its stack trace, while the reported reason carries
            // only the innermost message.
            Logger.LogError(exception);
            // Removes every patch under the main identifier, which holds only gameplay patches,
            // but not the durable patches or others under the suffixed identifiers.
            harmony.UnpatchSelf();
        }
    }

    // Ready-gated ticks run every frame only after a complete startup. The leaderboard tick runs
    // before the checkpoint tick, and the other channels and dungeon and recall ticks run after
    // it, in the order listed.
    private void Update()
    {
        if (Ready)
        {
            SimulationPresets.InitializePreference();
            DeathLeaderboard.Tick();
        }
        // Gated on its own integration's state, not on Ready, so periodic character saves continue
        // after a gameplay-stage failure as long as checkpoints were installed.
        if (OptionalIntegrations.Enabled(typeof(CharacterCheckpoints)))
            CharacterCheckpoints.Tick();
        if (Ready)
        {
            CoinIncomeChannel.Tick();
            ItemActivityChannel.Tick();
            RefinementRolls.Tick();
            DungeonOccupancy.Tick();
            SummonDungeonTravel.Tick();
            DungeonInteriors.Tick();
            RecallRecovery.Tick();
            RangedHitConfirmation.Cleanup();
            MeteorTiming.Tick();
            SpawnProtectionOverlay.Tick();
        }
    }

    // Unity runs LateUpdate after every script's Update for the frame, so the flush sees all
    // awards recorded earlier in that frame.
    private void LateUpdate()
    {
        if (Ready) PerTargetSkillXp.FlushFrameAwards();
    }

    // Every failure drops Ready and is kept. A first reason "A" followed by "B" leaves
    // startupError as "A\nB", and each reason is also logged on its own.
    private void ReportFailure(string reason)
    {
        Ready = false;
        startupError = startupError == null ? reason : startupError + "\n" + reason;
        Logger.LogError(reason);
    }

    // Draws nothing on a dedicated server. Before ZNet exists, for example in the main menu, the
    // check does not apply, so startup errors show there.
    private void OnGUI()
    {
        if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
        string problem;
        // A startup error takes precedence over saved-data problems. Data problems appear only
        // when at least one of the three Problem values is not null, and only the non-null ones
        // are joined into the text.
        if (startupError != null)
            problem = "EpicLoot Progression Fix failed to initialize\n" + startupError
                + "\nCheck the game log and repair the mod installation before playing.";
        else if (CraftingHistory.Problem == null && PersistentFavorites.Problem == null && RecallRecovery.Problem == null)
            return;
        else problem = "EpicLoot Progression Fix could not read this character's saved data\n"
                + string.Join("\n", new[] { CraftingHistory.Problem, PersistentFavorites.Problem, RecallRecovery.Problem }.Where(x => x != null))
                + "\nAsk the server owner to restore the saved character data.";
        // A new style copied from the skin's box each time OnGUI runs, so changing its color and
        // font does not alter the shared skin.
        GUIStyle box = new GUIStyle(GUI.skin.box)
        {
            wordWrap = true,
            fontSize = 16,
            alignment = TextAnchor.MiddleCenter
        };
        box.normal.textColor = Color.yellow;
        GUIContent content = new GUIContent(problem);
        // Fills the screen width minus 20-pixel margins on each side, but never goes below 260: a
        // 1920-wide screen gives 1880, and a 200-wide screen still gives 260.
        float width = Math.Max(260, Screen.width - 40);
        // The wrapped text height is raised to at least 120 and capped at the screen height minus
        // 40, and that cap is never below 120. On a 1080-high screen, text 90 high gives 120 and
        // text 2000 high gives 1040.
        float height = Math.Min(Math.Max(120f, box.CalcHeight(content, width)), Math.Max(120f, Screen.height - 40f));
        // Drawn at a fixed 20-pixel offset from the top-left corner; text beyond the capped height
        // is not scrolled.
        GUI.Box(new Rect(20f, 20f, width, height), content, box);
    }

        // Patched in Initialize under the ".sacrifice" Harmony identifier and excluded from the
        // general collection loop. A class added here moves from the main patch set to that
        // separate one, and it then survives the main instance's UnpatchSelf.
        private static readonly Type[] ProtectionPatches =
        {
            typeof(RecheckSacrificeSelection),
            typeof(PersonalSacrificeList),
            typeof(RecheckRuneSelection),
            typeof(PersonalExtractItemList),
            typeof(RecheckDisenchantSelection),
            typeof(PersonalDisenchantList),
            typeof(SalvageJunkRecipeCounts),
            typeof(SalvageJunkMaterialScope),
            typeof(SalvageJunkInventoryCounts),
            typeof(SalvageJunkInventoryPayment),
            typeof(RecheckSalvageJunk),
        };
    }
}
