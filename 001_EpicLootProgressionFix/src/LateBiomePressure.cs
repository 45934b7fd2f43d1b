/*
 * Makes listed late-biome creatures harder to shake off. When MonsterAI wakes, Setup picks
 * creatures spawned in the DeepNorth or AshLands biome that are neither tamed, bosses nor Nemesis
 * minibosses, raises their view and alert ranges and scales their speeds, keeping originals in a
 * per-character State. Transpilers swap two target-timeout constants in UpdateTarget and the
 * attack-range reads in UpdateAI and EquipBestWeapon for calls that return configured values only
 * while Active holds. Active rechecks exclusion on every call and rolls everything back once a
 * creature becomes tamed or a boss.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class LateBiomePressure
{
  /// <summary>
  /// Per-creature record of the ranges and speeds seen before the change and the speeds last
  /// written, so the change can be undone.
  /// </summary>
  private sealed class State
  {
    internal MonsterAI Ai;
    internal bool Active;
    internal float View, Alert, Multiplier;
    internal float Speed, Walk, Run;
    /// <summary>
    /// NaN never equals any speed, so Restore does nothing until Move has written values at least
    /// once.
    /// </summary>
    internal float WrittenSpeed = float.NaN, WrittenWalk = float.NaN, WrittenRun = float.NaN;
  }

  private const string CharredBow = "charred_bow";
  private const float NativeMemory = 30f;
  private const float NativeTimeout = 60f;

  /// <summary>
  /// Prefabs in Fast and Heavy take their speed multiplier from separate settings; those in Other
  /// are eligible but keep a multiplier of 1, gaining only the range changes.
  /// </summary>
  private static readonly HashSet<string> Fast = new()
  {
    "Charred_Twitcher", "Greydwarf_Frozen", "Frysling"
  };

  private static readonly HashSet<string> Heavy = new()
  {
    "Charred_Melee", "Skeleton_DeepNorth", "JotunWarrior", "JotunWarriorDualWield"
  };

  private static readonly HashSet<string> Other = new()
  {
    "Charred_Archer", "Charred_Mage", "Greydwarf_Shaman_Frozen"
  };

  /// <summary>
  /// Keyed weakly by character, so an entry lives only as long as its creature and never keeps it
  /// alive.
  /// </summary>
  private static readonly ConditionalWeakTable<Character, State> States = new();

  private static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPoint =
    AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint");

  private static string nemesisBoss;
  private static ObjectDB items;
  private static GameObject bow;

  internal static void Initialize(IntegrationPatches harmony)
  {
    void Patch(System.Reflection.MethodBase method, string prefix = null, string postfix = null, string transpiler = null)
    {
      if (method == null) throw new InvalidOperationException("A late-biome pressure hook moved.");
      harmony.Patch(method,
        prefix: prefix == null ? null : new HarmonyMethod(typeof(LateBiomePressure), prefix),
        postfix: postfix == null ? null : new HarmonyMethod(typeof(LateBiomePressure), postfix),
        transpiler: transpiler == null ? null : new HarmonyMethod(typeof(LateBiomePressure), transpiler));
    }

    Patch(AccessTools.DeclaredMethod(typeof(MonsterAI), "Awake"), postfix: "Setup");
    Patch(AccessTools.Method(typeof(MonsterAI), "UpdateTarget", new[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() }),
      transpiler: "Timeouts");
    Patch(AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI"), transpiler: "Decisions");
    Patch(AccessTools.Method(typeof(Humanoid), "EquipBestWeapon"), transpiler: "Selection");

    if (!StarLevelSystem.Installed) return;

    var dataType = StarLevelSystem.Assembly.GetType("StarLevelSystem.common.DataObjects");
    nemesisBoss = AccessTools.Field(dataType, "SLS_NEMESIS_BOSS")?.GetValue(null) as string
      ?? throw new InvalidOperationException("StarLevelSystem's Nemesis miniboss key changed.");

    // Unmultiply runs before ApplySpeedModifications and puts back the unscaled speeds; Speeds
    // runs after and scales whatever it wrote, so the multiplier applies once on top instead of
    // compounding each time it runs.
    Patch(AccessTools.Method(StarLevelSystem.Assembly.GetType(
      "StarLevelSystem.modules.AnimationAndSpeed.SpeedModifications"), "ApplySpeedModifications"),
      prefix: "Unmultiply", postfix: "Speeds");
  }

  private static bool Eligible(Character character, BaseAI ai)
  {
    var prefab = Utils.GetPrefabName(character.gameObject);
    if (!Fast.Contains(prefab) && !Heavy.Contains(prefab) && !Other.Contains(prefab)) return false;

    var view = GameFields.CharacterView(character);
    var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
    var biome = WorldGenerator.instance == null ? Heightmap.Biome.None : WorldGenerator.instance.GetBiome(SpawnPoint(ai));
    // With StarLevelSystem absent or no valid ZDO, the Nemesis check is skipped and the creature
    // counts as eligible.
    if (biome is Heightmap.Biome.DeepNorth or Heightmap.Biome.AshLands && !Excluded(character))
      return nemesisBoss == null || zdo == null || !zdo.GetBool(nemesisBoss);
    return false;
  }

  private static bool Excluded(Character character)
  {
    return character.IsTamed() || character.IsBoss();
  }

  private static void Setup(MonsterAI __instance)
  {
    var character = GameFields.AiCharacter(__instance);
    if (character == null || !Eligible(character, __instance)) return;

    var state = States.GetValue(character, _ => new State());
    // Guards against scaling twice: a second Setup would record already-raised ranges as originals
    // and multiply the speed again.
    if (state.Active) return;

    var prefab = Utils.GetPrefabName(character.gameObject);
    state.Ai = __instance;
    state.View = __instance.m_viewRange;
    state.Alert = __instance.m_alertRange;
    state.Multiplier = Fast.Contains(prefab) ? Plugin.LateBiomeFastSpeed.Value
      : Heavy.Contains(prefab) ? Plugin.LateBiomeHeavySpeed.Value : 1f;
    __instance.m_viewRange = Mathf.Max(state.View, Plugin.LateBiomeSightRange.Value);
    __instance.m_alertRange = Mathf.Max(state.Alert, Plugin.LateBiomeAlertRange.Value);
    state.Active = true;
    Move(character, state);
  }

  private static bool Active(Character character)
  {
    if (character == null || !States.TryGetValue(character, out var state) || !state.Active) return false;
    // Exclusion is rechecked here because a creature can be tamed after Setup; the first such call
    // restores ranges and speeds, and later calls return false until Setup runs again.
    if (!Excluded(character)) return true;

    state.Active = false;
    if (state.Ai)
    {
      state.Ai.m_viewRange = state.View;
      state.Ai.m_alertRange = state.Alert;
    }
    Restore(character, state);
    return false;
  }

  private static void Restore(Character character, State state)
  {
    // Speeds are put back only if they still equal what Move wrote; a value changed by other code
    // since is left alone. Example: base 4, multiplier 1.5, written 6; if m_speed is still 6 it
    // returns to 4.
    if (character.m_speed != state.WrittenSpeed || character.m_walkSpeed != state.WrittenWalk || character.m_runSpeed != state.WrittenRun)
      return;

    character.m_speed = state.Speed;
    character.m_walkSpeed = state.Walk;
    character.m_runSpeed = state.Run;
  }

  private static void Unmultiply(Character creature)
  {
    if (Active(creature) && States.TryGetValue(creature, out var state))
      Restore(creature, state);
  }

  private static void Speeds(Character creature)
  {
    if (Active(creature) && States.TryGetValue(creature, out var state))
      Move(creature, state);
  }

  private static void Move(Character character, State state)
  {
    state.Speed = character.m_speed;
    state.Walk = character.m_walkSpeed;
    state.Run = character.m_runSpeed;
    state.WrittenSpeed = character.m_speed = state.Speed * state.Multiplier;
    state.WrittenWalk = character.m_walkSpeed = state.Walk * state.Multiplier;
    state.WrittenRun = character.m_runSpeed = state.Run * state.Multiplier;
  }

  private static IEnumerable<CodeInstruction> Timeouts(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var sensed = AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature");
    var sensedMemory = Enumerable.Range(0, code.Count - 1)
      .Where(index => code[index].LoadsField(sensed) && code[index + 1].Is(OpCodes.Ldc_R4, NativeMemory))
      .ToList();
    var nativeTimeout = Enumerable.Range(0, code.Count)
      .Where(index => code[index].Is(OpCodes.Ldc_R4, NativeTimeout)).ToList();

    if (sensedMemory.Count != 1 || nativeTimeout.Count != 1) throw new InvalidOperationException("MonsterAI's target timeouts changed.");

    // Patching the later index first keeps the earlier one valid, since Call inserts an
    // instruction after its target.
    foreach (var (index, method) in new[] { (sensedMemory[0] + 1, "Memory"), (nativeTimeout[0], "Timeout") }.OrderByDescending(entry => entry.Item1))
      Call(code, index, method);

    return code;
  }

  private static IEnumerable<CodeInstruction> Decisions(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var ranges = Ranges(code);
    if (ranges.Count != 3) throw new InvalidOperationException("MonsterAI's attack ranges changed.");
    foreach (var index in ranges)
    {
      // The item is already on the stack; ldarg.0 pushes this MonsterAI in place of the m_shared
      // load, and the call consumes both in place of the m_aiAttackRange load. Editing in place
      // keeps labels and indices intact, so no entry shifts the others.
      code[index].opcode = OpCodes.Ldarg_0;
      code[index].operand = null;
      code[index + 1].opcode = OpCodes.Call;
      code[index + 1].operand = AccessTools.Method(typeof(LateBiomePressure), nameof(AttackRange));
    }
    return code;
  }

  private static IEnumerable<CodeInstruction> Selection(IEnumerable<CodeInstruction> instructions)
  {
    var code = instructions.ToList();
    var ranges = Ranges(code);
    if (ranges.Count != 1) throw new InvalidOperationException("Creature weapon selection changed.");
    // In EquipBestWeapon ldarg.0 is the Humanoid itself, which SelectionRange receives as owner.
    code[ranges[0]].opcode = OpCodes.Ldarg_0;
    code[ranges[0]].operand = null;
    code[ranges[0] + 1].opcode = OpCodes.Call;
    code[ranges[0] + 1].operand = AccessTools.Method(typeof(LateBiomePressure), nameof(SelectionRange));
    return code;
  }

  private static List<int> Ranges(List<CodeInstruction> code)
  {
    var shared = AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared");
    var range = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_aiAttackRange");
    return Enumerable.Range(0, code.Count - 1)
      .Where(index => code[index].LoadsField(shared) && code[index + 1].LoadsField(range))
      .ToList();
  }

  private static void Call(List<CodeInstruction> code, int index, string method)
  {
    code[index].opcode = OpCodes.Ldarg_0;
    code[index].operand = null;
    code.Insert(index + 1, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(LateBiomePressure), method)));
  }

  internal static float AttackRange(ItemDrop.ItemData item, MonsterAI ai)
  {
    return Range(item, GameFields.AiCharacter(ai));
  }

  private static float SelectionRange(ItemDrop.ItemData item, Humanoid owner)
  {
    return Range(item, owner);
  }

  private static float Range(ItemDrop.ItemData item, Character character)
  {
    var native = item.m_shared.m_aiAttackRange;
    // The bow prefab is looked up again whenever ObjectDB.instance differs from the cached one, so
    // a replaced database is not read stale.
    if (ObjectDB.instance != items)
    {
      items = ObjectDB.instance;
      bow = items != null ? items.GetItemPrefab(CharredBow) : null;
    }

    var configured = item.m_dropPrefab == null ? 0f : item.m_dropPrefab == bow ? Plugin.CharredBowRange.Value : 0f;
    // Only raises range: with a native 20 and a setting of 40 an active creature gets 40, while a
    // setting of 15 leaves 20; every other item keeps its native range.
    return configured > native && Active(character) ? configured : native;
  }

  /// <summary>
  /// Inactive creatures get the original 30 and 60 back, matching the constants that were replaced.
  /// </summary>
  private static float Memory(MonsterAI ai) => Active(GameFields.AiCharacter(ai))
    ? Plugin.LateBiomeTargetMemory.Value : NativeMemory;
  private static float Timeout(MonsterAI ai) => Active(GameFields.AiCharacter(ai))
    ? Plugin.LateBiomeAttackTimeout.Value : NativeTimeout;
}
