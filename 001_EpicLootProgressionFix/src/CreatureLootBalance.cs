/*
 * Adjusts Epic Loot's rolls while a creature's death is handled. A prefix records per thread
 * whether the dying creature is ordinary or a ranked boss, and a finalizer restores the earlier
 * values afterwards. While that scope is open, shard stone drops go to creature item sets and
 * rarity weights above a per-creature ceiling are folded into the ceiling. The final drop count of
 * each loot table roll is also thinned. CreatureLootScope wraps Epic Loot's own death and corpse
 * postfixes with hooks that a given owner type supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using EpicLoot;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

static class CreatureLootBalance {
  /// <summary>
  /// Holds the prefab name of a non-boss creature between BeginDeath and EndDeath, otherwise null;
  /// ThreadStatic gives each thread its own value.
  /// </summary>
  [ThreadStatic] static string? creatureName;
  [ThreadStatic] static bool boss;
  static Dictionary<string, ItemRarity>? ceilings;

  internal static bool Ordinary => creatureName is not null;

  internal static void Initialize(IntegrationPatches harmony) {
    // A malformed setting at startup throws out of Initialize, while later bad edits are only
    // logged and the old map stays in effect.
    ceilings = ReadCeilings(Plugin.CreatureRarityCeilings!.Value);
    Plugin.CreatureRarityCeilings.SettingChanged += (_, _) => {
      try {
        ceilings = ReadCeilings(Plugin.CreatureRarityCeilings.Value);
      } catch (FormatException e) {
        Debug.LogError($"{e.Message} The previous rarity ceilings stay in effect.");
      }
    };

    var helper = typeof(LootRoller).Assembly.GetType("EpicLoot.EpicLootDropsHelper")!;
    var owner = typeof(CreatureLootBalance);
    harmony.Patch(
      AccessTools.Method(helper, "OnCharacterDeath", [typeof(string), typeof(int), typeof(Vector3), typeof(bool)]),
      prefix: new HarmonyMethod(owner, nameof(BeginDeath)),
      finalizer: new HarmonyMethod(owner, nameof(EndDeath)));
    harmony.Patch(
      AccessTools.Method(typeof(LootRoller), nameof(LootRoller.ResolveLootDrop),
        [typeof(LootDrop), typeof(float), typeof(bool), typeof(LootScalingContext)]),
      prefix: new HarmonyMethod(owner, nameof(SelectCreatureStonePool)));
    harmony.Patch(
      AccessTools.Method(typeof(LootRoller), "GetRarityWeights"),
      postfix: new HarmonyMethod(owner, nameof(CapRarity)) { priority = Priority.Last });
    harmony.Patch(
      typeof(LootRoller).GetDeclaredMethods().Single(method =>
        method.Name == "RollLootTableInternal" &&
        method.GetParameters()[0].ParameterType == typeof(LootTable)),
      transpiler: new HarmonyMethod(owner, nameof(Quantity)));
  }

  /// <summary>
  /// __0 is the prefab name. The previous values go into __state so EndDeath restores them even
  /// when the handler throws, because EndDeath runs as a finalizer.
  /// </summary>
  static void BeginDeath(string __0, out (string?, bool) __state) {
    __state = (creatureName, boss);
    var prefab = ZNetScene.instance.GetPrefab(__0)?.GetComponent<Character>();
    creatureName = prefab && !prefab.IsBoss() ? __0 : null;
    boss = prefab && prefab.IsBoss() && prefab.BossOrder() > 0;
  }

  static void EndDeath((string?, bool) __state) => (creatureName, boss) = __state;

  /// <summary>
  /// Turns the single AddBonusDrops call into a DropCount call. Argument 0 is pushed just before
  /// the call to fill DropCount's trailing LootTable parameter. The call's labels move onto that
  /// load so jumps to the call still push it. Any match count other than one fails the patch.
  /// </summary>
  static IEnumerable<CodeInstruction> Quantity(IEnumerable<CodeInstruction> instructions) {
    var result = instructions.ToList();
    var addend = AccessTools.Method(typeof(LootScalingMath), nameof(LootScalingMath.AddBonusDrops));
    var count = 0;
    for (var index = 0; index < result.Count; index++) {
      if (!result[index].Calls(addend)) continue;
      result.Insert(index, new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(result[index]));
      result[++index].operand = AccessTools.Method(typeof(CreatureLootBalance), nameof(DropCount));
      count++;
    }
    if (count != 1) throw new InvalidOperationException("EpicLoot's final drop quantity changed.");
    return result;
  }

  /// <summary>
  /// A non-empty drop from an ordinary creature is kept whole with probability
  /// OrdinaryMagicLootShare and otherwise dropped entirely. For ranked bosses whose table holds
  /// equipment-branch loot, the count is scaled by BossMagicLootShare, rounded up at random by its
  /// fraction and never below one. For example, count 3 at share 0.5 gives 1.5, so 1 or, half the
  /// time, 2.
  /// </summary>
  static int DropCount(int count, float bonus, float roll, int maximum, LootTable table) {
    count = LootScalingMath.AddBonusDrops(count, bonus, roll, maximum);
    if (count <= 0) return count;
    if (Ordinary && Plugin.OrdinaryMagicLootShare!.Value < 1f)
      return UnityEngine.Random.value < Plugin.OrdinaryMagicLootShare.Value ? count : 0;
    if (!boss || Plugin.BossMagicLootShare!.Value >= 1f ||
        !table.LeveledLoot.SelectMany(level => level.Loot ?? []).Any(BountyLoot.EquipmentBranch))
      return count;
    var expected = count * Plugin.BossMagicLootShare.Value;
    var whole = Mathf.FloorToInt(expected);
    return Math.Max(1, whole + (UnityEngine.Random.value < expected - whole ? 1 : 0));
  }

  /// <summary>
  /// Parses trimmed comma-separated Prefab:Rarity pairs such as "Troll:Rare, Wolf:Magic" and skips
  /// blank entries. The rarity must match an ItemRarity name exactly, including case. A missing or
  /// extra colon, an empty name or a repeated name throws FormatException.
  /// </summary>
  internal static Dictionary<string, ItemRarity> ReadCeilings(string setting) {
    var result = new Dictionary<string, ItemRarity>();
    foreach (var entry in setting.Split(',')) {
      if (entry.Trim().Length == 0) continue;
      var parts = entry.Split(':');
      var name = parts[0].Trim();
      var rarity = parts.Length == 2 ? parts[1].Trim() : "";
      if (name.Length == 0 || Array.IndexOf(Enum.GetNames(typeof(ItemRarity)), rarity) < 0 || result.ContainsKey(name))
        throw new FormatException(
          $"Creature loot rarity ceilings: \"{entry.Trim()}\" is not a Prefab:Rarity pair for a new creature.");
      result[name] = (ItemRarity)Enum.Parse(typeof(ItemRarity), rarity);
    }
    return result;
  }

  /// <summary>
  /// Only during an ordinary creature's death, a shard stone drop is replaced by a new LootDrop
  /// naming the matching creature item set with the other fields copied. The drop is left as it is
  /// when that set is not loaded.
  /// </summary>
  static void SelectCreatureStonePool(ref LootDrop __0) {
    if (creatureName is null) return;
    string set;
    switch (__0.Item) {
      case "ShardStone_AshLands": set = "CreatureShardStone_AshLands"; break;
      case "ShardStone_DeepNorth": set = "CreatureShardStone_DeepNorth"; break;
      default: return;
    }
    if (!LootRoller.ItemSets.ContainsKey(set)) return;
    __0 = new LootDrop { Item = set, Weight = __0.Weight, WeightPerStar = __0.WeightPerStar,
      Rarity = __0.Rarity, RarityItems = __0.RarityItems, ExtraData = __0.ExtraData };
  }

  /// <summary>
  /// Moves the weight of every rarity above the ceiling, by ItemRarity order, onto the ceiling, so
  /// the total stays the same. For example, Magic 50, Rare 30, Epic 15, Legendary 5 with ceiling
  /// Rare becomes 50, 50, 0, 0.
  /// </summary>
  static void CapRarity(Dictionary<ItemRarity, float> __result) {
    if (creatureName is null || !ceilings!.TryGetValue(creatureName, out var ceiling)) return;
    var above = 0f;
    foreach (var rarity in (ItemRarity[])Enum.GetValues(typeof(ItemRarity))) {
      if (rarity <= ceiling || !__result.TryGetValue(rarity, out var weight)) continue;
      above += weight;
      __result[rarity] = 0f;
    }
    if (above > 0f) __result[ceiling] = __result.TryGetValue(ceiling, out var kept) ? kept + above : above;
  }
}

static class CreatureLootScope {
  /// <summary>
  /// Finds static non-public hooks on owner by name. BeginDeath, EndDeath and BeginCorpse must
  /// exist, while RememberCorpse is attached only if owner defines it. EndDeath serves as the
  /// finalizer of both scopes.
  /// </summary>
  internal static void Patch(IntegrationPatches harmony, Type owner) {
    HarmonyMethod Hook(string name) => new(
      Method(owner, name)
      ?? throw new MissingMethodException(owner.Name, name));
    harmony.Patch(
      AccessTools.Method(typeof(CharacterDrop_OnDeath_Patch), "Postfix"),
      prefix: Hook("BeginDeath"), finalizer: Hook("EndDeath"));
    if (Method(owner, "RememberCorpse") is not null)
      harmony.Patch(
        AccessTools.Method(typeof(Ragdoll_Setup_Patch), "Postfix"),
        postfix: Hook("RememberCorpse"));
    harmony.Patch(
      AccessTools.Method(typeof(Ragdoll_SpawnLoot_Patch), "Postfix"),
      prefix: Hook("BeginCorpse"), finalizer: Hook("EndDeath"));
  }

  static MethodInfo? Method(Type owner, string name) =>
    owner.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
}
