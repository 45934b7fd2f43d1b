/*
 * Makes another mod's Nemesis ambush draw its spawn list from a shuffled per-biome rotation of
 * configured packs, and marks every creature that descends from such an ambush. Initialize finds
 * that mod's settings and methods by reflection and installs the Harmony patches. Enter and Leave
 * bracket each NemesisRandomSpawner call, keeping a nesting depth and a stack of relocated ground
 * that SpawnOnGround reads. The rewritten SpawnConfig read calls Choose, which sets packAt so the
 * Character.Awake postfix marks what spawns; death, summoning, splitting and multiplication of a
 * marked creature raise the offspring counter the same way. All state is static, shared by every
 * patch, and cleared when ZNet shuts down.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// A Nemesis ambush that spawns in one biome draws its pack from that biome's
// configured hunting packs, its own pack included, in a shuffled rotation per
// biome. Ambushes over lava move to dry ground nearby. Every creature spawned
// by a drawn ambush, or by a marked creature, is marked in turn.
//
// At risk: StarLevelSystem's Nemesis rules and its creature multiplication.
internal static class NemesisHuntingPacks {
  /// <summary>
  /// Disabled rules keyed under this prefix, then a biome name and a slash, such as
  /// "HuntingPack/AshLands/...", are that biome's packs.
  /// </summary>
  internal const string Prefix = "HuntingPack/";

  // A search around a point that must not settle over lava.
  private const float GroundSearch = 30f;
  /// <summary>
  /// With GroundSearch of 30 this probes rings at 3, 6, ..., 30 metres, ten rings in all.
  /// </summary>
  private const float GroundStep = 3f;
  /// <summary>
  /// Twelve directions put probes 30 degrees apart, so at most 120 points are tried.
  /// </summary>
  private const int GroundDirections = 12;
  // Radius around a chosen point that must be free of lava as well.
  private const float GroundClearance = 1.5f;

  // All of it read by reflection: the mod is optional and none of these types
  // are ours to reference.
  private static FieldInfo settings;
  private static PropertyInfo chanceChanges;
  private static PropertyInfo creatureOps;
  private static PropertyInfo enabled;
  private static PropertyInfo action;
  private static PropertyInfo allowedBiomes;
  private static PropertyInfo spawnConfig;
  private static PropertyInfo playerReqs;
  private static PropertyInfo playerBiome;
  private static ManualLogSource log;
  private static FieldInfo summoner;  // <>4__this of the enumerator behind SpawnAbility.Spawn
  /// <summary>
  /// SpawnAbility's owner, read to learn whether the summoning creature is marked.
  /// </summary>
  private static FieldInfo summonOwner;

  // Reset when a session ends.
  [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
  private static class EndSession {
    /// <summary>
    /// Clearing the decks starts fresh rotations in the next session, and zeroing the counters
    /// keeps marking from carrying over.
    /// </summary>
    private static void Postfix() {
      Decks.Clear();
      Last.Clear();
      packAt = depth = offspring = 0;
    }
  }

  internal static void Initialize(IntegrationPatches harmony, ManualLogSource logger) {
    // Without the other mod nothing is patched and every reflected member stays null.
    if (!StarLevelSystem.Installed) return;
    log = logger;
    // Single throws when the type is missing or appears twice, so a renamed type stops Initialize
    // with an exception.
    System.Type Named(string name) => StarLevelSystem.Assembly.GetTypes().Single(type => type.FullName == name);
    var entry = Named("StarLevelSystem.common.DataObjects").GetNestedType("NemesisChanceEntry");
    settings = AccessTools.Field(Named("StarLevelSystem.Data.NemesisSystemData"), "SLE_Nemesis_Settings");
    // The null-conditional chain lets one missing member leave the later lookups null; the check
    // below catches them all at once.
    chanceChanges = AccessTools.Property(settings?.FieldType, "ChanceChanges");
    creatureOps = AccessTools.Property(chanceChanges?.PropertyType, "CreatureOps");
    enabled = AccessTools.Property(entry, "Enabled");
    action = AccessTools.Property(entry, "Action");
    allowedBiomes = AccessTools.Property(entry, "AllowedBiomes");
    spawnConfig = AccessTools.Property(entry, "SpawnConfig");
    playerReqs = AccessTools.Property(entry, "PlayerReqs");
    playerBiome = AccessTools.Property(playerReqs?.PropertyType, "PlayerCurrentBiome");

    var spawn = AccessTools.Method(Named("StarLevelSystem.modules.NemesisSystem.NemesisActions"),
      "NemesisRandomSpawner", new[] { typeof(Character) });
    if (creatureOps == null || enabled == null || action == null || allowedBiomes == null ||
        spawnConfig == null || playerBiome == null || spawn == null)
      throw new InvalidOperationException("StarLevelSystem's Nemesis ambush rules changed.");
    // The MoveNext of the iterator behind Spawn runs once per step of a summon, so patching it
    // catches every creature the summon creates.
    var rolls = AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(SpawnAbility), nameof(SpawnAbility.Spawn)));
    summoner = rolls == null ? null : AccessTools.Field(rolls.DeclaringType, "<>4__this");
    summonOwner = AccessTools.Field(typeof(SpawnAbility), "m_owner");
    if (summoner == null || summonOwner == null)
      throw new InvalidOperationException("The game's summoning changed.");
    var type = typeof(NemesisHuntingPacks);
    var place = AccessTools.Method(Named("StarLevelSystem.modules.NemesisSystem.NemesisRemoteSpawnControl"),
      "SpawnNemesisSpawn");
    // SpawnOnGround rewrites the second argument by ref, so index 1 must be a Vector3.
    if (place == null || place.GetParameters().Length < 2 || place.GetParameters()[1].ParameterType != typeof(Vector3))
      throw new InvalidOperationException("StarLevelSystem's Nemesis spawn placement changed.");
    // Leave is a finalizer so depth and the ground stack unwind even when the spawner throws.
    harmony.Patch(spawn, prefix: new(type, nameof(Enter)), transpiler: new(type, nameof(ChooseAtSpawn)),
      finalizer: new(type, nameof(Leave)));
    harmony.Patch(place, prefix: new(type, nameof(SpawnOnGround)));
    harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.Awake)),
      postfix: new(type, nameof(MarkOffspring)));
    // What a marked creature spawns while it dies, summons, splits or multiplies
    // is marked too.
    harmony.Patch(AccessTools.Method(typeof(Character), nameof(Character.OnDeath)),
      prefix: new(type, nameof(DeathStarts)), finalizer: new(type, nameof(Ends)));
    harmony.Patch(rolls,
      prefix: new(type, nameof(SummonStarts)), finalizer: new(type, nameof(Ends)));
    // The two synchronous methods get a counted scope; the two async ones return enumerators that
    // run later and get wrapped by CarryOffspring.
    var split = AccessTools.Method(Named("StarLevelSystem.Modifiers.Splitter+CharacterOnDeath"), "Prefix");
    var split2 = AccessTools.Method(Named("StarLevelSystem.Modifiers.Splitter+CharacterOnDeath"), "SpawnSplitsAsync");
    var drops = AccessTools.Method(Named("StarLevelSystem.modules.Loot.LootPerformanceChanges"), "DropItemsAsync");
    var byLevel = AccessTools.Method(Named("StarLevelSystem.modules.Spawnrate"), "CheckSetApplySpawnrate");
    if (split == null || split2 == null || drops == null || byLevel == null)
      throw new InvalidOperationException("StarLevelSystem's offspring creation changed.");
    harmony.Patch(split, prefix: new(type, nameof(DescendantStarts)), finalizer: new(type, nameof(Ends)));
    harmony.Patch(byLevel, prefix: new(type, nameof(DescendantStarts)), finalizer: new(type, nameof(Ends)),
      transpiler: new(type, nameof(InheritHunting)));
    harmony.Patch(split2, postfix: new(type, nameof(CarryOffspring)));
    harmony.Patch(drops, postfix: new(type, nameof(CarryOffspring)));
  }

  // Whether the creature came from a drawn ambush or from a marked creature.
  internal static bool Descends(Character character) {
    // False for a destroyed or null character, or one with no view or ZDO.
    return character && character.GetComponent<ZNetView>()?.GetZDO() is { } spirit && spirit.GetBool(Mark);
  }

  // Over lava, the outermost ambush moves to nearby dry ground of the same biome,
  // or is skipped when there is none.
  private static bool Enter(Character __0, bool __runOriginal) {
    // Counted before any early return so Leave's decrement always balances it.
    depth++;
    Vector3? ground = null;
    var run = true;
    // Only the outermost call relocates, and never for a marked character.
    if (__runOriginal && depth == 1 && __0 && !Descends(__0)
        && OverLava(__0.transform.position, out var biome)) {
      ground = LavaFreeGround(__0.transform.position, biome);
      // No dry ground found: returning false skips the spawner, and Leave still runs.
      run = ground.HasValue;
    }
    // Pushed even when null so each Leave pops exactly what its own Enter pushed.
    AmbushGround.Push(ground);
    return run;
  }

  private static Exception Leave(Exception __exception) {
    // Example: an outer call at depth 1 draws, so packAt is 1; a nested call at depth 2 leaving
    // does not clear it, and the outer call's Leave does.
    if (packAt == depth) packAt = 0;               // the pack drawn in this call ends with it
    if (AmbushGround.Count > 0) AmbushGround.Pop();
    --depth;
    return __exception;
  }

  // Places the ambush on the ground that Enter found.
  private static void SpawnOnGround(ref Vector3 __1) {
    // A null top means Enter found no lava, so the position stays as given.
    if (depth <= 0 || AmbushGround.Count == 0 || AmbushGround.Peek() is not { } where) return;
    __1 = where;
  }

  // Only the Ashlands have lava; the heightmap decides whether the point is on it.
  private static bool OverLava(Vector3 position, out Heightmap.Biome biome) {
    biome = default;
    // The cheap world-generator biome test runs first, so ground data is fetched only for Ashlands
    // points.
    if (!ZoneSystem.instance || WorldGenerator.instance == null
        || WorldGenerator.instance.GetBiome(position.x, position.z) != Heightmap.Biome.AshLands) return false;
    // GetGroundData snaps the position to ground height and yields the heightmap that decides
    // IsLava.
    ZoneSystem.instance.GetGroundData(ref position, out _, out biome, out _, out var map);
    return map && map.IsLava(position);
  }

  private static Vector3? LavaFreeGround(Vector3 origin, Heightmap.Biome biome) {
    // Rings go outward so the nearest qualifying point wins; the first probe is 3 metres straight
    // forward.
    for (float step = GroundStep; step <= GroundSearch; step += GroundStep) {
      for (int turn = 0; turn < GroundDirections; turn++) {
        var point = origin + Quaternion.Euler(0f, turn * 360f / GroundDirections, 0f) * Vector3.forward * step;
        ZoneSystem.instance.GetGroundData(ref point, out _, out var ground, out _, out var map);
        // The point must be in the same biome, above water level, and clear of lava around it.
        if (map && ground == biome && point.y > ZoneSystem.instance.m_waterLevel && Clear(map, point))
          return point;
      }
    }
    return null;
  }

  // The point and a ring around it must be off lava.
  private static bool Clear(Heightmap map, Vector3 point) {
    if (map.IsLava(point)) return false;
    // Eight points 45 degrees apart at GroundClearance; each may sit on another heightmap, and
    // none found counts as not clear.
    for (int turn = 0; turn < 8; turn++) {
      var next = point + Quaternion.Euler(0f, turn * 45f, 0f) * Vector3.forward * GroundClearance;
      var there = Heightmap.FindHeightmap(next);
      if (!there || there.IsLava(next)) return false;
    }
    return true;
  }

  private static void MarkOffspring(Character __instance) {
    // Marking happens in Awake, so only creatures created while a drawn call or offspring scope is
    // open are marked.
    if (packAt == 0 && offspring == 0) return;
    var view = __instance.GetComponent<ZNetView>();
    // Only the owner writes the ZDO.
    if (view && view.GetZDO() != null && view.IsOwner())
      view.GetZDO().Set(Mark, true);
  }

  private static void DeathStarts(Character __instance, out bool __state) {
    // __state records whether this call raised the counter, so Ends lowers it exactly once.
    __state = Descends(__instance);
    if (__state) offspring++;
  }

  private static void SummonStarts(object __instance, out bool __state) {
    // The enumerator's SpawnAbility and that ability's owner decide the mark.
    __state = summoner.GetValue(__instance) is SpawnAbility ability
      && Descends(summonOwner.GetValue(ability) as Character);
    if (__state) offspring++;
  }

  private static void DescendantStarts(Character __0, out bool __state) {
    __state = Descends(__0);
    if (__state) offspring++;
  }

  // A multiplied creature takes its parent's hunting, day despawn and event state.
  private static IEnumerable<CodeInstruction> InheritHunting(IEnumerable<CodeInstruction> instructions) {
    int matches = 0;
    foreach (var instruction in instructions) {
      yield return instruction;
      if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(UnityEngine.Object)
          && method.Name == "Instantiate" && method.ReturnType == typeof(GameObject)
          && method.GetParameters().Select(parameter => parameter.ParameterType)
            .SequenceEqual(new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) })) {
        // Instantiate leaves the new object on the stack; pushing argument 0, the parent as in
        // DescendantStarts, lets CopyHunting take both and hand the object back, leaving the stack
        // as before.
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return CodeInstruction.Call(typeof(NemesisHuntingPacks), nameof(CopyHunting));
        matches++;
      }
    }
    // Anything other than one match throws and the patch fails.
    if (matches != 1)
      throw new InvalidOperationException("StarLevelSystem's multiplied creature creation changed.");
  }

  private static GameObject CopyHunting(GameObject spawned, Character parent) {
    // A tamed parent passes nothing on.
    if (!parent || parent.IsTamed()) return spawned;
    var spirit = parent.GetComponent<ZNetView>()?.GetZDO();
    var brain = spawned.GetComponent<BaseAI>();
    if (spirit == null || !brain) return spawned;
    // The hunt flag comes from the parent's ZDO.
    brain.SetHuntPlayer(spirit.GetBool(ZDOVars.s_huntPlayer));
    if (brain is MonsterAI monster && parent.GetBaseAI() is MonsterAI parentMonster) {
      // These flags are only ever set, never cleared.
      if (parentMonster.DespawnInDay()) monster.SetDespawnInDay(true);
      if (parentMonster.IsEventCreature()) monster.SetEventCreature(true);
    }
    return spawned;
  }

  // Spawning that runs on in steps keeps the mark for each of its steps.
  private static void CarryOffspring(ref IEnumerator __result) {
    // Wrapped only when a marked scope was open at the moment the async method was called.
    if (offspring > 0) __result = MarkEachStep(__result);
  }

  private static IEnumerator MarkEachStep(IEnumerator spawning) {
    while (true) {
      // The counter is raised just during each MoveNext, so creatures made within a step are
      // marked and those made between steps are not; the finally keeps it balanced when a step
      // throws.
      offspring++;
      bool more;
      try {
        more = spawning.MoveNext();
      } finally {
        offspring--;
      }
      if (!more) yield break;
      yield return spawning.Current;
    }
  }

  private static Exception Ends(bool __state, Exception __exception) {
    // Shared finalizer for every counted prefix.
    if (__state) offspring--;
    return __exception;
  }

  // Ground found by each Enter still open.
  private static readonly Stack<Vector3?> AmbushGround = new();
  /// <summary>
  /// One generator shared by all biomes.
  /// </summary>
  private static readonly System.Random Shuffle = new();
  // Each biome's shuffled deck of packs: every pack comes up once before any
  // comes up again.
  private static readonly Dictionary<string, List<string>> Decks = new();

  // Each biome's last draw, kept from the top of its next deck.
  private static readonly Dictionary<string, string> Last = new();

  // Set on every creature spawned while a drawn ambush or a marked creature's
  // offspring is being made.
  private static readonly int Mark = "EpicLootProgressionFix.HuntingPack".GetStableHashCode();
  private static int depth;            // nesting of NemesisRandomSpawner calls

  // The depth whose call drew a pack, or 0.
  private static int packAt;
  // Marked creatures currently spawning offspring.
  private static int offspring;

  // Routes the rule's single SpawnConfig read through Choose.
  private static IEnumerable<CodeInstruction> ChooseAtSpawn(IEnumerable<CodeInstruction> instructions) {
    // Calls matches both call and callvirt to this getter.
    var read = spawnConfig.GetGetMethod();
    var code = instructions.ToList();
    var loaded = code.Where(instruction => instruction.Calls(read)).ToList();
    if (loaded.Count != 1)
      throw new InvalidOperationException("StarLevelSystem's Nemesis ambush spawn list read changed.");
    int point = code.IndexOf(loaded[0]);
    // The rule already on the stack becomes Choose's argument; labels move across so jumps still
    // land here.
    code[point] = new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(NemesisHuntingPacks), nameof(Choose)))
      .MoveLabelsFrom(code[point]);
    // Choose returns object, so the cast restores the property's type for the code after it.
    code.Insert(point + 1, new CodeInstruction(OpCodes.Castclass, spawnConfig.PropertyType));
    return code;
  }

  private static object Choose(object rule) {
    // The rule's own list is the fallback.
    var result = spawnConfig.GetValue(rule);
    if (PoolBiome(rule) is not { } biome) return result;
    // The biome's packs are the disabled entries named under its prefix.
    var rules = (IDictionary)creatureOps.GetValue(chanceChanges.GetValue(settings.GetValue(null)));
    var packs = new Dictionary<string, object>();
    string name = null;
    foreach (DictionaryEntry entry in rules) {
      var key = (string)entry.Key;
      // The name is used only in the log.
      if (ReferenceEquals(entry.Value, rule)) name = key;
      // The trailing slash keeps a biome name from matching a longer one that starts with it.
      if (key.StartsWith(Prefix + biome + '/', StringComparison.Ordinal) && !(bool)enabled.GetValue(entry.Value)
          && spawnConfig.GetValue(entry.Value) is var own && own != null)
        packs[key] = own;
    }
    // With no packs, packAt is left alone and nothing from this ambush is marked.
    if (packs.Count == 0) return result;
    // The empty name stands for the rule's own pack.
    var dealt = Deal(biome, new[] { "" }.Concat(packs.Keys).ToList());
    // Set even when the own pack is drawn, so its creatures are marked as well.
    packAt = depth;
    log.LogInfo($"Nemesis ambush {name}: {(dealt.Length == 0 ? "its own pack" : dealt)}.");
    return dealt.Length == 0 ? result : packs[dealt];
  }

  // The biome of a spawn rule limited to one biome, which its player must also
  // be in; otherwise null.
  private static string PoolBiome(object rule) {
    // The action is compared by its text.
    if (action.GetValue(rule).ToString() != "Spawn")
      return null;
    // Exactly one allowed biome is required.
    if (allowedBiomes.GetValue(rule) is not IList { Count: 1 } biomes)
      return null;
    var player = playerReqs.GetValue(rule);
    var biome = biomes[0].ToString();
    // The player requirement must name the same biome, compared as text; a missing requirement
    // returns null.
    return player != null && playerBiome.GetValue(player).ToString() == biome ? biome : null;
  }

  // Draws from the biome's deck, dealing a fresh shuffle once it is empty; packs
  // no longer configured leave the deck at once.
  private static string Deal(string biome, List<string> packs) {
    if (!Decks.TryGetValue(biome, out var deck)) Decks[biome] = deck = new();
    // A pack added to the configuration joins only at the next reshuffle.
    deck.RemoveAll(pack => !packs.Contains(pack));
    // An empty deck is refilled and shuffled; if the last draw lands on top it swaps with the
    // bottom, so with last draw A a deck [A, B, ""] becomes ["", B, A].
    if (deck.Count == 0) {
      deck.AddRange(packs);
      // Fisher–Yates shuffle: each position swaps with a random one at or below it.
      for (int i = deck.Count - 1; i > 0; i--) {
        int pick = Shuffle.Next(i + 1);
        (deck[i], deck[pick]) = (deck[pick], deck[i]);
      }
      // Keep the last draw from coming up twice in a row.
      if (deck.Count > 1 && Last.TryGetValue(biome, out var previous) && deck[0] == previous)
        (deck[0], deck[deck.Count - 1]) = (deck[deck.Count - 1], deck[0]);
    }
    var result = deck[0];
    deck.RemoveAt(0);
    // The draw is remembered for the next reshuffle's check.
    return Last[biome] = result;
  }
}
