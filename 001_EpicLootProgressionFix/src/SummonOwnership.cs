/*
 * Records, on each networked creature's synced data, which player raised it and with which staff,
 * and answers ownership questions from that record. Harmony hooks feed it: a spawn-setup postfix
 * writes the record, a follow-target postfix backfills it for older creatures, and three
 * transpilers on the tame limit routine rewrite its census, notice and debug log. The queries
 * check the record in a fixed order (bat summons, the el-sumby and el-spirit longs, then the staff
 * table), and the first non-zero match wins. PlayerId keeps a one-entry cache of the local
 * player's id.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class SummonOwnership
{
    /// <summary>
    /// Both keys are stored only as stable hashes, so readers and writers on every peer must use
    /// these exact strings to find the same entries.
    /// </summary>
    private const string SummonerKey = "valheim.epiclootprogressionfix.summoner";
    private const string StaffKey = "valheim.epiclootprogressionfix.summoning-staff";
    private static readonly int SummonerHash = SummonerKey.GetStableHashCode();
    private static readonly int StaffHash = StaffKey.GetStableHashCode();
    private static readonly int RaisedByHash = "el-sumby".GetStableHashCode();
    private static readonly int SpiritHash = "el-spirit".GetStableHashCode();
    internal const string SkeletonStaff = "StaffSkeleton";
    internal const string SpiritStaff = "StaffSpiritCaller";
    /// <summary>
    /// Keyed by the stable hash of the creature prefab name, which is what ZDO.GetPrefab returns,
    /// so lookups need no string work. All four spirit animals map to one staff, and that is what
    /// lets them share one limit.
    /// </summary>
    private static readonly Dictionary<int, string> StaffTypes = new Dictionary<string, string>
    {
        ["Skeleton_Friendly"] = SkeletonStaff,
        ["Bjorn_spiritcaller"] = SpiritStaff,
        ["Moose_spiritcaller"] = SpiritStaff,
        ["Wolf_spiritcaller"] = SpiritStaff,
        ["Boar_spiritcaller"] = SpiritStaff,
        ["staff_greenroots_tentaroot"] = "StaffGreenRoots",
        ["Troll_Summoned"] = "StaffRedTroll"
    }.ToDictionary(pair => pair.Key.GetStableHashCode(), pair => pair.Value);
    /// <summary>
    /// Distinct staff names from the table, used only by IsStaff.
    /// </summary>
    private static readonly HashSet<string> Staffs = new HashSet<string>(StaffTypes.Values);
    /// <summary>
    /// When false, PlayerId skips its cache and asks the player every time.
    /// </summary>
    internal static bool KeepPlayerId = true;

    /// <summary>
    /// Follower means a skeleton or spirit summon, or a creature carrying el-spirit. Tame means any
    /// other tamed MonsterAI creature that is not a bat and has no el-sumby mark.
    /// </summary>
    internal enum Companion { None, Follower, Tame }

    /// <summary>
    /// The three transpilers all rewrite UnsummonMaxInstances and are chained in this order. Each
    /// one throws if its IL pattern is not found, which makes the patch fail instead of changing
    /// the wrong code.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(SpawnAbility), "SetupAoe"), postfix: new HarmonyMethod(typeof(SummonOwnership), nameof(RecordCreation)));
        harmony.Patch(AccessTools.Method(typeof(MonsterAI), nameof(MonsterAI.SetFollowTarget)), postfix: new HarmonyMethod(typeof(SummonOwnership), nameof(RememberFollow)));
        harmony.Patch(AccessTools.Method(typeof(Tameable), "UnsummonMaxInstances"), transpiler: new HarmonyMethod(typeof(SummonOwnership), nameof(ShareSpiritLimit)));
        harmony.Patch(AccessTools.Method(typeof(Tameable), "UnsummonMaxInstances"), transpiler: new HarmonyMethod(typeof(SummonOwnership), nameof(ExplainLimit)));
        harmony.Patch(AccessTools.Method(typeof(Tameable), "UnsummonMaxInstances"), transpiler: new HarmonyMethod(typeof(SummonOwnership), nameof(SkipReleaseCensusLog)));
        harmony.Patch(AccessTools.Method(typeof(SpawnAbility), nameof(SpawnAbility.Setup)), prefix: new HarmonyMethod(typeof(SummonOwnership), nameof(RemoveSharedLimit)));
    }

    /// <summary>
    /// Prefix on SpawnAbility.Setup. It acts only for player casters whose level-up settings
    /// include a level-zero-or-below step. It zeroes m_maxSpawned when the ability limits per
    /// caster or commands every spawned prefab, which must all be non-null and tameable.
    /// </summary>
    private static void RemoveSharedLimit(SpawnAbility __instance, Character owner)
    {
        if (owner is not Player || __instance.m_levelUpSettings == null || !__instance.m_levelUpSettings.Any(setting => setting.m_skillLevel <= 0)) return;
        if (TrollstavSummons.LimitsPerCaster(__instance) || __instance.m_commandOnSpawn && __instance.m_spawnPrefab.All(prefab => prefab && prefab.GetComponent<Tameable>()))
            __instance.m_maxSpawned = 0;
    }

    private static IEnumerable<CodeInstruction> ShareSpiritLimit(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo name = AccessTools.Field(typeof(Character), nameof(Character.m_name));
        MethodInfo equality = AccessTools.Method(typeof(string), "op_Equality", new[] { typeof(string), typeof(string) });
        // Matches the comparison of a census entry's m_name with this.m_character.m_name. The
        // range starts at 4 so that index-4 is never negative.
        List<int> prefabCensus = Enumerable.Range(4, Math.Max(0, code.Count - 4)).Where(index =>
            code[index].Calls(equality) && code[index - 1].LoadsField(name) &&
            code[index - 2].LoadsField(AccessTools.Field(typeof(Tameable), "m_character")) &&
            code[index - 3].IsLdarg(0) && code[index - 4].LoadsField(name)).ToList();
        if (prefabCensus.Count != 1) throw new InvalidOperationException("The native summon-limit census changed.");
        // Each name load becomes a call to SummonKind. That call takes the same Character from the
        // stack and leaves a string, so the stack shape and the op_Equality call stay valid.
        foreach (int offset in new[] { prefabCensus[0] - 4, prefabCensus[0] - 1 })
        {
            code[offset].opcode = OpCodes.Call;
            code[offset].operand = AccessTools.Method(typeof(SummonOwnership), nameof(SummonKind));
        }
        return code;
    }

    /// <summary>
    /// Wolf and Boar spirit callers both return "StaffSpiritCaller", so the census counts them as
    /// one kind. Any other creature keeps its own m_name.
    /// </summary>
    private static string SummonKind(Character character) => StaffFor(GameFields.CharacterView.Invoke(character)?.GetZDO()) == SpiritStaff ? SpiritStaff : character.m_name;

    /// <summary>
    /// Replaces exactly one read of the m_maxSummonReached field with a call to LimitNotice, which
    /// takes the same Tameable from the stack.
    /// </summary>
    private static IEnumerable<CodeInstruction> ExplainLimit(IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions, instruction => instruction.LoadsField(AccessTools.Field(typeof(Tameable), nameof(Tameable.m_maxSummonReached))),
            AccessTools.Method(typeof(SummonOwnership), nameof(LimitNotice)), 1, "The native summon-limit notice changed.");

    private static IEnumerable<CodeInstruction> SkipReleaseCensusLog(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        List<CodeInstruction> code = instructions.ToList();
        int start = code.FindIndex(instruction => instruction.opcode == OpCodes.Ldstr && instruction.operand is string text && text.StartsWith("Summon Name: {0}", StringComparison.Ordinal));
        MethodInfo log = AccessTools.Method(typeof(ZLog), nameof(ZLog.DevLog));
        int call = code.FindIndex(instruction => instruction.Calls(log));
        // The guarded range must not be a branch target except at its start and must hold no
        // branches itself. Otherwise skipping it could jump over or into live control flow.
        if (start < 0 || call <= start || call + 1 >= code.Count || code.FindLastIndex(instruction => instruction.Calls(log)) != call || code.Skip(start).Take(call - start + 1).Any(instruction => instruction.labels.Count > 0 && instruction != code[start] || instruction.Branches(out _)))
            throw new InvalidOperationException("The native summon-limit log changed.");
        Label end = generator.DefineLabel();
        // The jump target sits after the DevLog call, so a release build skips the string, its
        // arguments and the call as one unit.
        code[call + 1].labels.Add(end);
        CodeInstruction gate = new CodeInstruction(OpCodes.Call, AccessTools.PropertyGetter(typeof(Debug), nameof(Debug.isDebugBuild)));
        // Any jump that led to the Ldstr now lands on the gate, so the gate cannot be bypassed.
        gate.MoveLabelsFrom(code[start]);
        code.InsertRange(start, new[] { gate, new CodeInstruction(OpCodes.Brfalse, end) });
        return code;
    }

    private static string LimitNotice(Tameable tame)
    {
        ZDO data = tame.GetComponent<ZNetView>()?.GetZDO();
        string staff = StaffFor(data);
        int limit = data == null ? 0 : data.GetInt(ZDOVars.s_maxInstances);
        // Falls back to the game's text when the ZDO gives no limit or the staff is neither
        // skeleton nor spirit. With a limit of 1 and the spirit staff, the text reads "holds 1
        // animal".
        if (limit < 1 || staff != SpiritStaff && staff != SkeletonStaff) return tame.m_maxSummonReached;
        return staff == SpiritStaff
            ? $"Your Spirit Caller holds {limit} {(limit == 1 ? "animal" : "animals")}, so your oldest one left."
            : $"Your Dead Raiser holds {limit} {(limit == 1 ? "skeleton" : "skeletons")}, so your oldest one left.";
    }

    /// <summary>
    /// Postfix on SpawnAbility.SetupAoe, where __0 is the spawned creature. It writes only when
    /// this peer owns the ZDO and the prefab is in the staff table. It stores the weapon's drop
    /// prefab name, not the table's staff name.
    /// </summary>
    private static void RecordCreation(Character __0, Character ___m_owner, ItemDrop.ItemData ___m_weapon)
    {
        if (___m_owner is not Player player || ___m_weapon?.m_dropPrefab == null) return;
        ZNetView view = __0 ? GameFields.CharacterView.Invoke(__0) : null;
        if (!view || !view.IsValid() || !view.IsOwner() || !StaffTypes.ContainsKey(view.GetZDO().GetPrefab())) return;
        view.GetZDO().Set(SummonerHash, player.GetPlayerID());
        view.GetZDO().Set(StaffHash, ___m_weapon.m_dropPrefab.name);
    }

    /// <summary>
    /// Runs after SetFollowTarget. It passes the followed player to TryGet, so a creature without a
    /// record gets one written as soon as it follows someone.
    /// </summary>
    private static void RememberFollow(MonsterAI __instance, GameObject __0)
    {
        Player player = __0 ? __0.GetComponent<Player>() : null;
        if (player) TryGet(__instance.GetComponent<Character>(), out _, out _, player);
    }

    internal static bool IsFollower(Character character)
    {
        ZNetView view = character ? GameFields.CharacterView.Invoke(character) : null;
        if (!character || !character.IsTamed() || !view || !view.IsValid()) return false;
        ZDO data = view.GetZDO();
        // Table prefabs count only for the skeleton or spirit staff, so roots and troll summons
        // are never followers. Creatures outside the table count only through el-spirit.
        return StaffTypes.TryGetValue(data.GetPrefab(), out string staff) ? staff == SkeletonStaff || staff == SpiritStaff : data.GetLong(SpiritHash) != 0;
    }

    internal static Companion CompanionOf(Character character)
    {
        if (!character || !character.IsTamed()) return Companion.None;
        ZNetView view = GameFields.CharacterView.Invoke(character);
        if (!view || !view.IsValid()) return Companion.None;
        ZDO data = view.GetZDO();
        if (StaffTypes.TryGetValue(data.GetPrefab(), out string staff)) return staff == SkeletonStaff || staff == SpiritStaff ? Companion.Follower : Companion.None;
        if (data.GetLong(SpiritHash) != 0) return Companion.Follower;
        // A bat, an el-sumby creature or a creature without MonsterAI is tamed but is not a tame.
        if (SummonedBats.IsBat(data) || data.GetLong(RaisedByHash) != 0 || character.GetBaseAI() is not MonsterAI) return Companion.None;
        return Companion.Tame;
    }

    internal static bool IsFylgjaSpirit(ZDO data) => data != null && data.GetLong(SpiritHash) != 0;

    internal static bool IsFylgjaSpirit(Character character)
    {
        ZNetView view = character ? GameFields.CharacterView.Invoke(character) : null;
        return view && view.IsValid() && IsFylgjaSpirit(view.GetZDO());
    }

    /// <param name="following">A hook that already holds the AI's follow target reads the same object in place.</param>
    internal static bool TryGet(Character character, out long summoner, out string staff, Player following = null)
    {
        summoner = 0;
        staff = null;
        ZNetView view = character ? GameFields.CharacterView.Invoke(character) : null;
        // Only prefabs in the staff table can carry a record. Everything else fails at once with
        // summoner 0 and staff null.
        if (!character || !view || !view.IsValid() || !StaffTypes.TryGetValue(view.GetZDO().GetPrefab(), out string kind)) return false;
        ZDO data = view.GetZDO();
        summoner = data.GetLong(SummonerHash);
        staff = data.GetString(StaffHash);
        // A record with a summoner but an empty staff counts as a failure, and no backfill is
        // tried.
        if (summoner != 0) return !string.IsNullOrEmpty(staff);
        if (!IsFollower(character)) return false;
        string name = data.GetString(ZDOVars.s_follow);
        if (!string.IsNullOrEmpty(name))
        {
            // Take(2) is enough to tell a unique name from a duplicate. Two players sharing the
            // name, or a mismatch with the given follower, give up rather than pick one.
            Player[] players = Player.GetAllPlayers().Where(player => player.GetPlayerName() == name).Take(2).ToArray();
            if (players.Length != 1 || following && following != players[0]) return false;
            following = players[0];
        }
        if (!following)
        {
            // With no follow name stored, the AI's live follow target is the last source.
            GameObject target = character.GetComponent<MonsterAI>()?.GetFollowTarget();
            following = target ? target.GetComponent<Player>() : null;
        }
        if (!following) return false;
        summoner = following.GetPlayerID();
        // A backfilled record stores the table's staff name, whereas RecordCreation stores the
        // weapon prefab name.
        staff = kind;
        // Only the owning peer writes to the ZDO. Other peers still return the derived result but
        // do not save it.
        if (view.IsOwner())
        {
            data.Set(SummonerHash, summoner);
            data.Set(StaffHash, staff);
        }
        return true;
    }

    internal static bool IsPlayerSummon(Character character)
    {
        ZNetView view = character ? GameFields.CharacterView.Invoke(character) : null;
        return IsPlayerSummon(view && view.IsValid() ? view.GetZDO() : null);
    }

    /// <summary>
    /// Any of the four marks makes the creature a player summon: a known staff prefab, a bat
    /// summoner, el-sumby or el-spirit.
    /// </summary>
    internal static bool IsPlayerSummon(ZDO data) => data != null && (StaffFor(data) != null || SummonedBats.SummonerId(data) != 0 || data.GetLong(RaisedByHash) != 0 || data.GetLong(SpiritHash) != 0);

    /// <summary>
    /// Compares every mark with the local player's cached id. The notBat flag skips the bat check
    /// so callers can include bats.
    /// </summary>
    internal static bool OwnSummon(Character character, bool notBat = false)
    {
        Player player = Player.m_localPlayer;
        if (!player || !character || !character.IsTamed() || !notBat && SummonedBats.IsBat(character)) return false;
        ZDO data = GameFields.CharacterView.Invoke(character).GetZDO();
        long id = PlayerId(player);
        if (id == 0) return false;
        return data.GetLong(RaisedByHash) == id || data.GetLong(SpiritHash) == id || StaffTypes.ContainsKey(data.GetPrefab()) && TryGet(character, out long summoner, out _) && summoner == id;
    }

    private static long idValue;
    private static ZDO idRecord;
    private static ZDOID idRecordId;
    private static long PlayerId(Player player)
    {
        if (!KeepPlayerId) return player.GetPlayerID();
        ZNetView view = GameFields.CharacterView.Invoke(player);
        if (!view.IsValid()) return 0;
        ZDO data = view.GetZDO();
        // The cache is hit only for the same ZDO object with an unchanged uid, so a respawned or
        // reloaded player reads its id again.
        if (idValue != 0 && ReferenceEquals(data, idRecord) && data.m_uid == idRecordId) return idValue;
        long id = player.GetPlayerID();
        // A zero id is never cached, so a player whose id is not yet known is asked again on the
        // next call.
        if (id != 0) { idRecord = data; idRecordId = data.m_uid; idValue = id; }
        return id;
    }

    internal static Player Summoner(Character character)
    {
        ZNetView view = character ? GameFields.CharacterView.Invoke(character) : null;
        long spirit = view && view.IsValid() ? view.GetZDO().GetLong(SpiritHash) : 0;
        // The el-spirit long is taken directly as the summoner's player id.
        if (spirit != 0) return Player.GetPlayer(spirit);
        return TryGet(character, out long summoner, out _) ? Player.GetPlayer(summoner) : null;
    }

    internal static long SummonerId(Character character)
    {
        long bat = SummonedBats.SummonerId(character);
        if (bat != 0 || !character) return bat;
        // Among untamed creatures, only a recorded red troll summon reports a summoner.
        if (!character.IsTamed())
            return TryGet(character, out long red, out string redStaff) && redStaff == "StaffRedTroll" ? red : 0;
        ZDO data = GameFields.CharacterView.Invoke(character).GetZDO();
        // Tamed creatures are checked in this order: el-sumby, el-spirit, then the staff record.
        // The first non-zero value wins.
        long raised = data.GetLong(RaisedByHash, 0);
        if (raised != 0) return raised;
        long spirit = data.GetLong(SpiritHash, 0);
        if (spirit != 0) return spirit;
        return StaffTypes.ContainsKey(data.GetPrefab()) && TryGet(character, out long player, out _) ? player : 0;
    }

    internal static bool IsStaff(string prefab) => prefab != null && Staffs.Contains(prefab);

    internal static string StaffFor(ZDO data) => data != null && StaffTypes.TryGetValue(data.GetPrefab(), out string staff) ? staff : null;

    /// <summary>
    /// Both parts must match. A record made by RecordCreation holds the weapon prefab name, which
    /// callers must pass as staff.
    /// </summary>
    internal static bool Recorded(ZDO data, long player, string staff) =>
        data.GetLong(SummonerHash) == player && data.GetString(StaffHash) == staff;

    internal static bool Unrecorded(ZDO data) => data.GetLong(SummonerHash) == 0;
}
