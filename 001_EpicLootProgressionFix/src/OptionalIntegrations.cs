/*
 * Groups optional compatibility classes by the plugins they depend on, so that each group is
 * queued, applied, rolled back or disabled as a unit. Initialize and Collect route a type to its
 * group, or to the core Harmony instance if no group owns it, and snapshot statics and queue patch
 * classes. Apply then activates the groups, those with the fewest required plugins first. A
 * failure rolls the group back and marks it Failed. Rollback later undoes the non-durable groups,
 * and Finish runs the cleanups of active groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal sealed class OptionalIntegrations
{
    private readonly ManualLogSource logger;
    /// <summary>
    /// Set by the constructor and read by the static members. Capabilities and DescribeMismatch
    /// dereference it with no null check.
    /// </summary>
    private static OptionalIntegrations? current;

    /// <summary>
    /// Non-null only while a grouped type is being snapshotted, initialized or collected, so code
    /// running in that window can register with the owning group's patches. The finally blocks
    /// clear it even when an exception is thrown.
    /// </summary>
    internal static IntegrationPatches? Preparing { get; private set; }
    /// <summary>
    /// False for types that no group owns.
    /// </summary>
    internal bool Durable(Type type) => Owner(type)?.Durable == true;

    /// <summary>
    /// One failed group title per line. It is null before construction and empty when no group has
    /// failed.
    /// </summary>
    internal static string? Warning => current is null ? null : string.Join("\n", current.groups.Where(group => group.Failed).Select(group => group.Title));
    /// <summary>
    /// Explicitly registered types only. Listing one type in two groups makes Dictionary.Add throw
    /// in the constructor.
    /// </summary>
    private readonly Dictionary<Type, Group> owners = [];
    private readonly List<Group> groups = [];
    /// <summary>
    /// Groups in the order Apply activated them, so Rollback can undo them in reverse.
    /// </summary>
    private readonly List<Group> applicationOrder = [];
    /// <summary>
    /// Memo for Owner, which also caches null results for unowned types.
    /// </summary>
    private readonly Dictionary<Type, Group?> typeOwners = [];

    internal OptionalIntegrations(ManualLogSource log)
    {
        current = this;
        logger = log;
        Add("quick-stack", "Quick Stack sorting, restocking and controls", true, ["goldenrevolver.quick_stack_store"], typeof(QuickStackSorting), typeof(QuickStackKey), typeof(QuickStackSingleItems), typeof(ItemActivity.Restocking), typeof(QuickStackUnload));
        Add("favorite-storage", "Personal favorites and inventory borders", true, ["goldenrevolver.quick_stack_store", "shudnal.ItemStacksItemWeights"], typeof(PersistentFavorites), typeof(SocketFavorites));
        Add("equipment-slots", "Equipment slots, grave recovery and slot shortcuts", true, ["randyknapp.mods.equipmentandquickslots"], typeof(EquipmentAndQuickSlots), typeof(EquipmentSlotDrops), typeof(AutoPickupKey), typeof(GraveCarryWeight), typeof(GraveSlotRecovery), typeof(InventorySlotKeys), typeof(RecallSlots.QuickSlots));
        Add("quick-stack-equipment", "Quick Stack equipment-slot protection", true, ["goldenrevolver.quick_stack_store", "randyknapp.mods.equipmentandquickslots"], typeof(QuickStackEquipmentSlots));
        Add("chest-storage", "Nearby chest supply, cooking and station capacity", true, ["Azumatt.AzuCraftyBoxes"], typeof(AttachedCartMaterials), typeof(BuildMaterialPull), typeof(StationCapacity), typeof(BulkCooking), typeof(BulkProcessing), typeof(BulkFermenting), typeof(StationInputPreviews), typeof(ChestPullingDefaults), typeof(ChestSupplyEligibility), typeof(HelmSimulation.StorageSupply), typeof(CraftyBoxesUnload));
        Add("quick-stack-pulling", "Shared chest pulling modes and exclusions", true, ["Azumatt.AzuCraftyBoxes", "goldenrevolver.quick_stack_store"], typeof(ChestSupplySwitch), typeof(QuickStackPullingMode));
        Add("crafting", "Batch crafting, recipe filters and controls", true, ["Azumatt.AzuAntiArthriticCrafting"], typeof(CraftingAmountReset), typeof(CraftingBonus), typeof(CraftingFavoritesIndicator), typeof(CraftingUncraftedFilter), typeof(CraftingTutorialOverlay), typeof(CraftingRecipeTooltips));
        Add("crafting-supply", "Batch crafting maximum from nearby supply", true, ["Azumatt.AzuAntiArthriticCrafting", "Azumatt.AzuCraftyBoxes"], typeof(CraftingMaxAmount));
        Add("multi-user-storage", "Shared-chest transfers, consumables and labels", true, ["com.maxsch.valheim.MultiUserChest"], typeof(PotionBuffRefresh), typeof(StackLabels), typeof(ChestRequestLifetime), typeof(ChestRequestRoom), typeof(ItemActivity.ChestResponses), typeof(ItemActivity.ChestRequests), typeof(HelmSimulation.StorageRequests), typeof(ChestWithdrawal));
        Add("chest-hotbar", "Chest-to-hotbar transfers", true, ["com.maxsch.valheim.MultiUserChest", "randyknapp.mods.equipmentandquickslots"], typeof(ChestHotbarTransfer));
        Add("item-stacks", "Reward, trader, serving tray and mead-base stacks", true, ["shudnal.ItemStacksItemWeights"], typeof(BossRewardStacks), typeof(ServingTrayStacks), typeof(TraderStacking), typeof(StackInventoryLifetime));
        Add("rune-stacks", "Rune stack limits and matching", true, ["shudnal.ItemStacksItemWeights", "goldenrevolver.quick_stack_store"], typeof(RuneStacks));
        Add("server-checkpoints", "Character checkpoints and verified shutdown", true, ["org.bepinex.plugins.servercharacters"], typeof(CharacterCheckpoints));
        Add("server-characters", "Character enrollment, verified saves and private journals", true, ["org.bepinex.plugins.servercharacters"], typeof(FirstJoinEnrollment), typeof(ServerCharacterTemplate), typeof(CoinIncomeChannel), typeof(ItemActivityChannel), typeof(ItemActivity), typeof(TreasureDiscoveries));
        Add("star-level-system", "Creature scaling, boss rewards, Nemesis and dungeon resets", true, ["MidnightsFX.StarLevelSystem"], typeof(StarLevelSystem), typeof(StarLevelLocationNames), typeof(StarLevelModifierIcons), typeof(StarLevelWorldBalance), typeof(StarLevelAuthority), typeof(BossStars), typeof(BountyTargetStrength), typeof(CreatureAreaDamage), typeof(CreatureSizeCompatibility), typeof(CreatureSpawnPlacement), typeof(DungeonInteriors), typeof(DungeonOccupancy), typeof(EpicLootStarRewards), typeof(FreshCreatureSpawns), typeof(LateBiomePressure), typeof(MiningScaledDropPosition), typeof(ModSettingsCaption), typeof(NemesisFactions), typeof(NemesisHuntingPacks), typeof(NemesisMinibosses), typeof(NemesisScore), typeof(NemesisOverheadHealthBars), typeof(PheromoneLevels), typeof(EggStackLevels), typeof(PoisonConversion), typeof(SealColors), typeof(MooseAntlers), typeof(SoulEaterCap), typeof(StarLootScaling), typeof(SummonHealth), typeof(ItemActivity.SpreadLoot), typeof(NightLevelUpChances));
        Add("drop-tables", "Star drop-roll compatibility", true, ["asharppen.valheim.drop_that"], typeof(StarDropRolls), typeof(DropThatSyncCache));
        Add("discord", "Discord chat, death messages, achievements and startup behavior", true, ["RustyMods.DiscordBot"], typeof(DiscordBot), typeof(AchievementAnnouncements), typeof(DeathFeedWithoutEmbed), typeof(DiscordOnlyNotifications), typeof(DiscordMentions), typeof(DiscordPlayerStatus), typeof(DiscordScreenshotHud), typeof(DiscordStartupHelp), typeof(DiscordGatewayMessages), typeof(DiscordBotHeartbeat));
        Add("discord-file-log", "Discord records durability", false, ["nwesterhausen.DiscordConnector"], typeof(DiscordConnectorRecords));
        Add("discord-records", "Discord death reports", false, ["nwesterhausen.DiscordConnector"], typeof(DeathLeaderboard));
        Add("discord-presentation", "Discord system-message formatting", false, ["RustyMods.DiscordBot", "nwesterhausen.DiscordConnector"], typeof(DiscordSystemMessages));
        Add("death-presentation", "Death-message names and star formatting", false, ["RustyMods.DiscordBot", "MidnightsFX.StarLevelSystem"], typeof(DeathMessageFormatting));
        Add("plant-harvest", "Planting controls and area harvesting", false, ["advize.PlantEasily"], typeof(BulkPickup), typeof(PlantingGridModifier), typeof(PlantingGridSafety));
        Add("plant-hover", "Plant growth hover text", false, ["MK_BetterUI", "advize.PlantEverything"], typeof(PlantHoverText));
        Add("better-ui", "Armor, cooking and progress display compatibility", false, ["MK_BetterUI"], typeof(ArmorDisplay), typeof(BetterUiProgressLog), typeof(CookingTooltips), typeof(BetterUiCharacterLayout), typeof(InventoryIconLifetime));
        Add("skill-notices", "Skill progress notifications", false, ["MK_BetterUI", "dethkube.Valheim.FortifySkillsReborn"], typeof(SkillNotifications));
        Add("fedo-hud", "Personal FedoHud preferences and overlays", false, ["fedo.hud"], typeof(FedoHudDeaths), typeof(FedoHudPosition), typeof(FedoHudSkills), typeof(FedoHudPreferences), typeof(FedoHudCooking), typeof(StationInputFedo));
        Add("comfort", "Comfort room panel, chips and build actions", false, ["hardwire99.comfortme"], typeof(ComfortBuildActions), typeof(ComfortChipGain), typeof(ComfortRoomPanel), typeof(ComfortPlateHiding), typeof(ComfortChipRefresh));
        Add("ammo-count", "Ammunition counter placement", false, ["aedenthorn.AmmoCount"], typeof(AmmoCountBadge));
        Add("ship-stats", "Ship Stats panel while steering", false, ["Azumatt.ShipStats"], typeof(ShipStatsHelm));
        Add("terrain-brush-snow", "Deep snow limit for larger terrain brushes", false, ["com.jstack424.treadwell"], typeof(TerrainBrushSnow));
        Add("logout-effects", "Logout status snapshots and Rested comfort", false, ["com.orianaventure.mod.LogoutTweaks"], typeof(DeadLogoutEffects), typeof(LogoutRestedComfort));
        Add("sailing", "Sailing ship health and death penalty", true, ["org.bepinex.plugins.sailing"], typeof(SailingShipHealth), typeof(SailingDeathPenalty));
        Add("carry-weight", "Effective skills in carry weight", true, ["Searica.Valheim.SkilledCarryWeight"], typeof(EpicLootSkillLevels));
        Add("fortify-experience", "Inspiration experience compatibility", true, ["dethkube.Valheim.FortifySkillsReborn"], typeof(InspirationAwards));
        Add("kept-fires", "Kept-lit fire compatibility", true, ["TastyChickenLegs.NoSmokeStayLit"], typeof(KeepLitFires));
        Add("weapon-mist", "Held-weapon mist clearing", true, ["digitalroot.betterwisps"], typeof(WeaponMistRange));
        Add("quick-cart", "Quick cart controls", true, ["Searica.Valheim.QuickCart"], typeof(QuickCartKey));
        Add("jalsalin-bindings", "Durable world bindings and refusal reasons", true, ["ezomic.valheim.jalsalin"], typeof(JalsalinBindingStorage), typeof(JalsalinRefusalReason));
        Add("tame-riding", "Tame riding stamina, controls, speeds, clearing and Sit", true, ["uk.ainzworth.valheim.tameridingoverhaul"], typeof(TameRiding));
        Add("server-password", "Password box after a refused saved password", false, ["Azumatt.FastLink"], typeof(ServerPasswordReset), typeof(FastLinkMenuReload), typeof(FastLinkNameCasing), typeof(ServerListQueries));
        Add("store-and-craft", "StoreAndCraft inventory supply", true, ["com.morda.storeandcraft"], typeof(StoreAndCraftInventory));
        // These four groups are durable. Apply(true) activates only them, Rollback leaves them
        // applied, and their failures are logged as errors.
        foreach (Group group in groups) group.Durable = group.Name is "jalsalin-bindings" or "discord-file-log" or "server-checkpoints" or "discord";
    }

    private sealed class Group(string name)
    {
        internal string Name = name;
        internal string Title = "";
        /// <summary>
        /// Only shared groups appear in Capabilities and are compared by DescribeMismatch.
        /// </summary>
        internal bool Shared;
        internal bool Failed;
        internal bool Active;
        internal bool Durable;
        internal string[] Plugins = [];
        internal IntegrationPatches Patches = null!;
        /// <summary>
        /// Types whose statics have already been recorded, so that a repeated call does not replace
        /// the first saved values.
        /// </summary>
        internal readonly HashSet<Type> Snapshots = [];
        /// <summary>
        /// Patch classes queued before activation. Collect checks this set once the group is
        /// active.
        /// </summary>
        internal readonly HashSet<Type> Collected = [];
    }

    private void Add(string name, string title, bool shared, string[] plugins, params Type[] types)
    {
        Group group = new(name) { Title = title, Shared = shared, Plugins = plugins, Patches = new IntegrationPatches($"valheim.epiclootprogressionfix.integration.{name}") };
        groups.Add(group);
        foreach (Type type in types) owners.Add(type, group);
    }

    private Group? Owner(Type type)
    {
        if (typeOwners.TryGetValue(type, out Group? group)) return group;
        Group? result = null;
        // Walks outward through declaring types and stops at the first registered one.
        // ItemActivity.Restocking maps to quick-stack through its own entry, while an unregistered
        // nested type of ItemActivity falls through to server-characters.
        for (Type? scope = type; scope != null && result == null; scope = scope.DeclaringType) owners.TryGetValue(scope, out result);
        return typeOwners[type] = result;
    }
    /// <summary>
    /// Unowned types are always enabled. Grouped types are enabled only while their group is active
    /// and has not failed.
    /// </summary>
    internal static bool Enabled(Type type) { Group? group = current?.Owner(type); return group == null || group.Active && !group.Failed; }

    private bool Allowed(Group group)
    {
        if (group.Failed) return false;
        // Takes the first non-null reason among the group's plugins. A missing dependency fails
        // the group for good, which also rolls it back.
        string? unavailable = group.Plugins.Select(PluginIds.UnavailableReason).FirstOrDefault(reason => reason != null);
        if (unavailable == null) return true;
        Fail(group, unavailable);
        return false;
    }

    private static void Snapshot(Group group, Type type)
    {
        if (!group.Snapshots.Add(type)) return;
        // The static constructor runs first, so the saved values are the initialized ones rather
        // than defaults that would be overwritten later.
        RuntimeHelpers.RunClassConstructor(type.TypeHandle);
        foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
        {
            // Constants and readonly fields are skipped. Each assignable static gets an undo entry
            // that restores the value captured here.
            if (field.IsLiteral || field.IsInitOnly) continue;
            object? previous = field.GetValue(null);
            group.Patches.Undo.Add(() => field.SetValue(null, previous));
        }
    }

    internal void Initialize(Type type, Action<IntegrationPatches> initialize, Harmony core)
    {
        Group? group = Owner(type);
        // Unowned types initialize directly against the core Harmony instance, with no snapshot or
        // failure handling.
        if (group == null) { initialize((IntegrationPatches)core); return; }
        if (!Allowed(group)) return;
        try
        {
            Snapshot(group, type);
            // Preparing is set after the snapshot, so anything the initializer registers lands in
            // this group's patches. Any exception fails the whole group.
            Preparing = group.Patches;
            initialize(group.Patches);
        }
        catch (Exception exception) { Fail(group, exception.GetBaseException().Message); }
        finally { Preparing = null; }
    }

    internal void Collect(Type type, Harmony core)
    {
        Group? group = Owner(type);
        if (group == null)
        {
            // Unowned patch classes are patched at once by the core instance, after their static
            // constructor has run.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            if (type.IsDefined(typeof(HarmonyPatch), false)) core.CreateClassProcessor(type).Patch();
            return;
        }
        if (group.Active)
        {
            // An active group accepts no new patch classes. A patch class that was never collected
            // before activation is rejected with an exception that is not caught here.
            if (type.IsDefined(typeof(HarmonyPatch), false) && !group.Collected.Contains(type))
                throw new InvalidOperationException("Durable integration hooks must be prepared before applying: " + type.Name);
            return;
        }
        if (!Allowed(group)) return;
        // Queues the patch class for the group's later Apply instead of patching now. Any
        // exception fails the group.
        try { Snapshot(group, type); Preparing = group.Patches; if (type.IsDefined(typeof(HarmonyPatch), false)) group.Patches.AddClass(type); group.Collected.Add(type); }
        catch (Exception exception) { Fail(group, exception.GetBaseException().Message); }
        finally { Preparing = null; }
    }

    internal void Apply(bool durableOnly = false)
    {
        // OrderBy is stable, so all single-plugin groups go first in registration order, followed
        // by the two-plugin groups.
        foreach (Group group in groups.OrderBy(group => group.Plugins.Length))
        {
            // Active groups are skipped, so calling Apply(true) and then Apply() activates each
            // group once. With durableOnly, only the durable groups are considered.
            if (group.Active || durableOnly && !group.Durable || !Allowed(group)) continue;
            // Active and applicationOrder change only after a successful apply. If apply throws,
            // the group is failed and rolled back instead.
            try { group.Patches.Apply(); group.Active = true; applicationOrder.Add(group); }
            catch (Exception exception) { Fail(group, exception.GetBaseException().Message); }
        }
    }

    private void Fail(Group group, string reason)
    {
        // The first reason wins, and the rollback and logging happen only once.
        if (group.Failed) return;
        group.Failed = true;
        group.Active = false;
        group.Patches.Rollback();
        // Only a single-plugin group disables its plugin's integration, because a plugin listed in
        // a multi-plugin group may still serve other groups.
        if (group.Plugins.Length == 1) PluginIds.DisableIntegration(group.Plugins[0], reason);
        string message = "Optional integration unavailable: " + group.Title + " unavailable: " + reason;
        if (group.Durable) logger.LogError(message);
        else logger.LogWarning(message);
    }

    internal void Rollback()
    {
        // Undoes activated groups in reverse activation order. Durable groups are kept, and failed
        // ones were already rolled back by Fail.
        foreach (Group group in applicationOrder.AsEnumerable().Reverse())
            if (!group.Failed && !group.Durable) { group.Patches.Rollback(); group.Active = false; }
        // Groups that were never activated still hold undo entries from Snapshot, so they are
        // rolled back as well.
        foreach (Group group in groups)
            if (!group.Failed && !group.Durable && !applicationOrder.Contains(group)) group.Patches.Rollback();
    }

    internal void Finish()
    {
        // Runs every active group's cleanup actions. A throwing action is logged as a warning, and
        // the remaining actions still run.
        foreach (Group group in groups.Where(group => group.Active))
        foreach (Action cleanup in group.Patches.Cleanup)
            try { cleanup(); }
            catch (Exception exception) { logger.LogWarning("Initialization backup cleanup: " + exception.GetBaseException().Message); }
    }

    /// <summary>
    /// Starts with a header line "1", then one line per shared group sorted ordinally by name, for
    /// example "chest-storage=on:Azumatt.AzuCraftyBoxes". Only installed plugin IDs are listed,
    /// also sorted, so two sides with the same setup produce identical text.
    /// </summary>
    internal static string Capabilities => "1\n" + string.Join("\n", current!.groups.Where(group => group.Shared).OrderBy(group => group.Name, StringComparer.Ordinal)
        .Select(group => group.Name + "=" + (group.Active ? "on" : "off") + ":" + string.Join(",", group.Plugins.Where(PluginIds.Installed).OrderBy(id => id, StringComparer.Ordinal))));

    internal static string DescribeMismatch(string? received)
    {
        // A null input becomes a single empty line, so every shared group is reported as
        // mismatched.
        HashSet<string> lines = new((received ?? "").Split('\n'), StringComparer.Ordinal);
        // Each shared group's own line must appear exactly among the received lines. The trailing
        // "=" keeps quick-stack from matching quick-stack-equipment. Any difference in the on/off
        // state or in the installed plugins adds that group's title.
        return string.Join(", ", current!.groups.Where(group => group.Shared && !lines.Contains(Capabilities.Split('\n').Single(line => line.StartsWith(group.Name + "=", StringComparison.Ordinal))))
            .Select(group => group.Title));
    }
}
