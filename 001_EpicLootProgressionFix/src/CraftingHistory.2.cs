/*
 * Keeps, per character, a set of equipment names that count as already crafted, stores it as JSON
 * in the player's custom data, and answers whether an item prefab is unlocked for the local
 * player. Harmony hooks on Game.SpawnPlayer and Player.Load/Save track whether a spawn is running
 * and whether the character is new. After the spawn or a later load, Attach reads the stored
 * record or builds one once from known materials, then binds the owner, profile and credit set.
 * Ready checks that this binding still matches the current player and profile, and IsUnlocked
 * combines legacy credits, station conversions and craft counts. CraftedEquipmentGate routes
 * EpicLoot's crafted-item gate through this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using EpicLoot;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace EpicLootProgressionFix;

// One-time, per-character migration for characters that existed before
// this fix: equipment whose material was already known is saved as a
// legacy crafting credit.
static class CraftingHistory
{
    /// <summary>
    /// Key in Player.m_customData holding the serialized MigrationRecord; its presence means
    /// migration already happened for this character.
    /// </summary>
    const string StateKey = "valheim.epiclootprogressionfix.crafting-migration";

    sealed class MigrationRecord
    {
        /// <summary>
        /// Required.Always makes deserialization throw when Version or Items is absent or null in
        /// the stored JSON, which Attach reports as a load problem.
        /// </summary>
        [JsonProperty(Required = Required.Always)] public int Version = 1;
        [JsonProperty(Required = Required.Always)] public string[] Items = Array.Empty<string>();
    }

    /// <summary>
    /// Accessor for the player's private set of known material names, compared against item shared
    /// names.
    /// </summary>
    static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterials =
        AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
    static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
    {
        TypeNameHandling = TypeNameHandling.None
    };

    /// <summary>
    /// Static bool field of ServerCharacters; it stays null when that plugin is absent, and fresh
    /// detection then rests on profile data alone.
    /// </summary>
    static System.Reflection.FieldInfo acquireCharacterFromTemplate;
    static ManualLogSource logger;
    static Player owner;
    static PlayerProfile profile;
    static HashSet<string> legacyCredits;
    /// <summary>
    /// spawning is true only between BeforeSpawn and AfterSpawn or a failed spawn; freshCharacter
    /// is decided in BeforeSpawn and read by BeforeSave and AfterSpawn.
    /// </summary>
    static bool spawning, freshCharacter;

    /// <summary>
    /// Message of the last failed Attach; Reset sets it back to null.
    /// </summary>
    internal static string Problem { get; private set; }

    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        logger = log;
        // GetType with true throws if ServerCharacters.ClientSide is missing, and a field that is
        // absent, non-static or not bool also throws, so Initialize fails instead of reading a
        // wrong value.
        if (PluginIds.TryGet("org.bepinex.plugins.servercharacters", out var provider))
        {
            acquireCharacterFromTemplate = AccessTools.Field(
                provider.Instance.GetType().Assembly.GetType("ServerCharacters.ClientSide", true),
                "acquireCharacterFromTemplate");
            if (acquireCharacterFromTemplate == null || !acquireCharacterFromTemplate.IsStatic
                || acquireCharacterFromTemplate.FieldType != typeof(bool))
                throw new MissingFieldException("ServerCharacters character initialization changed.");
        }

        // The postfix runs last and after ServerCharacters so Attach sees the character as that
        // plugin left it; the finalizer clears state if SpawnPlayer throws.
        harmony.Patch(AccessTools.Method(typeof(Game), "SpawnPlayer"),
            prefix: Patch(nameof(BeforeSpawn)), postfix: new HarmonyMethod(typeof(CraftingHistory), nameof(AfterSpawn))
            { priority = Priority.Last, after = new[] { "org.bepinex.plugins.servercharacters" } },
            finalizer: Patch(nameof(SpawnFailed)));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Load)),
            prefix: Patch(nameof(BeforeLoad)), postfix: Patch(nameof(AfterLoad)));
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.Save)), prefix: Patch(nameof(BeforeSave)));
    }

    static HarmonyMethod Patch(string name) { return new HarmonyMethod(typeof(CraftingHistory), name); }

    /// <summary>
    /// Clears only the binding and Problem; spawning and freshCharacter are managed by the spawn
    /// hooks.
    /// </summary>
    static void Reset() { owner = null; profile = null; legacyCredits = null; Problem = null; }
    static void BeforeSpawn()
    {
        Reset();
        spawning = true;
        // A character is fresh when its profile has no saved data or ServerCharacters is creating
        // it from a template.
        freshCharacter = GameFields.ProfileData(Game.instance.GetPlayerProfile()) == null
            || (acquireCharacterFromTemplate != null && (bool)acquireCharacterFromTemplate.GetValue(null));
    }
    static void AfterSpawn() { spawning = false; Attach(freshCharacter); }

    /// <summary>
    /// Harmony passes a null exception on success, so cleanup happens only when the spawn threw.
    /// </summary>
    static void SpawnFailed(Exception __exception) { if (__exception == null) return; spawning = false; Reset(); }

    /// <summary>
    /// Clearing before the local player loads makes Ready false until AfterLoad attaches again;
    /// during a spawn AfterSpawn does that instead, with the fresh flag.
    /// </summary>
    static void BeforeLoad(Player __instance) { if (__instance == Player.m_localPlayer) Reset(); }
    static void AfterLoad(Player __instance) { if (!spawning && __instance == Player.m_localPlayer) Attach(false); }
    static void BeforeSave(Player __instance)
    {
        // For a fresh character saved during spawn, an empty record is written first, so the later
        // Attach finds it and grants no legacy credits.
        if (spawning && freshCharacter && __instance == Player.m_localPlayer
            && !__instance.m_customData.ContainsKey(StateKey))
            __instance.m_customData[StateKey] = JsonConvert.SerializeObject(new MigrationRecord(), JsonSettings);
    }

    /// <summary>
    /// A creation recipe produces a positive amount of an item and is not made at an upgrader
    /// station.
    /// </summary>
    static bool CreationRecipe(Recipe recipe)
    {
        return recipe != null && recipe.m_item != null && recipe.m_amount > 0
            && (recipe.m_craftingStation == null || !recipe.m_craftingStation.m_upgrader);
    }

    /// <summary>
    /// Reset comes first so any exception below leaves Ready false; fresh skips the scan and saves
    /// an empty record.
    /// </summary>
    static void Attach(bool fresh)
    {
        Reset();
        var player = Player.m_localPlayer;
        if (player == null) return;
        try
        {
            var current = Game.instance.GetPlayerProfile();
            if (current.GetPlayerID() != player.GetPlayerID())
                throw new InvalidOperationException("The loaded character does not match its crafting profile.");
            HashSet<string> historical;
            if (player.m_customData.TryGetValue(StateKey, out var saved))
            {
                var record = JsonConvert.DeserializeObject<MigrationRecord>(saved, JsonSettings);
                // Rejects any version other than 1, null items or empty names; nothing has been
                // written in this branch, so the stored value stays as it was.
                if (record == null || record.Version != 1 || record.Items == null || record.Items.Any(string.IsNullOrEmpty))
                    throw new InvalidDataException("Invalid saved crafting migration; original data has been left intact.");
                historical = new HashSet<string>(record.Items, StringComparer.Ordinal);
            }
            else
            {
                historical = new HashSet<string>(StringComparer.Ordinal);
                if (!fresh)
                {
                    var scene = ObjectDB.instance;
                    // Throwing when no creation recipe exists keeps an empty record from being
                    // stored while ObjectDB is not loaded; the next Attach tries again.
                    if (scene == null || !scene.m_recipes.Any(CreationRecipe))
                        throw new InvalidOperationException("Crafting recipes are unavailable; migration was not saved.");
                    foreach (var recipe in scene.m_recipes.Where(CreationRecipe))
                    {
                        var item = recipe.m_item.m_itemData;
                        // Example: a recipe for a magic-capable sword whose shared name is in
                        // m_knownMaterial and whose prefab is not denied adds that shared name as
                        // a credit.
                        if (EpicLoot.EpicLoot.IsAllowedMagicItemType(item) && KnownMaterials(player).Contains(item.m_shared.m_name)
                            && !LootDenyList.IsDenied(recipe.m_item.gameObject.name))
                            historical.Add(item.m_shared.m_name);
                    }
                }
                // Writing only in this branch makes the scan happen once per character; names are
                // sorted ordinally so the stored JSON is stable.
                player.m_customData[StateKey] = JsonConvert.SerializeObject(new MigrationRecord
                {
                    Items = historical.OrderBy(name => name, StringComparer.Ordinal).ToArray()
                }, JsonSettings);
                logger.LogInfo($"Crafting migration saved {historical.Count} legacy credits for this character.");
            }
            // The binding is set only after every step succeeded.
            owner = player;
            profile = current;
            legacyCredits = historical;
        }
        catch (Exception exception)
        {
            // GetBaseException gives the innermost exception's message.
            Problem = "Crafting history could not load: " + exception.GetBaseException().Message;
            logger.LogError(Problem);
        }
    }

    /// <summary>
    /// Maps each cooking-station output name to its input names, cached for the ZNetScene instance
    /// it was built from.
    /// </summary>
    static Dictionary<string, HashSet<string>> conversionSources;
    static ZNetScene conversionScene;

    /// <summary>
    /// True only while the bound player, profile and credits are still the current local player and
    /// profile with matching IDs; switching character makes it false until the next Attach.
    /// </summary>
    internal static bool Ready => Player.m_localPlayer != null && Player.m_localPlayer == owner
        && profile != null && legacyCredits != null
        && Game.instance.GetPlayerProfile() == profile
        && Player.m_localPlayer.GetPlayerID() == profile.GetPlayerID();

    /// <summary>
    /// Resolves the prefab to its item shared name, then checks in order: legacy credit, conversion
    /// sources, own craft count, and the FishingRod case; a missing prefab, ItemDrop or Ready gives
    /// false.
    /// </summary>
    internal static bool IsUnlocked(string prefabName)
    {
        var player = Player.m_localPlayer;
        if (string.IsNullOrEmpty(prefabName) || !Ready) return false;
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.m_shared.m_name;
        // Craft counts are read from the first player-stats entry, keyed by item shared name.
        var crafts = profile.m_playerStats[0].m_itemCraftStats;
        bool Crafted(string name) => crafts.TryGetValue(name, out var count) && count > 0;
        bool HasCreationRecipe() => ObjectDB.instance.m_recipes.Any(recipe => CreationRecipe(recipe)
            && recipe.m_item.m_itemData.m_shared.m_name == item);
        if (legacyCredits.Contains(item)) return true;
        // Station-converted items count when one of their source items was crafted.
        if (ConversionSources().TryGetValue(item, out var sources))
            return sources.Any(Crafted) || (Crafted(item) && HasCreationRecipe());
        if (Crafted(item)) return true;
        // A FishingRod without a creation recipe counts once its material is known.
        return prefabName == "FishingRod" && KnownMaterials(player).Contains(item)
            && !HasCreationRecipe();
    }

    static Dictionary<string, HashSet<string>> ConversionSources()
    {
        var scene = ZNetScene.instance;
        // A cached map is reused only for the same scene instance; a new scene rebuilds it, and a
        // null scene yields an empty map.
        if (conversionSources != null && conversionScene == scene) return conversionSources;
        var result = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        if (scene != null)
            foreach (var prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                // The true argument includes inactive child stations.
                foreach (var station in prefab.GetComponentsInChildren<CookingStation>(true))
                    foreach (var entry in station.m_conversion ?? new List<CookingStation.ItemConversion>())
                    {
                        // Entries missing either side are skipped.
                        if (entry?.m_from == null || entry.m_to == null) continue;
                        var to = entry.m_to.m_itemData.m_shared.m_name;
                        if (!result.TryGetValue(to, out var sources)) result[to] = sources = new HashSet<string>(StringComparer.Ordinal);
                        sources.Add(entry.m_from.m_itemData.m_shared.m_name);
                    }
            }
        conversionScene = scene;
        return conversionSources = result;
    }

}

[HarmonyPatch(typeof(EpicLoot.GatedItemType.GatedItemTypeHelper), nameof(EpicLoot.GatedItemType.GatedItemTypeHelper.CheckIfItemNeedsGate),
    new[] { typeof(EpicLoot.GatedItemType.GatedItemTypeMode), typeof(string) })]
static class CraftedEquipmentGate
{
    // Handles only the crafted-item mode while a local player or TreasureProgression.Current
    // exists; otherwise returns true so EpicLoot's method runs. __result means the item needs a
    // gate, so it is the negation of crafting eligibility, and returning false skips the original.
    static bool Prefix(EpicLoot.GatedItemType.GatedItemTypeMode mode, string itemName, ref bool __result)
    {
        if (mode != EpicLoot.GatedItemType.GatedItemTypeMode.PlayerMustHaveCraftedItem || (Player.m_localPlayer == null && TreasureProgression.Current == null)) return true;
        __result = !Eligibility.IsCraftingEligible(itemName);
        return false;
    }
}
