/*
 * Replaces the loot mod's own elite runestone tables with a roll that adds one runestone of the
 * creature's tier to its loot. Tier checks per-creature overrides first, then uses the first loot
 * table whose object name maps to a tier. The thread-static allowed flag is set around a creature
 * death or corpse drop by the prefix and postfix pairs registered through CreatureLootScope, and
 * Append reads it. Each prefix saves the previous value in __state and EndDeath restores it, so
 * nested scopes get the outer value back. Corpses carry their eligibility in network data, which
 * is read and cleared only on the owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Configuration;
using EpicLoot;
using EpicLoot.Config;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix {
  internal static class EliteRunestones {
    /// <summary>
    /// Resolving the config type and fields in static initialisers means a renamed setting fails
    /// when the class first initialises.
    /// </summary>
    private static readonly Type Settings = typeof(LootRoller).Assembly.GetType("EpicLoot.Config.ELConfig", true);
    private static readonly ConfigEntry<bool> Enabled =
        (ConfigEntry<bool>)AccessTools.Field(Settings, "EliteRunestoneDrops").GetValue(null);
    private static readonly ConfigEntry<float> Chance =
        (ConfigEntry<float>)AccessTools.Field(Settings, "EliteRunestoneDropChance").GetValue(null);
    private static readonly ConfigEntry<float> GlobalRate =
        (ConfigEntry<float>)AccessTools.Field(Settings, "GlobalDropRateModifier").GetValue(null);
    private static readonly int CorpseEligibility =
        "valheim.epiclootprogressionfix.elite-runestone-eligible".GetStableHashCode();
    private static readonly AccessTools.FieldRef<CharacterDrop, bool> DropsEnabled =
        AccessTools.FieldRefAccess<CharacterDrop, bool>("m_dropsEnabled");
    private static readonly Dictionary<string, string> Tiers =
        new Dictionary<string, string>(StringComparer.Ordinal) {
          ["Tier3EliteMob"] = "Magic", ["BlackForest_Elite"] = "Magic",
          ["Tier4EliteMob"] = "Rare", ["Swamp_Elite"] = "Rare",
          ["Tier5EliteMob"] = "Epic", ["Mountain_Elite"] = "Epic",
          ["Tier6EliteMob"] = "Legendary", ["Plains_Elite"] = "Legendary",
          ["Tier7EliteMob"] = "Legendary", ["Mistlands_Elite"] = "Legendary",
          ["Tier8EliteMob"] = "Mythic", ["AshLands_Elite"] = "Mythic",
          ["Tier9EliteMob"] = "Ancient",
        };
    /// <summary>
    /// An empty string marks a creature that never drops an elite runestone, even when one of its
    /// tables has a tier; the other entries set the tier directly.
    /// </summary>
    private static readonly Dictionary<string, string> Overrides =
        new Dictionary<string, string>(StringComparer.Ordinal) {
          ["Moose"] = "", ["Lox"] = "", ["JotunWitch"] = "Ancient",
        };
    [ThreadStatic] private static bool allowed;

    internal static void Initialize(IntegrationPatches patches) {
      patches.Patch(
          AccessTools.Method(typeof(EliteRunestoneTables), nameof(EliteRunestoneTables.AddTables)),
          prefix: new HarmonyMethod(typeof(EliteRunestones), nameof(ReplaceNativeTables)));
      CreatureLootScope.Patch(patches, typeof(EliteRunestones));
      patches.Patch(AccessTools.Method(typeof(LootRoller), nameof(LootRoller.RollLootTableAndSpawnObjects)),
          postfix: new HarmonyMethod(typeof(EliteRunestones), nameof(AfterRoll)));
      patches.Changes.Add(EliteRunestoneTables.Refresh);
      patches.Undo.Add(EliteRunestoneTables.Refresh);
    }

    /// <summary>
    /// Returning false skips the native table registration entirely.
    /// </summary>
    private static bool ReplaceNativeTables() => false;

    /// <summary>
    /// Only non-player, untamed creatures with drops enabled and a valid network view owned here
    /// qualify; a missing or destroyed component reads as false through Unity's bool conversion.
    /// </summary>
    private static bool CanDrop(CharacterDrop drop) {
      Character character = drop ? drop.GetComponent<Character>() : null;
      ZNetView view = drop ? drop.GetComponent<ZNetView>() : null;
      return character && !character.IsPlayer() && !character.IsTamed() && DropsEnabled(drop) &&
             view && view.IsValid() && view.IsOwner();
    }

    private static void BeginDeath(CharacterDrop __0, out bool __state) {
      __state = allowed;
      allowed = CanDrop(__0);
    }

    /// <summary>
    /// Stores the decision on the corpse when it is created, combining the corpse's own drop flag
    /// with the dying creature's eligibility.
    /// </summary>
    private static void RememberCorpse(Ragdoll __0, CharacterDrop __1) {
      ZNetView view = __0 ? __0.GetComponent<ZNetView>() : null;
      if (view && view.IsValid() && view.IsOwner()) {
        view.GetZDO().Set(CorpseEligibility, __0.m_dropItems && CanDrop(__1));
      }
    }

    /// <summary>
    /// Reads and clears the flag in one step, so the same corpse cannot add a second runestone if
    /// its drop path runs again.
    /// </summary>
    private static void BeginCorpse(Ragdoll __0, out bool __state) {
      __state = allowed;
      ZNetView view = __0 ? __0.GetComponent<ZNetView>() : null;
      allowed = view && view.IsValid() && view.IsOwner() && view.GetZDO().GetBool(CorpseEligibility);
      if (allowed) {
        view.GetZDO().Set(CorpseEligibility, false);
      }
    }

    private static void EndDeath(bool __state) => allowed = __state;

    private static void AfterRoll(List<LootTable> lootTables, string objectName, Vector3 dropPoint, List<GameObject> __result) =>
        Append(lootTables, objectName, dropPoint, __result);

    internal static string Tier(IEnumerable<LootTable> tables, string creature) {
      string explicitTier;
      if (Overrides.TryGetValue(creature, out explicitTier)) {
        return explicitTier.Length == 0 ? null : explicitTier;
      }
      foreach (LootTable table in tables) {
        string tier;
        if (table != null && table.Object != null && Tiers.TryGetValue(table.Object, out tier)) {
          return tier;
        }
      }
      return null;
    }

    /// <summary>
    /// Builds a two-row weight table (key 0 for no drop, key 1 for a drop), scales it by the global
    /// rate clamped to 0 to 4, and returns the drop row's share of the total. With chance 0.2 the
    /// rows start at 80 and 20, which gives 0.2 if scaling leaves them unchanged. A total that is
    /// zero or NaN yields 0.
    /// </summary>
    internal static float Probability(float chance, float globalRate) {
      chance = Mathf.Clamp01(chance);
      var rows = LootScalingMath.ApplyDropRate(new List<KeyValuePair<int, float>> {
        new KeyValuePair<int, float>(0, (1f - chance) * 100f),
        new KeyValuePair<int, float>(1, chance * 100f),
      }, Mathf.Clamp(globalRate, 0f, 4f));
      float total = rows.Sum(pair => pair.Value);
      return !(total > 0f) ? 0f : rows.Where(pair => pair.Key == 1)
          .Sum(pair => pair.Value) / total;
    }

    /// <summary>
    /// A probability of 1 or more succeeds even when the draw is exactly 1, which
    /// UnityEngine.Random.value can return.
    /// </summary>
    internal static bool Succeeds(float probability, float draw) =>
        probability >= 1f || draw < probability;

    private static bool Roll(float probability) => Succeeds(probability, UnityEngine.Random.value);

    private static int NorthernChoice() => UnityEngine.Random.Range(0, 2);

    internal static void Append(List<LootTable> tables, string creature, Vector3 position,
        List<GameObject> output) {
      if (!allowed || !Enabled.Value) {
        return;
      }
      string tier = Tier(tables, creature);
      if (tier == null || !Roll(Probability(Chance.Value, GlobalRate.Value))) {
        return;
      }
      // Ancient-tier creatures get a Mythic or an Ancient runestone with equal odds.
      string selected = tier == "Ancient" && NorthernChoice() == 0 ? "Mythic" : tier;
      string prefab = "Runestone" + selected;
      GameObject runestone = ObjectDB.instance.GetItemPrefab(prefab);
      // A missing prefab throws instead of silently dropping nothing.
      if (!runestone) {
        throw new InvalidOperationException("Elite runestone prefab is unavailable: " + prefab);
      }
      ItemDrop created;
      LootOutput.Create(LootOutput.ForObjects(output), runestone, position, out created);
    }
  }
}
