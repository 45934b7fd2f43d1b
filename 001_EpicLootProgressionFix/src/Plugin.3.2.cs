/*
 * Binds this plugin's configuration and installs its Harmony patches in stages, then drives
 * per-frame ticks and an on-screen error box. Awake binds every entry first. It then installs
 * several independent patch groups, each under its own Harmony id and inside its own try, and any
 * failure in them is recorded through ReportFailure without stopping the others. Any recorded
 * failure skips the main gameplay stage. That stage calls each feature's Initialize in a fixed
 * order, then runs static constructors and applies [HarmonyPatch] classes found by scanning the
 * assembly; only a complete pass sets Ready, and a throw rolls back every patch made under the
 * main id. Ready gates the Update and LateUpdate ticks, while OnGUI shows non-dedicated players
 * either the accumulated startup errors or the Problem messages of three features.
 */
using System;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Utils;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // BepInPlugin gives the GUID, display name and version BepInEx loads this plugin under. The
    // EpicLoot dependency is declared with a version string, which makes it a hard dependency with
    // a minimum version; Jotunn is declared hard explicitly, and BepInEx skips this plugin if
    // either is missing. Each soft dependency only orders loading: when installed it loads before
    // this plugin, and when absent this plugin still loads. Jotunn's NetworkCompatibility setting
    // requires the mod on the server and every client, with versions matching down to the patch
    // number.
    [BepInPlugin(Id, "EpicLoot Progression Fix", Version)]
    [BepInDependency("randyknapp.mods.epicloot", "0.14.13")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("randyknapp.mods.equipmentandquickslots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.servercharacters", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("asharppen.valheim.drop_that", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.StarLevelSystem", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("RustyMods.DiscordBot", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("nwesterhausen.DiscordConnector", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("fedo.hud", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("ezomic.valheim.jalsalin", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuAntiArthriticCrafting", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Searica.Valheim.SkilledCarryWeight", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("hardwire99.comfortme", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.AmmoCount", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.FastLink", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.orianaventure.mod.LogoutTweaks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("TastyChickenLegs.NoSmokeStayLit", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MK_BetterUI", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEasily", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ItemStacksItemWeights", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.MultiUserChest", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.sailing", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("digitalroot.mods.betterWisps", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("dethkube.Valheim.FortifySkillsReborn", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        // Id also names the Harmony instance of the main gameplay stage in Awake, so UnpatchSelf
        // there removes exactly that stage's patches. The earlier stages use their own ids and
        // survive such a rollback.
        public const string Id = "valheim.epiclootprogressionfix";
        public const string Version = "0.1.283";

        // These entries are internal static, so any type in the assembly can reach them. Each
        // stays null until BindConfig assigns it at the start of Awake, and any read before that
        // point would see null.
        internal static ConfigEntry<bool> DungeonInteriorResets;
        internal static ConfigEntry<int> CharacterCheckpointMinutes;
        internal static ConfigEntry<float> EpicLootStarRewardIncrease;
        internal static ConfigEntry<float> RestedDelayMultiplier;
        internal static ConfigEntry<float> AndvaranautSearchRadius;
        internal static ConfigEntry<float> AndvaranautFacingAngle;
        internal static ConfigEntry<float> AndvaranautMaxRange;
        internal static ConfigEntry<bool> DiscordAchievements;
        internal static ConfigEntry<bool> DailyDeathLeaderboard;
        internal static ConfigEntry<bool> DeathLeaderboardDryRun;
        internal static ConfigEntry<bool> CoinIncomeEnabled;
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
        internal static ConfigEntry<float> CreatureOwnershipRadius;
        internal static ConfigEntry<float> LootBonusRadius;
        internal static ConfigEntry<int> FullLoadingLevel;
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
        internal static ConfigEntry<float> ShieldBlockArmorMultiplier;
        internal static ConfigEntry<float> ShieldBlockForceMultiplier;
        internal static ConfigEntry<float> RoundShieldParryIncrease;
        internal static ConfigEntry<float> BucklerParryIncrease;
        internal static ConfigEntry<float> StaggerHealthShare;
        internal static ConfigEntry<float> BaseParryWindow;
        internal static ConfigEntry<bool> SmeltingRequiresBosses;
        internal static ConfigEntry<float> ShipZoomDistance;
        internal static ConfigEntry<float> LandZoomMultiplier;
        internal static ConfigEntry<float> DamageTextDistance;
        internal static ConfigEntry<float> OwnDamageTextDistance;
        internal static ConfigEntry<float> OffsetAttackVolume;
        internal static ConfigEntry<KeyCode> SpawnProtectionToggleKey;
        internal static ConfigEntry<Color> SpawnProtectionGroundColor;
        internal static ConfigEntry<Color> SpawnProtectionStripeColor;
        internal static ConfigEntry<Color> SpawnProtectionStripeShadowColor;
        internal static ConfigEntry<float> HarvestRadius;
        internal static ConfigEntry<float> FloatingIceImpactMultiplier;
        internal static ConfigEntry<float> LateBiomeSightRange;
        internal static ConfigEntry<float> LateBiomeAlertRange;
        internal static ConfigEntry<float> LateBiomeTargetMemory;
        internal static ConfigEntry<float> LateBiomeAttackTimeout;
        internal static ConfigEntry<float> LateBiomeFastSpeed;
        internal static ConfigEntry<float> LateBiomeHeavySpeed;
        internal static ConfigEntry<float> CharredBowRange;
        // Ready is false from the start of Awake until every startup stage has succeeded, and
        // ReportFailure clears it again. While it is false, Update and LateUpdate run none of
        // their ticks.
        internal static bool Ready { get; private set; }
        // These patch classes are applied under their own Harmony id ahead of the main stage. The
        // main stage's assembly scan skips exactly these types, so they are not processed a second
        // time under the main id and stay applied if that stage is rolled back.
        private static readonly Type[] ProtectionPatches =
        {
            typeof(RecheckSacrificeSelection), typeof(PersonalSacrificeList),
            typeof(RecheckRuneExtraction), typeof(PersonalExtractItemList),
            typeof(RecheckDisenchantSelection), typeof(PersonalDisenchantList),
            typeof(SalvageJunkRecipeCounts), typeof(SalvageJunkMaterialScope),
            typeof(SalvageJunkInventoryCounts), typeof(SalvageJunkInventoryPayment),
            typeof(RecheckSalvageJunk)
        };
        // Null while every startup step has succeeded; otherwise it holds the failure reasons,
        // separated by newlines, in the order they failed. A non-null value skips the main
        // gameplay stage and makes OnGUI draw the error box.
        private string startupError;
        // Builds the description for a server-controlled entry. It appends a visible suffix to the
        // text, passes the optional range validator through, and sets Jotunn's IsAdminOnly flag,
        // which has the server's value sent to clients and limits changes to admins. Entries bound
        // with a plain string or ConfigDescription do not go through here and stay local to each
        // machine.
        private static ConfigDescription Synced(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text + " [Synced with Server]", range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
        }

        // Config.Bind returns the saved value when the section and key already exist and the
        // default otherwise, so renaming either one starts that setting over from its default. An
        // AcceptableValueRange clamps an out-of-range value to its nearest bound, both when the
        // file is read and when the value is set.
        private void BindConfig()
        {
            // The default of 1 leaves collision damage as the game has it. The validator accepts 0
            // to 100, so the multiplier can also scale that damage down to nothing.
            FloatingIceImpactMultiplier = Config.Bind("Ships",
                "Floating ice impact damage multiplier", 1f,
                Synced("Multiplies only the ship's native collision damage when it hits destructible IceShelf floes. Ice damage, collision speed scaling, thresholds and intervals are unchanged.", new AcceptableValueRange<float>(0f, 100f)));
            CoinIncomeEnabled = Config.Bind("Private coin income", "Enabled", true,
                Synced("Record currency transactions privately on the dedicated server. Client observations are sent only to the server; no leaderboard, HUD or Discord messages. Requires ServerCharacters."));
            DungeonInteriorResets = Config.Bind("Dungeons", "Interior-only resets", true,
                Synced("Replace StarLevelSystem's automatic location sweep with resets of the configured Dungeons group's interiors. New and refreshed interiors start their timer on first entry; existing saved timers are preserved. Exteriors and stored belongings are preserved. Occupied interiors stay due and reset after players leave."));
            // This entry uses a plain ConfigDescription rather than Synced, so each machine keeps
            // its own value. The 1–60 range clamps a saved 0 up to 1 minute.
            CharacterCheckpointMinutes = Config.Bind("Characters", "Checkpoint interval minutes", 5,
                new ConfigDescription("Dedicated server: request and verify a complete character save at this interval, independently of world saves.", new AcceptableValueRange<int>(1, 60)));
            // Worked example with the default 0.1: a creature with 8 stars gets (8 − 5) × 0.1 =
            // 0.3, meaning 30% more rolls and high-rarity weight, and a creature with 5 or fewer
            // stars gets nothing extra. The 0–1 range caps the share per star at a full extra
            // 100%.
            EpicLootStarRewardIncrease = Config.Bind("Creature loot", "Reward increase per star above five", 0.1f,
                Synced("Each star above five adds this share of EpicLoot rolls and Legendary/Mythic/Ancient rarity weight. 0.1 gives 50% more rolls and high-rarity weight at ten stars. Rarity weights are normalized before Luck; bosses and chests are unchanged. Stars above 150 use the 150-star bonus.", new AcceptableValueRange<float>(0f, 1f)));
            // The three leaderboard entries take a bare string description, so they are neither
            // synced nor range-checked. Only the report hour further down uses a
            // ConfigDescription, and only to carry its 0–23 range.
            DailyDeathLeaderboard = Config.Bind("Death leaderboard", "Enabled", true,
                "Dedicated server only: report the preceding 24 hours of deaths at 06:00 Europe/Warsaw through DiscordConnector's primary webhook. Restart after changing.");
            DeathLeaderboardDryRun = Config.Bind("Death leaderboard", "Dry run", false,
                "Dedicated server only: preview reports in the log without contacting Discord. Uses separate delivery state. Restart after changing.");
            DiscordAchievements = Config.Bind("Achievements", "Discord announcements", true,
                Synced("Announce new achievements in English through DiscordBot's server chat webhook. Excludes startup and retroactive unlocks."));
            // The 0–1 range means the multiplier can only shorten the wait. For example, 0.25
            // leaves a quarter of the native delay, and 1 leaves it unchanged.
            RestedDelayMultiplier = Config.Bind("Resting", "Rested delay multiplier", 1f,
                Synced("Multiplier for the time spent resting before Rested activates. 0.5 halves the wait. Does not alter comfort or buff duration.", new AcceptableValueRange<float>(0f, 1f)));
            // The three distance settings and the three ping intervals work together. Worked
            // example: radius 1000 m, max range 3000 m, slowest 8 s, radius ping 1 s, nearest 0.5
            // s. A facing ping at 2000 m lies halfway between max range and radius, giving 8 + (1
            // − 8) × 0.5 = 4.5 s. A near ping at 500 m lies halfway between target and radius,
            // giving 0.5 + (1 − 0.5) × 0.5 = 0.75 s.
            AndvaranautSearchRadius = Config.Bind("Andvaranaut", "Search radius", 1000f,
                Synced("Within this many meters of the wearer's nearest unfound treasure or accepted bounty, Andvaranaut pings on its own, at the search radius ping interval at this distance and faster in proportion down to the nearest ping interval at the target. Farther away, the facing angle applies. 0 uses the facing ping at every distance.", new AcceptableValueRange<float>(0f, 10000f)));
            // The 0–90 degree bound keeps the facing cone no wider than a half-circle to either
            // side of the view direction.
            AndvaranautFacingAngle = Config.Bind("Andvaranaut", "Facing angle", 30f,
                Synced("Beyond the search radius, Andvaranaut pings while the wearer looks within this many degrees of the target's direction: at the slowest ping interval at the max range, quickening in proportion to the search radius ping interval at the search radius, and never sooner, so looking away only lengthens the gap. With no max range it keeps the slowest ping interval. 0 turns this ping off; with both settings at 0 the ring stays quiet.", new AcceptableValueRange<float>(0f, 90f)));
            AndvaranautMaxRange = Config.Bind("Andvaranaut", "Max range", 0f,
                Synced("Andvaranaut leads the wearer only to an unfound treasure or accepted bounty within this many meters and stays quiet about any farther away. Its facing pings repeat slowest at this distance. 0 sets no limit.", new AcceptableValueRange<float>(0f, 10000f)));
            // Each bound is range-checked on its own, from 0 to 1000. The described relation
            // between minimum and maximum appears only in the entry text.
            CreatureSpawnMinimum = Config.Bind("Creatures", "Ordinary spawn minimum", 80f,
                Synced("Minimum distance in meters to an ordinary AI biome spawn's group center. Replaces native 40 or 50 to 80 meter ranges; preserves group spread and other spawn rules.", new AcceptableValueRange<float>(0f, 1000f)));
            CreatureSpawnMaximum = Config.Bind("Creatures", "Ordinary spawn maximum", 120f,
                Synced("Maximum distance in meters to an ordinary AI biome spawn's group center. Group members may appear farther out by their existing group spread. Set at least the minimum.", new AcceptableValueRange<float>(0f, 1000f)));
            CreatureOwnershipRadius = Config.Bind("Creatures", "Ownership radius", 200f,
                Synced("AI creatures and creature spawners retain a connected owner within this horizontal distance from that player's reference position, while the required near sector is loaded. Other objects keep native ownership rules.", new AcceptableValueRange<float>(0f, 1000f)));
            // The validator allows only the game's loading levels 0 through 5. Because the entry
            // is Synced, clients receive the server's level.
            FullLoadingLevel = Config.Bind("World loading", "Full loading level", 4,
                Synced("Native full simulation loading level required for the server and every connected client. This changes the session's negotiated range, not saved graphics preferences. Level 4 negotiates 69 near sectors; clients refine object instances around the ownership radius with preload margins while distant terrain follows the total range.", new AcceptableValueRange<int>(0, 5)));
            // SettingChanged fires whenever the value changes, including a change made while a
            // world is running. The null check skips the call when no network session exists, for
            // example at the main menu; otherwise the new level is handed to ZNet's handshake
            // method at once.
            FullLoadingLevel.SettingChanged += (_, __) =>
            {
                if (ZNet.instance != null) ZNet.instance.SimulationDistanceServerHandshake();
            };
            // The lower bound of 0.1 hour equals six minutes of world time.
            DroppedItemLifetimeHours = Config.Bind("Dropped items", "Lifetime hours", 3f,
                Synced("Hours of world time a dropped item lasts before the game removes it. As in the game, an item inside a base, within 25 m of a player, in tar or part of a build stays. The game's own lifetime is 1 hour, which a night's sleep could skip at once.", new AcceptableValueRange<float>(0.1f, 1000f)));
            LootBonusRadius = Config.Bind("Creature loot", "Equipment bonus radius", 200f,
                Synced("Riches, Luck and Lucky Loot count players within this many meters of the drop. Keeps EpicLoot's distance measurement, boundary, stacking, chances and payout limits.", new AcceptableValueRange<float>(0f, 1000f)));
            OozerLuckyLootExclusions = Config.Bind("Creature loot", "Oozer Lucky Loot exclusions", "",
                Synced("Comma-separated character names. While any of them is within the equipment bonus radius of a dying oozer, no one's Lucky Loot applies to it, whoever wears the stones, so it neither multiplies the oozer's blobs and items nor adds bonus magic rolls. Every other creature, including the released blobs, is unchanged."));
            // The three ping intervals share the 0.1–60 second range. With the defaults, near
            // pings speed up from 1 s at the search radius to 0.5 s at the target.
            AndvaranautSlowestPing = Config.Bind("Andvaranaut", "Slowest ping interval", 8f,
                Synced("Seconds between facing pings at the max range, or at every distance beyond the search radius without a max range.", new AcceptableValueRange<float>(0.1f, 60f)));
            AndvaranautSearchRadiusPing = Config.Bind("Andvaranaut", "Search radius ping interval", 1f,
                Synced("Seconds between pings at the search radius. Facing pings quicken toward it from the max range, and near pings slow to it from the target.", new AcceptableValueRange<float>(0.1f, 60f)));
            AndvaranautNearestPing = Config.Bind("Andvaranaut", "Nearest ping interval", 0.5f,
                Synced("Seconds between near pings at the target itself.", new AcceptableValueRange<float>(0.1f, 60f)));
            // Worked example: with the other four weights summing to 5, a clear weight of 5 gives
            // 5 / (5 + 5) = 50% clear weather. A weight of 0 removes clear weather from the shared
            // roll entirely.
            ClearWeatherWeight = Config.Bind("Weather", "Clear weight", 20f,
                Synced("Weight of clear weather in the one weather roll Meadows, Black Forest, Plains and Ocean share, against fog 2, light rain 1, rain 1 and thunderstorm 1. 20 gives 80% fair weather.", new AcceptableValueRange<float>(0f, 1000f)));
            LovePotionTrollSpawnChance = Config.Bind("Love Potion", "Troll spawn chance", 35f,
                Synced("While a player with the Love Potion is in a zone, its troll spawns succeed with at least this percent chance.", new AcceptableValueRange<float>(0f, 100f)));
            // The bounds run from 1 to 100000 world seconds, so a zone never rechecks more often
            // than once per world second.
            LovePotionZoneRecheckSeconds = Config.Bind("Love Potion", "Zone recheck seconds", 2000f,
                Synced("While the potion lasts, a zone rolls its troll spawns again after at most this many world seconds.", new AcceptableValueRange<float>(1f, 100000f)));
            LovePotionMinimumTrollStars = Config.Bind("Love Potion", "Minimum troll stars", 2,
                Synced("Trolls spawned for the potion get at least this many stars, within the creature's maximum.", new AcceptableValueRange<int>(0, 10)));
            // Worked example: a 20% chance of a further star becomes 30% at the default 1.5. A
            // value of 0 removes further stars for potion trolls.
            LovePotionStarChanceMultiplier = Config.Bind("Love Potion", "Further star chance multiplier", 1.5f,
                Synced("Multiplies StarLevelSystem's chance of each further star for trolls spawned for the potion.", new AcceptableValueRange<float>(0f, 10f)));
            // The value is a free-form string with no validator, so a malformed pair is caught
            // only by whatever code parses it. Because the entry is Synced, clients see the
            // server's list.
            CreatureRarityCeilings = Config.Bind("Creature loot", "Rarity ceilings",
                "Moose:Mythic, Elaking:Legendary, ElakingLantern:Legendary, Skeleton_DeepNorth:Legendary, Greydwarf_Frozen:Legendary, Greydwarf_Shaman_Frozen:Legendary, Volture:Legendary, BlobLava:Legendary",
                Synced("Highest rarity each listed creature can drop, applied after stars, Hoarding and Luck, with the higher rarities' share moved to it. Comma-separated Prefab:Rarity pairs, using Magic, Rare, Epic, Legendary, Mythic or Ancient. Bosses are never capped."));
            // Worked example at 0.5: final chances of 10% Legendary, 4% Mythic and 2% Ancient
            // become 5%, 2% and 1%. The 8 points removed from them are added to Rare.
            HighRarityEquipmentShare = Config.Bind("Creature loot", "High-rarity equipment share", 0.5f,
                Synced("Equipment dropped by creatures and bosses keeps this share of its final Legendary, Mythic and Ancient chances, after star, Hoarding and Luck bonuses; the rest moves to Rare. 1 keeps EpicLoot's chances.", new AcceptableValueRange<float>(0f, 1f)));
            // The lower bound of 1 means Hoarding can only raise rewards. At the default of 2, a
            // Hoarding creature's rolls and high-rarity weight double.
            HoardingRewardMultiplier = Config.Bind("Creature loot", "Hoarding reward multiplier", 2f,
                Synced("Creatures with StarLevelSystem's Hoarding modifier multiply their EpicLoot rolls and Legendary, Mythic and Ancient rarity weight by this. 1 gives Hoarding no EpicLoot bonus.", new AcceptableValueRange<float>(1f, 10f)));
            // Worked example at the default 0.8: +25% regeneration gives 1 − 0.8 × 0.25 = 0.8
            // seconds of delay.
            StaminaRegenDelayReduction = Config.Bind("Stamina", "Regen delay reduction", 0.8f,
                Synced("Share of the wait before stamina refills that EpicLoot stamina regeneration removes at +100%, in proportion below: 0.8 turns the game's 1 second into 0.6 at +50% and 0.2 at +100%.", new AcceptableValueRange<float>(0f, 1f)));
            ComfortReach = Config.Bind("Resting", "Comfort radius", 20f,
                Synced("Comfort furniture within this many meters, including vertically, counts toward comfort; ComfortMe's room panel and upgrade chips use the same range. The game's own radius is 10.", new AcceptableValueRange<float>(1f, 100f)));
            // Worked example: a creature whose base multiplier is 1 is held at 1.5 by the default
            // 0.5. One that had already reached 1.8 drops back to 1.5.
            SoulEaterDamageCap = Config.Bind("Creatures", "SoulEater damage cap", 0.5f,
                Synced("SoulEater stops raising a creature's damage multiplier this far above its base multiplier: 0.5 is +50% damage for an ordinary creature. Creatures that already saved more are held to the cap.", new AcceptableValueRange<float>(0f, 100f)));
            // Because the mass is applied on spawn or load, a change leaves Gjall already in the
            // world untouched until they load again.
            GjallBaseMass = Config.Bind("Creatures", "Gjall mass", 100f,
                Synced("Gjall's base physics mass, which sets how far hits push it. Applies when a Gjall spawns or loads.", new AcceptableValueRange<float>(1f, 10000f)));
            BatPursuitRange = Config.Bind("Summoned bats", "Pursuit range", 60f,
                Synced("Summoned bats take and keep targets only within this many meters of their summoner, and a creature a bat hits retaliates against the summoner only within it.", new AcceptableValueRange<float>(5f, 500f)));
            AttackerHealthBarRange = Config.Bind("Health bars", "Attacker range", 15f,
                Synced("An alerted hostile creature targeting you within this many meters keeps its health bar through walls, rocks and terrain.", new AcceptableValueRange<float>(0f, 100f)));
            BountySpacing = Config.Bind("Bounties", "Spacing", 300f,
                Synced("A new bounty is placed at least this many meters from every open bounty and unopened treasure chest, or as far from them as possible when no suitable spot is that far.", new AcceptableValueRange<float>(0f, 5000f)));
            // Worked example: at the default of 1, each enchanted equipment drop produces two
            // items, each rolled for its own enchantments. At 0 each drop stays single.
            BountyExtraEquipmentCopies = Config.Bind("Bounties", "Extra enchanted copies", 1,
                Synced("Each enchanted equipment drop from a bounty's main target is rolled again this many times, each copy with its own enchantments. 0 keeps single drops; the guaranteed item stays either way.", new AcceptableValueRange<int>(0, 5)));
            SnowLanternLightRadius = Config.Bind("Lights", "Snow lantern radius", 5f,
                Synced("Light radius of snow lanterns in meters, applied as lanterns are built or loaded.", new AcceptableValueRange<float>(0.5f, 50f)));
            // Worked example at the default 4: a builder with Crafting 25 gives 4 × 0.25 = +100%,
            // which doubles the cart's base health. Crafting 0 adds nothing.
            CartHealthBonus = Config.Bind("Carts", "Crafting health bonus", 4f,
                Synced("A cart gains this multiple of its base health at its builder's Crafting 100, in proportion below: 4 gives +4% per level and +400% at 100. Every crafted cart applies it when it loads, so a change also rescales existing carts.", new AcceptableValueRange<float>(0f, 20f)));
            // The minimum of 1 allows size-one stacks, which means etched runes never combine.
            RuneStackSize = Config.Bind("Runes", "Etched rune stack size", 10,
                Synced("Etched runes with the same effect, power and saved data stack up to this many. Lowering it splits larger existing stacks as the game loads or handles them.", new AcceptableValueRange<int>(1, 1000)));
            // Worked example: with 10%, a mead lasting 20 minutes can be retaken once 2 minutes or
            // less remain. Taking it then discards those 2 minutes.
            BuffRefreshWindowPercent = Config.Bind("Potions", "Buff refresh window percent", 10f,
                Synced("A mead or other consumable whose effect lasts a set time and restores no health, stamina or eitr can be taken again once at most this percent of the active effect's lifetime is left. The new one replaces it with a fresh effect, and the leftover time is lost. 0 keeps the game's rule of waiting for the effect to end.", new AcceptableValueRange<float>(0f, 100f)));
            // Worked example: a shield with base block armor 10 and a per-quality gain of 5 gets
            // 12.5 and 6.25 at the default 1.25.
            ShieldBlockArmorMultiplier = Config.Bind("Shields", "Block armor multiplier", 1.25f,
                Synced("Multiplies the base block armor of every craftable shield and its gain per quality. Blocking skill, enchantments, runes and shardstones apply on top. 1 keeps the game's values.", new AcceptableValueRange<float>(0.1f, 10f)));
            ShieldBlockForceMultiplier = Config.Bind("Shields", "Block force multiplier", 1.25f,
                Synced("Multiplies the base block force, the knockback of a block, of every craftable shield and its gain per quality. 1 keeps the game's values.", new AcceptableValueRange<float>(0.1f, 10f)));
            // The two parry increases add to the multiplier rather than scale it. A round shield
            // at 1.5 goes to 2, and a buckler at 2.5 goes to 3.5 with their defaults.
            RoundShieldParryIncrease = Config.Bind("Shields", "Round shield parry increase", 0.5f,
                Synced("Added to the parry multiplier of every craftable round shield: 0.5 turns the game's 1.5x into 2x. Tower shields still cannot parry.", new AcceptableValueRange<float>(0f, 10f)));
            BucklerParryIncrease = Config.Bind("Shields", "Buckler parry increase", 1f,
                Synced("Added to the parry multiplier of every craftable buckler: 1 turns the game's 2.5x into 3.5x.", new AcceptableValueRange<float>(0f, 10f)));
            // Worked example: a player with 200 maximum health staggers at 120 stagger damage
            // under the default 0.6, instead of 80 under the game's 0.4.
            StaggerHealthShare = Config.Bind("Players", "Stagger share of max health", 0.6f,
                Synced("A player staggers once stagger damage, which drains away within five seconds, reaches this share of maximum health. A block or parry that would reach it fails. The game's own share is 0.4.", new AcceptableValueRange<float>(0.1f, 10f)));
            // Worked example: an enchantment adding 100 ms to the default base of 0.375 seconds
            // gives a 0.475-second player parry window.
            BaseParryWindow = Config.Bind("Players", "Base parry window seconds", 0.375f,
                Synced("Seconds after raising a shield or parrying weapon during which a block is a parry, before Parry window enchantments add their milliseconds. The game's own window is 0.25 for players and creatures; creatures keep it. Tower shields still cannot parry.", new AcceptableValueRange<float>(0.05f, 2f)));
            SmeltingRequiresBosses = Config.Bind("Smelting", "Require boss defeats", true,
                Synced("Flametal smelts only after the world has defeated Yagluth, and bloodgold only after the Queen. Furnaces take no locked ore; ore queued before waits at the head of the queue, keeping its progress and burning no fuel, until the defeat. Ore can still be mined and stored, and bars already made stay usable."));
            // This entry is not Synced, so only the server's own file sets the hour. Its 0–23
            // range keeps the value a valid hour of the day.
            DeathLeaderboardHour = Config.Bind("Death leaderboard", "Report hour", 6,
                new ConfigDescription("Dedicated server only: the Europe/Warsaw hour of each daily report, which covers the preceding 24 hours. Restart after changing.", new AcceptableValueRange<int>(0, 23)));
            // Worked example: 256 KiB/s is 262,144 bytes per second for each player, so ten
            // players need about 2.5 MiB/s of upload. The entry is local to the server.
            ServerSendRate = Config.Bind("Network", "Server send rate", 256,
                new ConfigDescription("Dedicated server only: KiB per second sent to each player, instead of the game's 150 KB/s. Steam's connections have no bandwidth estimation, so keep the total for every player within the server's upload. Restart after changing.", new AcceptableValueRange<int>(64, 4096)));
            // The camera, damage-text and sound entries that follow are bound with plain
            // descriptions. Each player therefore tunes them locally, and the server does not
            // override them.
            ShipZoomDistance = Config.Bind("Camera", "Ship zoom distance", 24f,
                new ConfigDescription("Farthest camera zoom in meters for the helmsman and passengers on a ship.", new AcceptableValueRange<float>(1f, 100f)));
            // The minimum of 1 means the land zoom can only extend the native limit, never shorten
            // it.
            LandZoomMultiplier = Config.Bind("Camera", "Land zoom multiplier", 1.5f,
                new ConfigDescription("Multiplies the game's farthest camera zoom off ships; 1 keeps the native limit.", new AcceptableValueRange<float>(1f, 5f)));
            DamageTextDistance = Config.Bind("Damage text", "Maximum distance", 100f,
                new ConfigDescription("Floating combat text from other sources shows within this many meters of the camera. Your own damage uses its separate maximum distance.", new AcceptableValueRange<float>(1f, 500f)));
            OwnDamageTextDistance = Config.Bind("Damage text", "Own damage maximum distance", 200f,
                new ConfigDescription("Damage you deal, including attributed poison, fire and spirit ticks, shows within this many meters of your camera. Other players' damage and text without a damage source use Maximum distance.", new AcceptableValueRange<float>(1f, 500f)));
            OffsetAttackVolume = Config.Bind("Sounds", "OffSet Attack volume", 0.25f,
                new ConfigDescription("Volume of EpicLoot's OffSet Attack hit sound, under the game's sound effects slider.", new AcceptableValueRange<float>(0f, 1f)));
            SpawnProtectionToggleKey = Config.Bind("Spawn protection view", "Toggle key", KeyCode.G,
                "Pressed with Ctrl while holding the hammer, toggles the spawn protection view.");
            // Config.Bind<Color> receives a Color32 here, which converts implicitly by dividing
            // each channel by 255. The alpha of 82 becomes about 0.32.
            SpawnProtectionGroundColor = Config.Bind("Spawn protection view", "Ground color",
                new Color32(191, 51, 5, 82),
                "Color and transparency of protected ground.");
            SpawnProtectionStripeColor = Config.Bind("Spawn protection view", "Stripe color",
                new Color(1f, 0.22f, 0.02f, 0.62f),
                "Color and transparency of the border's bright stripes.");
            SpawnProtectionStripeShadowColor = Config.Bind("Spawn protection view", "Stripe shadow color",
                new Color(0.30f, 0.05f, 0.005f, 0.28f),
                "Color and transparency of the border's dark stripes.");
            // The late-biome distances act as floors over the native values. A setting of 50 lifts
            // the native 30 to 50, while a setting of 20 leaves the native 30 in place.
            LateBiomeSightRange = Config.Bind("Late-biome pressure", "Minimum sight range", 0f,
                Synced("These creatures see players at least this many meters away, through the game's view angle, stealth and obstruction checks. A longer native range is kept; 0 keeps the game's 30. Applies to Charred infantry and casters, northern skeletons, frozen greydwarves and shamans, Fryslings and Jotun warriors that spawned in the Ashlands or Deep North, apart from tames, bosses and Nemesis minibosses; new settings apply as creatures load.", new AcceptableValueRange<float>(0f, 200f)));
            LateBiomeAlertRange = Config.Bind("Late-biome pressure", "Minimum alert range", 0f,
                Synced("These creatures become alerted to a player they see within at least this many meters, scaled by the player's stealth. A longer native range is kept; 0 keeps the game's 20. Applies to Charred infantry and casters, northern skeletons, frozen greydwarves and shamans, Fryslings and Jotun warriors that spawned in the Ashlands or Deep North, apart from tames, bosses and Nemesis minibosses; new settings apply as creatures load.", new AcceptableValueRange<float>(0f, 200f)));
            LateBiomeTargetMemory = Config.Bind("Late-biome pressure", "Target memory seconds", 30f,
                Synced("Seconds these creatures keep a target they can neither see nor hear before giving it up. The game's own memory is 30. Applies to Charred infantry and casters, northern skeletons, frozen greydwarves and shamans, Fryslings and Jotun warriors that spawned in the Ashlands or Deep North, apart from tames, bosses and Nemesis minibosses; new settings apply as creatures load.", new AcceptableValueRange<float>(1f, 3600f)));
            LateBiomeAttackTimeout = Config.Bind("Late-biome pressure", "Attack timeout seconds", 60f,
                Synced("Seconds these creatures keep a target without attacking it before giving it up, unless they hunt players. The game's own timeout is 60. Hurt after 30 seconds without attacking, they flee only when their last path search could not reach the target. Applies to Charred infantry and casters, northern skeletons, frozen greydwarves and shamans, Fryslings and Jotun warriors that spawned in the Ashlands or Deep North, apart from tames, bosses and Nemesis minibosses; new settings apply as creatures load.", new AcceptableValueRange<float>(1f, 3600f)));
            // The two speed multipliers range from 0.5 to 3 and apply after the star and modifier
            // speeds. For example, a creature moving at 6 under those speeds moves at 9 with 1.5.
            LateBiomeFastSpeed = Config.Bind("Late-biome pressure", "Fast pursuit speed multiplier", 1f,
                Synced("Multiplies the walking and running speeds of Charred twitchers, frozen greydwarves and Fryslings, after StarLevelSystem's star and modifier speeds. Applies to Charred infantry and casters, northern skeletons, frozen greydwarves and shamans, Fryslings and Jotun warriors that spawned in the Ashlands or Deep North, apart from tames, bosses and Nemesis minibosses; new settings apply as creatures load.", new AcceptableValueRange<float>(0.5f, 3f)));
            LateBiomeHeavySpeed = Config.Bind("Late-biome pressure", "Heavy infantry speed multiplier", 1f,
                Synced("Multiplies the walking and running speeds of Charred warriors, northern skeletons and both Jotun warriors, after StarLevelSystem's star and modifier speeds. Applies to Charred infantry and casters, northern skeletons, frozen greydwarves and shamans, Fryslings and Jotun warriors that spawned in the Ashlands or Deep North, apart from tames, bosses and Nemesis minibosses; new settings apply as creatures load.", new AcceptableValueRange<float>(0.5f, 3f)));
            CharredBowRange = Config.Bind("Late-biome pressure", "Charred bow range", 0f,
                Synced("Charred archers choose and fire their ordinary bow at players within this many meters. Their volley and the bow's damage, aim and cooldown are unchanged; a longer native range is kept, and 0 keeps the game's 20. Applies to Charred infantry and casters, northern skeletons, frozen greydwarves and shamans, Fryslings and Jotun warriors that spawned in the Ashlands or Deep North, apart from tames, bosses and Nemesis minibosses; new settings apply as creatures load.", new AcceptableValueRange<float>(0f, 100f)));
            // This entry takes a bare string description, so it is local and unvalidated. Only
            // positive values are written into PlantEasily's own settings.
            HarvestRadius = Config.Bind("Bulk interactions", "Harvest radius", 0f,
                "Positive values set PlantEasily's radius for harvesting, loose-loot pickup and cooking stations, saved in PlantEasily's own settings. Zero leaves that setting as it is, which after a positive value keeps the value until the player changes it. EpicLoot's pickup range enchantments widen the radius in play by their total percentage without changing the saved value. Other PlantEasily settings and controls are preserved.");
        }

        // Startup order matters: configuration comes first, then the separately identified patch
        // groups, then the ID lookup, and finally the main stage, which runs only when nothing
        // before it failed.
        private void Awake()
        {
            // Clearing Ready first means a throw or reported failure at any later step leaves the
            // per-frame ticks disabled.
            Ready = false;
            // Binding comes before everything else, so every entry exists before any later step or
            // tick can reach it.
            BindConfig();
            // Turning off useGUILayout stops Unity from running the GUILayout layout pass before
            // OnGUI. OnGUI only draws GUI.Box with an explicit Rect, which needs no layout.
            useGUILayout = false;
            // This and the next four groups each have their own Harmony id and their own try. A
            // failure in one is recorded and the rest still run, and none of them is unpatched if
            // the main stage later rolls back.
            try
            {
                LegacyStarterGear.Initialize(new Harmony("valheim.epiclootprogressionfix.legacy-starter"));
                Logger.LogInfo("Legacy Starter Gear migration enabled: saved IDs resolve to Meadows gear.");
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps nested exceptions, such as a
                // TypeInitializationException from a static constructor, so the reported message
                // is the innermost cause.
                ReportFailure("Legacy Starter Gear migration failed: " + ex.GetBaseException().Message);
            }

            Harmony sacrificeProtection = new Harmony("valheim.epiclootprogressionfix.sacrifice");
            try
            {
                // FavoriteProtection is set up before any of the patch classes below is applied.
                FavoriteProtection.Initialize(Logger);
                foreach (Type patch in ProtectionPatches)
                {
                    // Forcing each static constructor here keeps an error in its setup inside this
                    // try, where it becomes a reported startup failure instead of appearing when a
                    // patch first runs. A constructor that has already run is not run again.
                    System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(patch.TypeHandle);
                    // CreateClassProcessor applies the patches declared by the class's Harmony
                    // attributes. If a later class throws, those patched before it stay applied,
                    // because this group is never unpatched.
                    sacrificeProtection.CreateClassProcessor(patch).Patch();
                }
            }
            catch (Exception ex)
            {
                ReportFailure("Sacrifice, Disenchant, rune extraction and Salvage junk protection failed: " +
                    ex.GetBaseException().Message);
            }
            try
            {
                JalsalinBindingStorage.Initialize(
                    new Harmony("valheim.epiclootprogressionfix.bindings"), Logger);
            }
            catch (Exception ex)
            {
                ReportFailure("World binding storage failed: " + ex.GetBaseException().Message);
            }
            try
            {
                JalsalinRefusalReason.Initialize(
                    new Harmony("valheim.epiclootprogressionfix.refusal"));
            }
            catch (Exception ex)
            {
                ReportFailure("Jalsalin refusal reason failed: " + ex.GetBaseException().Message);
            }
            try
            {
                DiscordConnectorRecords.Initialize(
                    new Harmony("valheim.epiclootprogressionfix.records-checkpoint"),
                    Logger);
            }
            catch (Exception ex)
            {
                ReportFailure("DiscordConnector records flush failed: " +
                    ex.GetBaseException().Message);
            }

            try
            {
                // The lookup's result is discarded, so the call matters only if it throws. An
                // InvalidOperationException becomes a reported startup failure, and any other
                // exception type propagates out of Awake.
                PluginIds.TryGet("randyknapp.mods.epicloot", out _);
            }
            catch (InvalidOperationException ex)
            {
                ReportFailure(ex.Message);
            }
            // A failure in any earlier group stops startup here. The main stage never patches,
            // Ready stays false, and OnGUI shows every reason collected so far.
            if (startupError != null)
            {
                return;
            }

            // All feature Initialize calls and the assembly scan that receive this instance
            // register under Id. A single UnpatchSelf in the catch below can therefore remove all
            // of them together.
            Harmony harmony = new Harmony(Id);
            try
            {
                // The calls run strictly in the listed order, and the first one to throw skips
                // every call after it along with the scan. Some calls also receive the logger or
                // this plugin component.
                CraftingHistory.Initialize(harmony, Logger);
                TreasureProgression.Initialize(harmony, Logger);
                WithheldEquipmentLog.Initialize(harmony, Logger);
                FirstJoinEnrollment.Initialize(harmony, Logger);
                PersistentFavorites.Initialize(harmony, Logger);
                QuickStackEquipmentSlots.Initialize(harmony, Logger);
                QuickStackSorting.Initialize(harmony, Logger);
                QuickStackPullingMode.Initialize(harmony, Logger);
                QuickStackKey.Initialize(harmony, Logger);
                QuickStackDragonEggs.Initialize(harmony);
                AutoPickupKey.Initialize(harmony, Logger);
                GraveCarryWeight.Initialize(harmony, Logger);
                BulkPickup.Initialize(harmony);
                StarDropRolls.Initialize();
                DropThatSyncCache.Initialize(harmony, Logger);
                StarLootScaling.Initialize(harmony);
                EpicLootStarRewards.Initialize(harmony);
                BossLoot.Initialize(harmony);
                BountyLoot.Initialize(harmony, Logger);
                BossRewardStacks.Initialize(harmony);
                RuneStacks.Initialize(harmony);
                PotionBuffRefresh.Initialize(harmony);
                StackLabels.Initialize(harmony);
                PlantHoverText.Initialize();
                BowVolleySound.Initialize(this, Logger);
                TotalArmor.Initialize(harmony);
                ShieldBalance.Initialize();
                AffixDisplayValues.Initialize();
                EffectTooltips.Initialize();
                DungeonInteriors.Initialize(harmony, Logger, this);
                NorthGraveChests.Initialize(Logger, this);
                SoulEaterCap.Initialize(harmony);
                SpawnerDamageProtection.Initialize(harmony);
                CreatureAreaDamage.Initialize(harmony);
                BountyTargetStrength.Initialize(harmony);
                FreshCreatureSpawns.Initialize(harmony);
                StarLevelModifierIcons.Initialize(Logger);
                SealColors.Initialize(harmony);
                BountyPlacement.Initialize(harmony, Logger);
                CreatureSizeCompatibility.Initialize(harmony);
                StarLevelWorldBalance.Initialize(harmony);
                NemesisMinibosses.Initialize(harmony);
                LateBiomePressure.Initialize(harmony);
                BossStars.Initialize(harmony);
                StarLevelAuthority.Initialize(harmony);
                SharedWeather.Initialize(harmony);
                PheromoneLevels.Initialize(harmony);
                DeathMessageFormatting.Initialize(harmony, Logger);
                EnglishItemNames.Initialize(harmony);
                DeathFeedWithoutEmbed.Initialize(harmony);
                DiscordSystemMessages.Initialize(harmony);
                DiscordOnlyNotifications.Initialize(harmony);
                DiscordBotHeartbeat.Initialize(harmony);
                DiscordPlayerStatus.Initialize(harmony, Logger);
                ServerWideChat.Initialize(harmony);
                BlockAfterArmor.Initialize(harmony);
                DamageTakenEffects.Initialize(harmony);
                NoiseReduction.Initialize(harmony);
                MeadCooldown.Initialize(harmony);
                BountifulHarvestPicks.Initialize(harmony);
                StaggerDuration.Initialize(harmony);
                SummonedBats.Initialize(harmony);
                CorpseRotKillCredit.Initialize(harmony);
                RangedHitConfirmation.Initialize(harmony, Logger);
                PerTargetSkillXp.Initialize(harmony);
                EpicLootSkillLevels.Initialize(harmony);
                WeaponMistRange.Initialize(harmony);
                FedoHudPosition.Initialize(harmony);
                FedoHudSkills.Initialize(Logger);
                FedoHudIcons.Initialize(harmony, Logger);
                BetterUiProgressLog.Initialize(harmony);
                CookingTooltips.Initialize(harmony);
                ArmorDisplay.Initialize(harmony);
                SkillNotifications.Initialize(harmony, Logger);
                CharacterCheckpoints.Initialize(harmony, Logger, this);
                CoinIncomeChannel.Initialize(Logger);
                SendWindow.Initialize(harmony, Logger);
                KeepLitFires.Initialize(harmony, Logger);
                EpicLootChestItems.Initialize(harmony);
                DeferredChestLoot.Initialize(harmony, Logger);
                ChestSupplySwitch.Initialize(harmony, Logger);
                AttachedCartMaterials.Initialize(harmony, Logger);
                BuildMaterialPull.Initialize(harmony, Logger);
                SailingShipHealth.Initialize();
                PiecePlacement.Initialize(harmony);
                SailingDeathPenalty.Initialize(harmony);
                CraftyBoxesUnload.Initialize(harmony, Logger);
                ComfortRoomPanel.Initialize(harmony, Logger);
                ComfortChipGain.Initialize(harmony, Logger);
                ComfortChipRefresh.Initialize(harmony, Logger);
                ComfortBuildActions.Initialize(harmony);
                StationCapacity.Initialize(harmony);
                WorldObjectIdentity.Initialize(harmony);
                ChestWithdrawal.Initialize(Logger);
                ConfirmedMaterials.Initialize();
                TableUpgradePayment.Initialize(Logger);
                ChestHotbarTransfer.Initialize();
                QuickCartKey.Initialize(harmony, Logger);
                AmmoCountBadge.Initialize(harmony, Logger);
                FastLinkVersionCheck.Initialize(harmony, Logger);
                ModSettingsCaption.Initialize(harmony);
                CraftingBonus.Initialize(harmony, Logger);
                CraftingAmountReset.Initialize(harmony, Logger);
                CraftingMaxAmount.Initialize(harmony, Logger);
                CraftingTutorialOverlay.Initialize(harmony, Logger);
                CraftingFavoritesIndicator.Initialize(harmony, Logger);
                CraftedAnvil.Initialize(harmony, Logger);
                CraftingUncraftedFilter.Initialize(harmony, Logger);
                RecallPriority.Initialize(harmony);
                RecallRecovery.Initialize(harmony);
                ThrownWeaponToolTier.Initialize(harmony);
                AchievementAnnouncements.Initialize(harmony, Logger);
                DeathLeaderboard.Initialize(harmony, Logger);
                // The scan covers every type in this assembly, including the feature classes
                // already initialized above.
                foreach (Type type in typeof(Plugin).Assembly.GetTypes())
                {
                    // Three kinds of type are skipped: the protection patches applied earlier
                    // under their own id; open generic types, which have no concrete static
                    // constructor to run; and types marked with CompilerGeneratedAttribute, such
                    // as closure and iterator classes.
                    if (!ProtectionPatches.Contains(type) && !type.ContainsGenericParameters &&
                        !type.IsDefined(typeof(System.Runtime.CompilerServices.CompilerGeneratedAttribute), false))
                    {
                        // Static constructors run for every remaining type, whether or not it
                        // patches anything. For types already initialized by the calls above, this
                        // does nothing.
                        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(type.TypeHandle);
                        // Because inherit is false, only classes that carry [HarmonyPatch]
                        // themselves are processed here; a subclass of an attributed class is not
                        // picked up through its base.
                        if (type.IsDefined(typeof(HarmonyPatch), false))
                        {
                            harmony.CreateClassProcessor(type).Patch();
                        }
                    }
                }
                // This runs after the scan, once every static constructor and attribute patch is
                // in place, and it must complete before Ready is set.
                InvalidTemperRecipes.Initialize();
                // Ready becomes true only here, after the feature calls, the scan and the last
                // initializer have all completed without throwing.
                Ready = true;
                Logger.LogInfo("Progression fixes loaded for EpicLoot 0.14.13.");
            }
            catch (Exception ex)
            {
                // UnpatchSelf removes every patch registered under Id, from both the Initialize
                // calls and the scan, and leaves the separately identified groups active. It
                // removes patches only, so any other state the calls set up remains.
                harmony.UnpatchSelf();
                ReportFailure("Gameplay patches failed: " + ex.GetBaseException().Message);
            }
        }

        // The ticks run once per frame, in this fixed order, and only after a complete startup.
        private void Update()
        {
            if (Ready)
            {
                DeathLeaderboard.Tick();
                CharacterCheckpoints.Tick();
                CoinIncomeChannel.Tick();
                DungeonOccupancy.Tick();
                DungeonInteriors.Tick();
                RecallRecovery.Tick();
                RangedHitConfirmation.Cleanup();
                SpawnProtectionOverlay.Tick();
            }
        }

        // Unity calls LateUpdate after every Update in the frame. The flush therefore runs once
        // per frame, after all of that frame's Update work.
        private void LateUpdate()
        {
            if (Ready) PerTargetSkillXp.FlushFrameAwards();
        }

        // Each failure clears Ready, appends its reason to any earlier ones and writes it to the
        // error log. For example, failures "A" then "B" leave startupError as "A\nB".
        private void ReportFailure(string reason)
        {
            Ready = false;
            startupError = startupError == null ? reason : startupError + "\n" + reason;
            Logger.LogError(reason);
        }

        // Unity may call OnGUI several times per frame, once per GUI event, so the checks and the
        // drawing repeat on each call.
        private void OnGUI()
        {
            // A dedicated server has no screen, so it draws nothing. When ZNet.instance is null,
            // as at the main menu, the check passes and the box can still appear.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            string text;
            // Startup errors take precedence. The character-data message is considered only when
            // startup produced no error.
            if (startupError != null)
            {
                text = "EpicLoot Progression Fix failed to initialize\n" + startupError +
                    "\nStop here: fix the mod installation before loading or saving a character or using the enchanting table.";
            }
            else
            {
                // The method returns without drawing anything when none of the three features
                // reports a problem.
                if (CraftingHistory.Problem == null && PersistentFavorites.Problem == null &&
                    RecallRecovery.Problem == null) return;
                // The Where clause drops the null entries. For example, if only RecallRecovery
                // reports a problem, the box lists that one line.
                string problems = string.Join("\n", new[]
                {
                    CraftingHistory.Problem, PersistentFavorites.Problem,
                    RecallRecovery.Problem
                }.Where(x => x != null));
                text = "EpicLoot Progression Fix could not read this character's saved data\n" + problems +
                    "\nThe saved data was left unchanged and the affected feature stays locked for this character. Tell the server owner.";
            }
            // The style starts from the skin's box style and enables word wrap, so long reasons
            // wrap within the computed width instead of running past it.
            GUIStyle style = new GUIStyle(GUI.skin.box)
            {
                wordWrap = true,
                fontSize = 16,
                alignment = TextAnchor.MiddleCenter
            };
            style.normal.textColor = Color.yellow;
            GUIContent content = new GUIContent(text);
            // Worked example: a 1920-pixel-wide screen gives a 1880-pixel box. On screens narrower
            // than 300 pixels, the width stays at 260 even though the box then extends past the
            // right edge.
            float width = Math.Max(260, Screen.width - 40);
            // The height is the text's wrapped height, at least 120 pixels and at most the screen
            // height minus 40. For example, on a 1080-pixel screen it is capped at 1040, while a
            // short message stays at 120.
            float height = Math.Min(Math.Max(120f, style.CalcHeight(content, width)),
                Math.Max(120f, Screen.height - 40));
            // The box is drawn at a 20-pixel inset from the top-left corner, matching the 40
            // pixels taken off the width and height.
            GUI.Box(new Rect(20, 20, width, height), content, style);
        }
    }
}
