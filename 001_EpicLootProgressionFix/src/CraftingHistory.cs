/*
 * Keeps a per-character set of legacy crafting credits and decides whether an item prefab counts
 * as crafted. The spawn and load hooks call Attach, which reads the migration record saved in the
 * player's custom data or builds one. A new character gets an empty record, and an existing one is
 * credited with allowed items it has already discovered. Attach sets owner, profile and
 * legacyCredits only on success, and Ready requires them to match the live player and profile.
 * IsUnlocked combines the credits with the profile's craft stats and cooking-station conversions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;

namespace EpicLootProgressionFix;

internal static class CraftingHistory {
  private const string StateKey = "valheim.epiclootprogressionfix.crafting-migration";
  private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownMaterials =
    AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownMaterial");
  private static readonly JsonSerializerSettings JsonSettings = new() { TypeNameHandling = TypeNameHandling.None };
  private static ManualLogSource logger;
  private static Player owner;
  private static PlayerProfile profile;
  private static HashSet<string> legacyCredits;
  /// <summary>
  /// spawning is true from BeforeSpawn until AfterSpawn or a failure, so Load during spawn does not
  /// attach early.
  /// </summary>
  private static bool spawning, freshCharacter;
  private static ZNetScene conversionScene;
  private static Dictionary<string, HashSet<string>> conversionSources;

  /// <summary>
  /// Holds the message from the last failed Attach, and every Reset clears it.
  /// </summary>
  internal static string Problem { get; private set; }

  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log) {
    logger = log;
    // Last priority plus the after constraint order AfterSpawn behind that plugin's postfix on
    // SpawnPlayer.
    harmony.Patch(AccessTools.Method(typeof(Game), "SpawnPlayer"), Patch(nameof(BeforeSpawn)),
      new HarmonyMethod(typeof(CraftingHistory), nameof(AfterSpawn)) {
        priority = Priority.Last,
        after = ["org.bepinex.plugins.servercharacters"]
      }, finalizer: Patch(nameof(SpawnFailed)));
    harmony.Patch(AccessTools.Method(typeof(Player), "Load"), Patch(nameof(BeforeLoad)), Patch(nameof(AfterLoad)));
    harmony.Patch(AccessTools.Method(typeof(Player), "Save"), Patch(nameof(BeforeSave)));
  }

  private static HarmonyMethod Patch(string name) => new(typeof(CraftingHistory), name);

  private static void Reset() {
    owner = null;
    profile = null;
    legacyCredits = null;
    Problem = null;
  }

  private static void BeforeSpawn() {
    Reset();
    spawning = true;
    // A profile with no stored player data, or a template flagged fresh, is treated as new, so it
    // gets no legacy credits.
    freshCharacter = GameFields.ProfileData.Invoke(Game.instance.GetPlayerProfile()) == null || ServerCharacterTemplate.Fresh;
  }

  private static void AfterSpawn() {
    spawning = false;
    Attach(freshCharacter);
  }

  private static void SpawnFailed(Exception __exception) {
    // Harmony also calls finalizers on success, passing a null exception, so state is cleared only
    // after a real failure.
    if (__exception == null) return;
    spawning = false;
    Reset();
  }

  private static void BeforeLoad(Player __instance) {
    if (__instance == Player.m_localPlayer) Reset();
  }

  private static void AfterLoad(Player __instance) {
    if (!spawning && __instance == Player.m_localPlayer) Attach(false);
  }

  private static void BeforeSave(Player __instance) {
    // A fresh character saved during spawn first gets an empty version-1 record, so a later Attach
    // reads that record instead of migrating.
    if (spawning && freshCharacter && __instance == Player.m_localPlayer && !__instance.m_customData.ContainsKey(StateKey))
      __instance.m_customData[StateKey] = JsonConvert.SerializeObject(new MigrationRecord(), JsonSettings);
  }

  /// <summary>
  /// Only recipes that yield at least one item and are not made at an upgrader station count as
  /// creating that item.
  /// </summary>
  private static bool CreationRecipe(Recipe recipe)
    => recipe != null && recipe.m_item != null && recipe.m_amount > 0 &&
       (recipe.m_craftingStation == null || !recipe.m_craftingStation.m_upgrader);

  private static void Attach(bool fresh) {
    Reset();
    var player = Player.m_localPlayer;
    if (player == null) return;
    try {
      var current = Game.instance.GetPlayerProfile();
      // A mismatched ID aborts before anything is written.
      if (current.GetPlayerID() != player.GetPlayerID()) throw new InvalidOperationException("The loaded character does not match its crafting profile.");
      HashSet<string> snapshot;

      if (player.m_customData.TryGetValue(StateKey, out var json)) {
        var record = JsonConvert.DeserializeObject<MigrationRecord>(json, JsonSettings);
        // A malformed record stops Attach and leaves the stored string as it is, so Ready stays
        // false.
        if (record == null || record.Version != 1 || record.Items == null || record.Items.Any(string.IsNullOrEmpty))
          throw new InvalidDataException("Invalid saved crafting migration; original data has been left intact.");
        snapshot = new HashSet<string>(record.Items, StringComparer.Ordinal);
      } else {
        snapshot = new(StringComparer.Ordinal);
        // Migration credits each allowed magic item type that is not on the deny list and whose
        // name the player already knows as a material.
        if (!fresh) {
          var objects = ObjectDB.instance;
          if (objects == null || !objects.m_recipes.Any(CreationRecipe))
            throw new InvalidOperationException("Crafting recipes are unavailable; migration was not saved.");
          foreach (var recipe in objects.m_recipes.Where(CreationRecipe)) {
            var item = recipe.m_item.m_itemData;
            if (EpicLoot.EpicLoot.IsAllowedMagicItemType(item) && KnownMaterials.Invoke(player).Contains(item.m_shared.m_name) &&
                !EpicLoot.LootDenyList.IsDenied(recipe.m_item.gameObject.name)) snapshot.Add(item.m_shared.m_name);
          }
        }
        // The record is written even when empty, so the next load reads it instead of migrating
        // again.
        player.m_customData[StateKey] = JsonConvert.SerializeObject(new MigrationRecord {
          Items = [.. snapshot.OrderBy(name => name, StringComparer.Ordinal)]
        }, JsonSettings);
        logger.LogInfo($"Crafting migration saved {snapshot.Count} legacy credits for this character.");
      }
      owner = player;
      profile = current;
      legacyCredits = snapshot;
      ConversionSources();
    } catch (Exception error) {
      Problem = $"Crafting history could not load: {error.GetBaseException().Message}";
      logger.LogError(Problem);
    }
  }

  internal static bool Ready => Player.m_localPlayer != null && Player.m_localPlayer == owner &&
    profile != null && legacyCredits != null && Game.instance.GetPlayerProfile() == profile &&
    Player.m_localPlayer.GetPlayerID() == profile.GetPlayerID();

  internal static bool IsUnlocked(string prefabName) {
    var player = Player.m_localPlayer;
    if (string.IsNullOrEmpty(prefabName) || !Ready) return false;
    var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
    var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    if (item == null) return false;
    var name = item.m_itemData.m_shared.m_name;
    var crafts = profile.m_playerStats[0].m_itemCraftStats;
    if (legacyCredits.Contains(name)) return true;
    // A conversion output counts once any of its inputs has a craft count above zero. It also
    // counts if the output itself was crafted and a creating recipe for it exists.
    if (ConversionSources().TryGetValue(name, out var materials))
      return materials.Any(material => crafts.TryGetValue(material, out var value) && value > 0f) ||
       (crafts.TryGetValue(name, out var output) && output > 0f &&
        ObjectDB.instance.m_recipes.Any(recipe => CreationRecipe(recipe) && recipe.m_item.m_itemData.m_shared.m_name == name));
    if (crafts.TryGetValue(name, out var value) && value > 0f) return true;

    // The FishingRod prefab counts once the player has discovered it and no recipe creates it.
    return prefabName == "FishingRod" && KnownMaterials.Invoke(player).Contains(name) &&
      !ObjectDB.instance.m_recipes.Any(recipe => CreationRecipe(recipe) && recipe.m_item.m_itemData.m_shared.m_name == name);
  }

  private static Dictionary<string, HashSet<string>> ConversionSources() {
    var scene = ZNetScene.instance;
    // The map is rebuilt only when the scene instance changes, and a null scene caches an empty
    // map.
    if (conversionSources != null && conversionScene == scene) return conversionSources;
    Dictionary<string, HashSet<string>> result = new(StringComparer.Ordinal);
    if (scene != null)
      foreach (var prefab in scene.m_prefabs) {
        if (prefab == null) continue;
        foreach (var station in prefab.GetComponentsInChildren<CookingStation>(true))
          foreach (var conversion in station.m_conversion ?? []) {
            if (conversion?.m_from == null || conversion.m_to == null) continue;
            var name = conversion.m_to.m_itemData.m_shared.m_name;
            if (!result.TryGetValue(name, out var materials)) result[name] = materials = new(StringComparer.Ordinal);
            materials.Add(conversion.m_from.m_itemData.m_shared.m_name);
          }
      }
    conversionScene = scene;
    conversionSources = result;
    return result;
  }

  private sealed class MigrationRecord {
    [JsonProperty(Required = Required.Always)]
    public int Version = 1;

    [JsonProperty(Required = Required.Always)]
    public string[] Items = [];
  }
}
