/*
 * Makes listed creatures spawned in the Ash Lands or Deep North more persistent pursuers.
 * Initialize hooks MonsterAI wake-up, target tracking, decision logic and humanoid weapon
 * selection, and also StarLevelSystem's speed pass when that mod is installed. Setup marks an
 * eligible creature active in a per-Character State, widens its sight and alert ranges and scales
 * its speeds. Every later hook asks Active, which also undoes ranges and speeds once the creature
 * becomes tamed or a boss. The transpilers replace fixed constants and field reads with calls that
 * return configured values for active creatures and native values for all others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    // --- Persist a late-biome encounter as a bounded virtual pursuit. ---
    internal static class LateBiomePressure
    {
        /// <summary>
        /// Item prefab name looked up in ObjectDB to identify the bow that may get the configured
        /// attack range.
        /// </summary>
        private const string CharredBow = "charred_bow";
        /// <summary>
        /// Native constants the Timeouts transpiler searches for in UpdateTarget; inactive
        /// creatures get these same values back.
        /// </summary>
        private const float NativeMemory = 30f;
        private const float NativeTimeout = 60f;
        /// <summary>
        /// FleeWhenHurt only overrides fleeing when the creature has not attacked for more than 30
        /// s and was hurt less than 20 s ago.
        /// </summary>
        private const float RetreatSinceAttacking = 30f;
        private const float RetreatSinceHurt = 20f;
        /// <summary>
        /// Seconds a HavePath answer is reused per creature before pathfinding is queried again.
        /// </summary>
        private const float PathCheckInterval = 2f;
        /// <summary>
        /// Prefab names scaled by LateBiomeFastSpeed; a name must be in one of these three sets for
        /// the creature to be eligible at all.
        /// </summary>
        private static readonly HashSet<string> Fast = new HashSet<string>
        {
            "Charred_Twitcher", "Greydwarf_Frozen", "Frysling"
        };
        /// <summary>
        /// Prefab names scaled by LateBiomeHeavySpeed.
        /// </summary>
        private static readonly HashSet<string> Heavy = new HashSet<string>
        {
            "Charred_Melee", "Skeleton_DeepNorth", "JotunWarrior", "JotunWarriorDualWield"
        };
        /// <summary>
        /// Eligible but kept at multiplier 1, so only their ranges, memory, timeouts, fleeing and
        /// bow range change.
        /// </summary>
        private static readonly HashSet<string> Other = new HashSet<string>
        {
            "Charred_Archer", "Charred_Mage", "Greydwarf_Shaman_Frozen"
        };
        /// <summary>
        /// Per-creature state keyed by Character; a ConditionalWeakTable does not keep its keys
        /// alive, so no explicit cleanup is needed.
        /// </summary>
        private static readonly ConditionalWeakTable<Character, State> States =
            new ConditionalWeakTable<Character, State>();
        private static readonly AccessTools.FieldRef<BaseAI, Character> Owner =
            AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, Vector3> SpawnPoint =
            AccessTools.FieldRefAccess<BaseAI, Vector3>("m_spawnPoint");
        private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
            AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
        private static readonly AccessTools.FieldRef<MonsterAI, float> SinceAttacking =
            AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceAttacking");
        private static readonly AccessTools.FieldRef<BaseAI, float> SinceHurt =
            AccessTools.FieldRefAccess<BaseAI, float>("m_timeSinceHurt");
        /// <summary>
        /// Delegate to BaseAI.HavePath that takes the AI as its first argument, with virtual
        /// dispatch kept.
        /// </summary>
        private static readonly Func<BaseAI, Vector3, bool> HavePath =
            AccessTools.MethodDelegate<Func<BaseAI, Vector3, bool>>(
                AccessTools.Method(typeof(BaseAI), "HavePath"), null, true);
        /// <summary>
        /// Stays null without StarLevelSystem, which makes Eligible skip the Nemesis check.
        /// </summary>
        private static string nemesisBoss;
        /// <summary>
        /// ObjectDB the cached bow prefab was read from; Range refreshes both when
        /// ObjectDB.instance is a different object.
        /// </summary>
        private static ObjectDB items;
        private static GameObject bow;

        /// <summary>
        /// Values captured when a creature is activated, plus the last speeds this class wrote.
        /// </summary>
        private sealed class State
        {
            /// <summary>
            /// Kept so Active, which only has the Character, can revert the AI's ranges.
            /// </summary>
            internal MonsterAI Ai;
            internal bool Active;
            internal float View;
            internal float Alert;
            internal float Multiplier;
            /// <summary>
            /// Unscaled speeds as of the last Move.
            /// </summary>
            internal float Speed;
            internal float Walk;
            internal float Run;
            /// <summary>
            /// NaN until Move writes; NaN compares unequal to every value, so Restore leaves speeds
            /// untouched before any Move.
            /// </summary>
            internal float WrittenSpeed = float.NaN;
            internal float WrittenWalk = float.NaN;
            internal float WrittenRun = float.NaN;
            /// <summary>
            /// Zero at first, so the first FleeWhenHurt evaluation queries a path immediately.
            /// </summary>
            internal float NextPathCheck;
            internal bool Unreachable;
        }

        /// <summary>
        /// Awake gets a postfix; UpdateTarget, UpdateAI and EquipBestWeapon get transpilers. The
        /// UpdateTarget overload is chosen by its exact parameter list, including the two ref
        /// bools.
        /// </summary>
        internal static void Initialize(Harmony harmony)
        {
            // Native AI owns identity, invulnerability, spawning, and old-script repair.
            Patch(AccessTools.DeclaredMethod(typeof(MonsterAI), "Awake"), null, "Setup", null, harmony);
            Patch(AccessTools.Method(typeof(MonsterAI), "UpdateTarget",
                    new[] { typeof(Humanoid), typeof(float), typeof(bool).MakeByRefType(), typeof(bool).MakeByRefType() }),
                null, null, nameof(Timeouts), harmony);
            Patch(AccessTools.DeclaredMethod(typeof(MonsterAI), "UpdateAI"),
                null, null, nameof(Decisions), harmony);
            Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.EquipBestWeapon)),
                null, null, nameof(Selection), harmony);
            // Without StarLevelSystem, the Nemesis check and speed hooks are skipped and
            // nemesisBoss stays null.
            if (!StarLevelSystem.Installed) return;
            // Reads the mod's static key string by reflection; a missing field or a non-string
            // value throws.
            nemesisBoss = AccessTools.Field(StarLevelSystem.Assembly.GetType(
                    "StarLevelSystem.common.DataObjects"), "SLS_NEMESIS_BOSS")?.GetValue(null)
                as string ?? throw new InvalidOperationException(
                    "StarLevelSystem's Nemesis miniboss key changed.");
            // Unmultiply runs before StarLevelSystem recomputes speeds and Speeds runs after, so
            // its modifications apply to base speeds and the late-biome multiplier is laid on top.
            Patch(AccessTools.Method(StarLevelSystem.Assembly.GetType(
                    "StarLevelSystem.modules.AnimationAndSpeed.SpeedModifications"),
                "ApplySpeedModifications"), "Unmultiply", "Speeds", null, harmony);
        }

        /// <summary>
        /// Throws when a target method is missing; each non-null hook name becomes a HarmonyMethod
        /// on this class, and null names stay null.
        /// </summary>
        private static void Patch(MethodBase method, string prefix, string postfix, string transpiler,
            Harmony harmony)
        {
            if (method == null)
                throw new InvalidOperationException("A late-biome pressure hook moved.");
            harmony.Patch(method,
                prefix == null ? null : new HarmonyMethod(typeof(LateBiomePressure), prefix),
                postfix == null ? null : new HarmonyMethod(typeof(LateBiomePressure), postfix),
                transpiler == null ? null : new HarmonyMethod(typeof(LateBiomePressure), transpiler));
        }

        /// <summary>
        /// Requires a listed prefab, a spawn-point biome of Ash Lands or Deep North, a creature
        /// that is neither tamed nor a boss, and no Nemesis flag. The biome comes from the spawn
        /// point, not the current position.
        /// </summary>
        private static bool Eligible(Character character, BaseAI ai)
        {
            string prefab = Utils.GetPrefabName(character.gameObject);
            if (!Fast.Contains(prefab) && !Heavy.Contains(prefab) && !Other.Contains(prefab))
                return false;
            ZNetView view = GameFields.CharacterView(character);
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Without a WorldGenerator the biome is None, which fails the biome test.
            Heightmap.Biome biome = WorldGenerator.instance == null
                ? Heightmap.Biome.None
                : WorldGenerator.instance.GetBiome(SpawnPoint(ai));
            // The Nemesis test passes when the key is unknown or the creature has no valid ZDO.
            return (biome == Heightmap.Biome.AshLands || biome == Heightmap.Biome.DeepNorth) &&
                   !Excluded(character) &&
                   (nemesisBoss == null || zdo == null || !zdo.GetBool(nemesisBoss));
        }

        private static bool Excluded(Character character)
        {
            return character.IsTamed() || character.IsBoss();
        }

        /// <summary>
        /// Postfix on MonsterAI.Awake.
        /// </summary>
        private static void Setup(MonsterAI __instance)
        {
            Character character = Owner(__instance);
            if (character == null || !Eligible(character, __instance)) return;
            // GetValue creates the state the first time a character is seen.
            State state = States.GetValue(character, _ => new State());
            // Runtime reconfiguration applies on the next encounter, never to active speeds.
            if (state.Active) return;
            string prefab = Utils.GetPrefabName(character.gameObject);
            state.Ai = __instance;
            state.View = __instance.m_viewRange;
            state.Alert = __instance.m_alertRange;
            // Example: Charred_Twitcher takes LateBiomeFastSpeed, Charred_Melee takes
            // LateBiomeHeavySpeed and Charred_Archer keeps 1.
            state.Multiplier = Fast.Contains(prefab) ? Plugin.LateBiomeFastSpeed.Value :
                               Heavy.Contains(prefab) ? Plugin.LateBiomeHeavySpeed.Value : 1f;
            // Mathf.Max only widens: a native view range of 30 with a configured 20 stays 30.
            __instance.m_viewRange = Mathf.Max(state.View, Plugin.LateBiomeSightRange.Value);
            __instance.m_alertRange = Mathf.Max(state.Alert, Plugin.LateBiomeAlertRange.Value);
            state.Active = true;
            Move(character, state);
        }

        /// <summary>
        /// Single gate for every hook; false means native behaviour.
        /// </summary>
        private static bool Active(Character character)
        {
            State state;
            if (character == null || !States.TryGetValue(character, out state) ||
                !state.Active)
                return false;
            // Still neither tamed nor a boss, so there is nothing to undo.
            if (!Excluded(character)) return true;
            // Deactivation may happen inside StarLevelSystem's restore window; revert it
            // exactly once before accepting the creature's new exempt state.
            state.Active = false;
            // Unity null check, so a destroyed AI is skipped while the Character key is still
            // reachable.
            if (state.Ai)
            {
                state.Ai.m_viewRange = state.View;
                state.Ai.m_alertRange = state.Alert;
            }
            Restore(character, state);
            return false;
        }

        /// <summary>
        /// Example: base speed 4 with multiplier 1.5 was written as 6. If m_speed is still 6 it
        /// returns to 4; if anything set it to 5, all three speeds are left as they are.
        /// </summary>
        private static void Restore(Character character, State state)
        {
            // Preserve native changes made inside StarLevelSystem's restore-recalc window.
            if (character.m_speed != state.WrittenSpeed ||
                character.m_walkSpeed != state.WrittenWalk ||
                character.m_runSpeed != state.WrittenRun)
                return;
            character.m_speed = state.Speed;
            character.m_walkSpeed = state.Walk;
            character.m_runSpeed = state.Run;
        }

        /// <summary>
        /// StarLevelSystem prefix that puts base speeds back before its recalculation. Active may
        /// already deactivate and restore, in which case it returns false and nothing more happens.
        /// </summary>
        private static void Unmultiply(Character creature)
        {
            State state;
            if (!Active(creature) || !States.TryGetValue(creature, out state)) return;
            Restore(creature, state);
        }

        /// <summary>
        /// StarLevelSystem postfix that recaptures its results as the new base and scales them.
        /// </summary>
        private static void Speeds(Character creature)
        {
            State state;
            if (Active(creature) && States.TryGetValue(creature, out state))
                Move(creature, state);
        }

        /// <summary>
        /// Each assignment stores the current value as base, then writes base times Multiplier and
        /// records it. The current values are taken as unscaled. Example: m_runSpeed 8 with
        /// multiplier 1.25 gives Run 8, and m_runSpeed and WrittenRun 10.
        /// </summary>
        private static void Move(Character character, State state)
        {
            character.m_speed = (state.Speed = character.m_speed) * state.Multiplier;
            character.m_walkSpeed = (state.Walk = character.m_walkSpeed) * state.Multiplier;
            character.m_runSpeed = (state.Run = character.m_runSpeed) * state.Multiplier;
            state.WrittenSpeed = character.m_speed;
            state.WrittenWalk = character.m_walkSpeed;
            state.WrittenRun = character.m_runSpeed;
        }

        // --- Independent memory and attack timeout constants ---
        private static IEnumerable<CodeInstruction> Timeouts(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo sensed = AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature");
            // The memory constant is the 30 loaded right after m_timeSinceSensedTargetCreature,
            // and the timeout is the method's only 60; anything other than exactly one of each
            // throws.
            List<int> memories = Enumerable.Range(0, code.Count - 1)
                .Where(index => code[index].LoadsField(sensed) &&
                                code[index + 1].Is(OpCodes.Ldc_R4, NativeMemory))
                .ToList();
            List<int> timeouts = Enumerable.Range(0, code.Count)
                .Where(index => code[index].Is(OpCodes.Ldc_R4, NativeTimeout))
                .ToList();
            if (memories.Count != 1 || timeouts.Count != 1)
                throw new InvalidOperationException("MonsterAI's target timeouts changed.");
            // Edits run from the highest index down because Call inserts an instruction, which
            // would shift any lower-priority index still waiting to be edited.
            foreach (var edit in new[]
            {
                new { Index = memories[0] + 1, Method = "Memory" },
                new { Index = timeouts[0], Method = "Timeout" }
            }.OrderByDescending(entry => entry.Index))
                Call(code, edit.Index, edit.Method);
            return code;
        }

        // --- Bounded fleeing and native anchored melee/ranged re-entry ---
        private static IEnumerable<CodeInstruction> Decisions(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo flee = AccessTools.Field(typeof(MonsterAI), "m_fleeIfHurtWhenTargetCantBeReached");
            // Exactly one read of the flee flag and three attack-range reads are expected, or the
            // method throws.
            List<CodeInstruction> fleeLoads = code.Where(instruction => instruction.LoadsField(flee)).ToList();
            List<int> ranges = Ranges(code);
            if (fleeLoads.Count != 1 || ranges.Count != 3)
                throw new InvalidOperationException("MonsterAI's retreat or attack ranges changed.");
            // Keep the native bool fork that calls RunAwayFromTarget; its input becomes bounded.
            fleeLoads[0].opcode = OpCodes.Call;
            // The ldfld already has the AI on the stack; the static call consumes that same AI and
            // returns a bool, so the stack shape is unchanged.
            fleeLoads[0].operand = AccessTools.Method(typeof(LateBiomePressure), nameof(FleeWhenHurt));
            // Each item.m_shared.m_aiAttackRange pair becomes ldarg.0 (the MonsterAI) plus call
            // AttackRange(item, ai). The instruction count stays the same, so the indices from
            // Ranges stay valid and labels stay on their instructions.
            foreach (int index in ranges)
            {
                code[index].opcode = OpCodes.Ldarg_0;
                code[index].operand = null;
                code[index + 1].opcode = OpCodes.Call;
                code[index + 1].operand = AccessTools.Method(typeof(LateBiomePressure), nameof(AttackRange));
            }
            return code;
        }

        // --- Prefer a visibly implemented Charred bow ---
        private static IEnumerable<CodeInstruction> Selection(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            List<int> ranges = Ranges(code);
            if (ranges.Count != 1)
                throw new InvalidOperationException("Creature weapon selection changed.");
            // Same rewrite in EquipBestWeapon, where ldarg.0 is the Humanoid, so SelectionRange
            // receives the item and its owner.
            code[ranges[0]].opcode = OpCodes.Ldarg_0;
            code[ranges[0]].operand = null;
            code[ranges[0] + 1].opcode = OpCodes.Call;
            code[ranges[0] + 1].operand = AccessTools.Method(typeof(LateBiomePressure), nameof(SelectionRange));
            return code;
        }

        /// <summary>
        /// Indices where ldfld m_shared is directly followed by ldfld m_aiAttackRange; the range
        /// stops one short of the end so index + 1 always exists.
        /// </summary>
        private static List<int> Ranges(List<CodeInstruction> code)
        {
            FieldInfo shared = AccessTools.Field(typeof(ItemDrop.ItemData), "m_shared");
            FieldInfo range = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_aiAttackRange");
            return Enumerable.Range(0, code.Count - 1)
                .Where(index => code[index].LoadsField(shared) && code[index + 1].LoadsField(range))
                .ToList();
        }

        /// <summary>
        /// Turns the constant into ldarg.0 and inserts the call after it; the call consumes the AI
        /// and leaves one float, as the constant did.
        /// </summary>
        private static void Call(List<CodeInstruction> code, int index, string method)
        {
            code[index].opcode = OpCodes.Ldarg_0;
            code[index].operand = null;
            code.Insert(index + 1, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(LateBiomePressure), method)));
        }

        /// <summary>
        /// Inactive creatures get the native 30 back, so patched code behaves as before for them.
        /// </summary>
        private static float Memory(MonsterAI ai)
        {
            return Active(Owner(ai)) ? Plugin.LateBiomeTargetMemory.Value : NativeMemory;
        }

        private static float Timeout(MonsterAI ai)
        {
            return Active(Owner(ai)) ? Plugin.LateBiomeAttackTimeout.Value : NativeTimeout;
        }

        /// <summary>
        /// False keeps the native "never flee" result. Returns true, leaving the choice to native
        /// logic, for inactive creatures, no target, an attack within the last 30 s, no hurt within
        /// the last 20 s, or missing state. Otherwise it returns true only when no path to the
        /// target exists.
        /// </summary>
        private static bool FleeWhenHurt(MonsterAI ai)
        {
            if (!ai.m_fleeIfHurtWhenTargetCantBeReached) return false;
            Character character = Owner(ai);
            Character target = Target(ai);
            State state;
            if (!Active(character) || target == null || SinceAttacking(ai) <= RetreatSinceAttacking ||
                SinceHurt(ai) >= RetreatSinceHurt || !States.TryGetValue(character, out state))
                return true;
            // Pathfinding is the expensive edge query. Reusing its result briefly lets
            // the creature pursue while throttling scenes full of late-biome archers.
            if (Time.time >= state.NextPathCheck)
            {
                // Example: at Time.time 100 the path is checked and the next check is due at 102;
                // a call at 101 reuses the stored answer.
                state.Unreachable = !HavePath(ai, target.transform.position);
                state.NextPathCheck = Time.time + PathCheckInterval;
            }
            return state.Unreachable;
        }

        private static float AttackRange(ItemDrop.ItemData item, MonsterAI ai)
        {
            return Range(item, Owner(ai));
        }

        private static float SelectionRange(ItemDrop.ItemData item, Humanoid owner)
        {
            return Range(item, owner);
        }

        /// <summary>
        /// Uses the Charred bow range only for an active creature and only when it exceeds the
        /// item's own range. Example: item range 30 with a configured 40 gives 40, and with a
        /// configured 20 gives 30.
        /// </summary>
        private static float Range(ItemDrop.ItemData item, Character character)
        {
            float normal = item.m_shared.m_aiAttackRange;
            // A replaced ObjectDB is detected by reference and the bow is looked up again; with no
            // ObjectDB, bow is null.
            if (!ReferenceEquals(ObjectDB.instance, items))
            {
                items = ObjectDB.instance;
                bow = items == null ? null : items.GetItemPrefab(CharredBow);
            }
            // Items without a drop prefab never count as the bow.
            float special = ReferenceEquals(item.m_dropPrefab, null) ? 0 :
                ReferenceEquals(item.m_dropPrefab, bow) ? Plugin.CharredBowRange.Value : 0;
            return special > normal && Active(character) ? special : normal;
        }
    }
}
