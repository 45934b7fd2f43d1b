/*
 * Makes summoned bats, recognised by a prefab hash on their network data, follow and fight for the
 * player who summoned them. Initialize installs Harmony hooks. Giving a bat a follow target stores
 * that player's ID on the bat's ZDO. Each qualifying hit by the local player writes the hit
 * target, a timestamp and an incremented sequence number to the player's ZDO. Each bat's
 * UpdateTarget prefix compares that sequence with its own copy, so it adopts every command once.
 * Damage, projectile, area and melee hooks stop players and tamed creatures from hurting bats,
 * while the enemy-search transpiler and SetTarget prefix keep bats off neutral wildlife and turn
 * wild attackers onto the summoner.
 */
using BepInEx.Bootstrap;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class SummonedBats
{
    /// <summary>
    /// Seconds a player's hit stays usable as a command; RecentContact ignores a hit that is, for
    /// example, 3 seconds old.
    /// </summary>
    private const double ContactLifetime = 2.5;

    private static readonly int BatPrefab = "EL_TamedBat".GetStableHashCode();
    /// <summary>
    /// SummonerKey is stored only on bats; ContactTimeKey only on players. TargetKey and
    /// ContactSequenceKey live on both: on a player they mean the last hit target and the hit
    /// count, on a bat the adopted target and the last adopted count.
    /// </summary>
    private static readonly int SummonerKey = "elpf_bat_summoner".GetStableHashCode();
    private static readonly KeyValuePair<int, int> TargetKey = ZDO.GetHashZDOID("elpf_bat_target");
    private static readonly int ContactTimeKey = "elpf_bat_contact".GetStableHashCode();
    private static readonly int ContactSequenceKey = "elpf_bat_contact_sequence".GetStableHashCode();
    /// <summary>
    /// Accessors for private MonsterAI members are built when the type is first used, so a missing
    /// member fails then rather than mid-game.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, float> UnseenTime = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, float> TargetUpdateTime = AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
    private static readonly Action<MonsterAI, Character> SetTarget = AccessTools.MethodDelegate<Action<MonsterAI, Character>>(AccessTools.Method(typeof(MonsterAI), "SetTarget"));
    private static readonly Action<MonsterAI, bool> Alert = AccessTools.MethodDelegate<Action<MonsterAI, bool>>(AccessTools.Method(typeof(MonsterAI), "SetAlerted"));

    /// <summary>
    /// Read on every access, so a changed config value applies to the next update.
    /// </summary>
    private static float PursuitRange => Plugin.BatPursuitRange.Value;

    internal static void Initialize(IntegrationPatches harmony)
    {
        // Throws when a hooked method cannot be found, so a renamed game method stops startup
        // instead of leaving behaviour unpatched. Prefixes get Priority.First so they run ahead of
        // other prefixes on the same method.
        void Patch(Type type, string name, string? prefix = null, string? postfix = null, string? transpiler = null)
        {
            var method = AccessTools.Method(type, name)
                ?? throw new InvalidOperationException($"Summoned bat hook moved: {type.Name}.{name}");
            harmony.Patch(method, prefix is null ? null : new(typeof(SummonedBats), prefix) { priority = Priority.First },
                postfix is null ? null : new(typeof(SummonedBats), postfix),
                transpiler is null ? null : new(typeof(SummonedBats), transpiler));
        }

        Patch(typeof(MonsterAI), "SetFollowTarget", postfix: nameof(RememberSummoner));
        Patch(typeof(MonsterAI), "UpdateTarget", prefix: nameof(PrepareTarget), postfix: nameof(FollowCommand));
        Patch(typeof(MonsterAI), "SetTarget", prefix: nameof(RetaliateAgainstSummoner));
        // UpdateAI and FindClosestEnemy receive target candidates through the same
        // helper, so one search filter makes both obey the hunting rule.
        Patch(typeof(BaseAI), "FindEnemy", prefix: nameof(KeepTarget), transpiler: nameof(FilterHunting));
        // Every spawn path (RPC, SpawnSystem, or saved world data) enables a bat
        // through Character. The factory stays EpicLoot's: this only marks its result.
        Patch(typeof(Character), "OnEnable", postfix: nameof(SkipBatTarget));
        // Runs for every character, not only bats, so a creature enabled after a bat also stops
        // colliding with it.
        Patch(typeof(Character), "OnEnable", postfix: nameof(IgnoreCharacterCollisions));
        // Damage blocks protected hits and records commands; RPC_Damage repeats only the
        // protection check.
        Patch(typeof(Character), "Damage", prefix: nameof(BeforeDamage));
        Patch(typeof(Character), "RPC_Damage", prefix: nameof(ReceiveDamage));
        // Hit effects are decided by the target, outside Character.Damage.
        Patch(typeof(Projectile), "IsValidTarget", postfix: nameof(ProjectileTarget));
        Patch(typeof(Aoe), "ShouldHit", postfix: nameof(AreaTarget));
        var shared = typeof(HitSource).Assembly.GetType("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterDamagePatch")
            ?? throw new InvalidOperationException("EpicLoot's contact effects moved.");
        foreach (var linkedHit in new[] { "EarlyPreDamagePatch", "LastPreDamagePatch", "PostDamagePatch" })
        {
            // Each EpicLoot damage helper is skipped for hits that Protected would block, so its
            // effects do not land on bats.
            Patch(shared, linkedHit, prefix: nameof(AllowEffects));
        }
        // Weapons check hit targets in two separate places.
        var checks = new[]
        {
            AccessTools.Method(typeof(Attack), "DoMeleeAttack"),
            typeof(Attack).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(method => method.Name.StartsWith("<DoAreaAttack>g__checkHits|"))
        };
        foreach (var guard in checks)
        {
            // Both hit checks receive the same transpiler, which requires the same IsEnemy and
            // IsPVPEnabled pattern in each.
            harmony.Patch(guard, transpiler: new(typeof(SummonedBats), nameof(ProtectMelee)));
        }
    }

    /// <summary>
    /// False for a null character or a missing or invalid view; otherwise decided only by the
    /// prefab hash.
    /// </summary>
    internal static bool IsBat(Character? character)
    {
        var view = character ? GameFields.OwnView(character!) : null;
        return view && view!.IsValid() && view.GetZDO().GetPrefab() == BatPrefab;
    }
    /// <summary>
    /// A null attacker leaves the bat damageable; only players and tamed creatures are blocked.
    /// </summary>
    private static bool Protected(Character? target, Character? attacker) =>
        IsBat(target) && attacker && (attacker!.IsPlayer() || attacker.IsTamed());
    private static Player? Summoner(Character bat) => Player.GetPlayer(GameFields.OwnView(bat).GetZDO().GetLong(SummonerKey));
    /// <summary>
    /// Returns 0 for anything that is not a bat.
    /// </summary>
    internal static long SummonerId(Character bat) => IsBat(bat) ? SummonerId(bat.GetComponent<ZNetView>().GetZDO()) : 0L;
    internal static bool IsBat(ZDO? data) => data is not null && data.GetPrefab() == BatPrefab;

    internal static long SummonerId(ZDO? data) =>
        data is not null && data.GetPrefab() == BatPrefab ? data.GetLong(SummonerKey) : 0L;

    /// <summary>
    /// Copying the summoner's current sequence onto the bat marks any earlier hit as already
    /// handled, so no stale command is adopted after the reset. Target, alert state and all three
    /// timers are cleared before the bat is told to follow again.
    /// </summary>
    internal static void ResetAfterDungeon(Character bat, Player summoner)
    {
        var ai = bat.GetComponent<MonsterAI>();
        var view = GameFields.CharacterView.Invoke(bat).GetZDO();
        view.Set(TargetKey, ZDOID.None);
        view.Set(ContactSequenceKey, GameFields.CharacterView.Invoke(summoner).GetZDO().GetLong(ContactSequenceKey));
        GameFields.TargetCreature.Invoke(ai) = null!;
        SetTarget.Invoke(ai, null!);
        Alert.Invoke(ai, false);
        UnseenTime.Invoke(ai) = GameFields.TimeSinceAttacking.Invoke(ai) = TargetUpdateTime.Invoke(ai) = 0f;
        ai.SetFollowTarget(summoner.gameObject);
    }
    private static void SkipBatTarget(Character __instance)
    {
        // ValidTarget rejects characters carrying this flag, so bats never pick other bats.
        if (IsBat(__instance)) __instance.m_aiSkipTarget = true;
    }
    /// <summary>
    /// Runs whenever any MonsterAI is about to target a bat. The summoner replaces the bat only
    /// when alive, visible, hostile and within pursuit range of the attacker; otherwise the target
    /// becomes null. Example: with a range of 30 and the summoner 40 m away, the attacker simply
    /// drops the bat.
    /// </summary>
    private static void RetaliateAgainstSummoner(MonsterAI __instance, ref Character? __0)
    {
        if (!IsBat(__0)) return;
        var summoner = Summoner(__0!);
        var bat = __instance.GetComponent<Character>();
        __0 = summoner && !summoner.IsDead() && !summoner.InGhostMode() && !summoner.InDebugFlyMode() && !summoner.m_aiSkipTarget &&
            BaseAI.IsEnemy(bat, summoner) && (bat.transform.position - summoner.transform.position).sqrMagnitude <= PursuitRange * PursuitRange ? summoner : null;
    }
    /// <summary>
    /// Only pairs that include at least one bat are separated, and bosses on either side are
    /// skipped. Only solid colliders owned directly by each character count, not triggers or
    /// colliders of nested characters.
    /// </summary>
    private static void IgnoreCharacterCollisions(Character __instance)
    {
        var bat = IsBat(__instance);
        if (__instance.IsBoss()) return;
        var colliders = __instance.GetComponentsInChildren<Collider>().Where(collider => !collider.isTrigger &&
            collider.GetComponentInParent<Character>() == __instance).ToArray();
        foreach (var other in Character.GetAllCharacters())
        {
            if (other == __instance || !other.gameObject.activeInHierarchy || (!bat && !IsBat(other)) || other.IsBoss()) continue;
            foreach (var collider in other.GetComponentsInChildren<Collider>())
            {
                if (collider.isTrigger || collider.GetComponentInParent<Character>() != other) continue;
                foreach (var own in colliders) Physics.IgnoreCollision(own, collider);
            }
        }
    }

    /// <summary>
    /// Only the bat's owner writes, and a follow target without a Player leaves the stored ID
    /// unchanged, so clearing the follow target keeps the summoner.
    /// </summary>
    private static void RememberSummoner(MonsterAI __instance, GameObject? __0)
    {
        var bat = __instance.GetComponent<Character>();
        var player = __0 ? __0.GetComponent<Player>() : null;
        if (IsBat(bat) && bat.IsOwner() && player)
        {
            bat.GetComponent<ZNetView>().GetZDO().Set(SummonerKey, player.GetPlayerID());
        }
    }

    /// <summary>
    /// A commanded target needs WithinSimulation; any other target must lie within pursuit range of
    /// the summoner, or at any distance when there is no summoner. Example: range 30, target 25 m
    /// from the summoner, accepted.
    /// </summary>
    private static bool ValidTarget(Character bat, Player? summoner, Character? target, bool commanded = false) =>
        target && !target.IsDead() && !target.IsPlayer() && !target.IsTamed() && !target.m_aiSkipTarget &&
        BaseAI.IsEnemy(bat, target) && (commanded ? WithinSimulation(summoner, target) :
            (summoner ? (target.transform.position - summoner.transform.position).sqrMagnitude <= PursuitRange * PursuitRange : true));

    /// <summary>
    /// Both views must be valid and the summoner alive before CreatureOwnership.CanOwn is asked
    /// about the summoner's owner.
    /// </summary>
    internal static bool WithinSimulation(Player? summoner, Character? target)
    {
        var playerView = summoner ? summoner.GetComponent<ZNetView>() : null;
        var targetView = target ? target.GetComponent<ZNetView>() : null;
        return playerView && playerView!.IsValid() && !summoner!.IsDead() &&
            targetView && targetView!.IsValid() && CreatureOwnership.CanOwn(targetView.GetZDO(), playerView.GetZDO().GetOwner());
    }

    /// <summary>
    /// Stands in for BaseAI.IsEnemy inside FindEnemy, so it must keep the same (Character,
    /// Character) to bool shape.
    /// </summary>
    private static bool CanHunt(Character creature, Character target)
    {
        if (!BaseAI.IsEnemy(creature, target) || FreshCreatureSpawns.Waiting(target)) return false;
        // Vanilla still owns ordinary monsters. Different summoners and wildlife
        // remain neutral until one acts on that specific target.
        if (Companions.IsCompanion(creature)) return SummonedFollowers.CanHunt(creature, target);
        return !IsBat(creature) || WildlifeCanFight(target);
    }

    /// <summary>
    /// Ordinary monsters (not AnimalsVeg, not AnimalAI, not tameable) always count. Any other
    /// creature counts only while an alerted MonsterAI is focused on a living player or tamed
    /// creature, so an AnimalAI creature never does.
    /// </summary>
    internal static bool WildlifeCanFight(Character target)
    {
        var ai = target.GetBaseAI();
        if (target.GetFaction() != Character.Faction.AnimalsVeg && ai is not AnimalAI && !target.GetComponent<Tameable>()) return true;
        return ai is MonsterAI monster && monster && ai.IsAlerted() && GameFields.TargetCreature.Invoke(monster) is { } focus && focus &&
            !focus.IsDead() && (focus.IsPlayer() || focus.IsTamed());
    }

    /// <summary>
    /// The out values are filled even when it returns false. Ticks are 100 ns, so dividing by
    /// 10,000,000 gives seconds. A negative age, from a timestamp ahead of this clock, is rejected,
    /// and so is a target whose instance is not loaded.
    /// </summary>
    internal static bool RecentContact(Player summoner, out Character? target, out long sequence, out long contact)
    {
        target = null;
        var data = summoner.GetComponent<ZNetView>().GetZDO();
        sequence = data.GetLong(ContactSequenceKey);
        contact = data.GetLong(ContactTimeKey);
        var age = (ZNet.instance.GetTime().Ticks - contact) / 10000000.0;
        if (age < 0 || age > ContactLifetime) return false;
        var obj = ZNetScene.instance.FindInstance(data.GetZDOID(TargetKey));
        target = obj ? obj.GetComponent<Character>() : null;
        return target;
    }
    /// <summary>
    /// Exactly one IsEnemy call must exist; only its operand is swapped, so the surrounding stack
    /// code stays valid.
    /// </summary>
    private static IEnumerable<CodeInstruction> FilterHunting(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var enemy = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), [typeof(Character), typeof(Character)]);
        if (code.Count(item => item.Calls(enemy)) != 1)
            throw new InvalidOperationException("The autonomous enemy search moved.");
        code.Single(item => item.Calls(enemy)).operand =
            AccessTools.Method(typeof(SummonedBats), nameof(CanHunt));
        return code;
    }

    /// <summary>
    /// Non-bats whose current target is a bat are redirected through RetaliateAgainstSummoner. For
    /// bats, the owner enforces following, adopts a new command, then keeps or drops the saved
    /// target.
    /// </summary>
    private static void PrepareTarget(MonsterAI __instance, Character ___m_character)
    {
        // EpicLoot's aggro hook fetches the outer Character but calls the inner AI.
        var bat = GameFields.HeldCreature ? ___m_character : __instance.GetComponent<Character>();
        if (!IsBat(bat))
        {
            var target = GameFields.TargetCreature.Invoke(__instance);
            if (IsBat(target))
            {
                GameFields.TargetCreature.Invoke(__instance) = null!;
                Character? r = target;
                RetaliateAgainstSummoner(__instance, ref r);
                SetTarget.Invoke(__instance, r!);
                TargetUpdateTime.Invoke(__instance) = 0f;
            }
            return;
        }
        // Only the owner steers the bat; other clients see its state through the ZDO.
        if (!bat.IsOwner()) return;
        var summoner = Summoner(bat);
        // Called only on a change; SetFollowTarget also triggers RememberSummoner.
        if (__instance.GetFollowTarget() != (summoner ? summoner.gameObject : null)) __instance.SetFollowTarget(summoner ? summoner.gameObject : null);
        // Reset each update, then widened below while a saved target stays valid.
        __instance.m_alertRange = PursuitRange;
        var view = GameFields.OwnView(bat).GetZDO();
        if (summoner && RecentContact(summoner, out var command, out var sequence, out var contact) &&
            sequence != view.GetLong(ContactSequenceKey) &&
            ValidTarget(bat, summoner, command, true))
        {
            // Each melee or damaging-projectile hit refreshes the command for 2.5s.
            // The sequence advances once per command and every bat sees the replica.
            view.Set(ContactSequenceKey, sequence);
            view.Set(TargetKey, command!.GetZDOID());
            if (GameFields.TargetCreature.Invoke(__instance) != command) GameFields.TargetCreature.Invoke(__instance) = null!;
            SetTarget.Invoke(__instance, command!);
            GameFields.TimeSinceAttacking.Invoke(__instance) = 0f;
            Alert.Invoke(__instance, true);
        }
        // The saved target outlives the 2.5 s command window and is looked up again on every
        // update.
        var saved = ZNetScene.instance.FindInstance(view.GetZDOID(TargetKey));
        var savedTarget = saved ? saved.GetComponent<Character>() : null;
        if (ValidTarget(bat, summoner, savedTarget, true))
        {
            if (GameFields.TargetCreature.Invoke(__instance) != savedTarget)
            {
                GameFields.TargetCreature.Invoke(__instance) = null!;
                SetTarget.Invoke(__instance, savedTarget!);
            }
            // Example: range 30 and the target 45 m from the summoner gives 46, so the bat keeps
            // chasing past its usual range.
            __instance.m_alertRange = Mathf.Max(PursuitRange, Vector3.Distance(summoner!.transform.position, savedTarget!.transform.position) + 1f);
            UnseenTime.Invoke(__instance) = 0f;
        }
        else
        {
            // An invalid or unloaded saved target is forgotten so later updates stop looking for
            // it.
            if (!view.GetZDOID(TargetKey).IsNone())
            {
                view.Set(TargetKey, ZDOID.None);
                GameFields.TargetCreature.Invoke(__instance) = null!;
            }
            // Targets the bat found itself must pass the uncommanded range check.
            if (!ValidTarget(bat, summoner, GameFields.TargetCreature.Invoke(__instance), false)) GameFields.TargetCreature.Invoke(__instance) = null!;
        }
    }

    /// <summary>
    /// Acts only while the current target is the saved commanded one and still valid. A Harmony
    /// postfix writing a ref parameter changes the caller's variable.
    /// </summary>
    private static void FollowCommand(MonsterAI __instance, Character ___m_character, ref bool canHearTarget)
    {
        var bat = GameFields.HeldCreature ? ___m_character : __instance.GetComponent<Character>();
        var target = GameFields.TargetCreature.Invoke(__instance);
        if (!IsBat(bat) || !bat.IsOwner() || !target || GameFields.OwnView(bat).GetZDO().GetZDOID(TargetKey) != target.GetZDOID() ||
            !ValidTarget(bat, Summoner(bat), target, true)) return;
        // Vanilla may lose a distant LOS target; the explored world still has it.
        canHearTarget = true;
        UnseenTime.Invoke(__instance) = 0f;
    }

    /// <summary>
    /// Skips the original search and returns the current target while a bat has sensed it within 30
    /// seconds; at 31 seconds the normal search runs.
    /// </summary>
    private static bool KeepTarget(BaseAI __instance, Character ___m_character, ref Character? __result)
    {
        if (__instance is not MonsterAI ai || (!IsBat(GameFields.HeldCreature ? ___m_character : ai.GetComponent<Character>()) ||
            !GameFields.TargetCreature.Invoke(ai) || UnseenTime.Invoke(ai) >= 30f)) return true;
        __result = GameFields.TargetCreature.Invoke(ai);
        return false;
    }
    /// <summary>
    /// Returning false skips the damage. A command is recorded only for direct hits by the local
    /// player with positive damage, excluding bonus hits and poison or burning ticks, against a
    /// living creature that is neither a player nor tamed. Each such hit bumps the sequence by one.
    /// </summary>
    private static bool BeforeDamage(Character __instance, HitData hit)
    {
        var attacker = hit?.GetAttacker();
        if (Protected(__instance, attacker)) return false;
        if (attacker is Player self && self == Player.m_localPlayer && !HitSource.IsBonusHit &&
            hit!.GetTotalDamage() > 0 && hit.m_hitType is not (HitData.HitType.Poisoned or HitData.HitType.Burning) &&
            !__instance.IsDead() && !__instance.IsPlayer() && !__instance.IsTamed())
        {
            var data = self.GetComponent<ZNetView>().GetZDO();
            data.Set(TargetKey, __instance.GetZDOID());
            data.Set(ContactTimeKey, ZNet.instance.GetTime().Ticks);
            data.Set(ContactSequenceKey, data.GetLong(ContactSequenceKey) + 1);
            RecentHitHealthBars.Record(__instance);
        }
        return true;
    }
    private static bool ReceiveDamage(Character __instance, HitData hit) => !Protected(__instance, hit?.GetAttacker());
    private static bool AllowEffects(Character __0, HitData hit) => !Protected(__0, hit?.GetAttacker());
    /// <summary>
    /// Only narrows a true result; false results pass unchanged.
    /// </summary>
    private static void ProjectileTarget(IDestructible __0, Character ___m_owner, ref bool __result)
    {
        if (__result && Protected(__0 as Character, ___m_owner)) __result = false;
    }
    private static void AreaTarget(Collider __0, Character ___m_owner, ref bool __result)
    {
        if (!__result) return;
        // Resolves the struck collider to its hit object before checking protection.
        var hit = Projectile.FindHitObject(__0);
        if (hit && Protected(hit.GetComponent<Character>(), ___m_owner)) __result = false;
    }
    /// <summary>
    /// Receives the IsPVPEnabled result and the target, turning it false whenever the target is a
    /// bat.
    /// </summary>
    private static bool FriendlyFire(bool enabled, Character target) => enabled && !IsBat(target);
    private static IEnumerable<CodeInstruction> ProtectMelee(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var enemy = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), [typeof(Character), typeof(Character)]);
        var pvp = AccessTools.Method(typeof(Character), nameof(Character.IsPVPEnabled));
        var checkEnemy = code.FindIndex(item => item.Calls(enemy));
        var checkPvp = code.FindIndex(item => item.Calls(pvp));
        // The target must be loaded from a local just before IsEnemy, and exactly one IsPVPEnabled
        // call must follow it.
        if (checkEnemy < 1 || checkPvp <= checkEnemy || !code[checkEnemy - 1].IsLdloc() || code.Count(item => item.Calls(pvp)) != 1)
            throw new InvalidOperationException("The melee friendly-fire check moved.");
        // Reloads that same local after IsPVPEnabled, so the bool on the stack becomes
        // FriendlyFire(bool, target). Example: PvP on and a bat as target gives false, so the
        // swing skips the bat.
        code.InsertRange(checkPvp + 1, [
            new(code[checkEnemy - 1].opcode, code[checkEnemy - 1].operand),
            new(OpCodes.Call, AccessTools.Method(typeof(SummonedBats), nameof(FriendlyFire)))
        ]);
        return code;
    }
}
