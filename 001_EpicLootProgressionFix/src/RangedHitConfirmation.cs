/*
 * Holds back the rewards of a local player's bow or crossbow hit on a creature owned by another
 * peer until that owner reports whether the target was alive. The owner's damage hooks queue one
 * receipt per applied hit. Each receipt is keyed by attacker peer, target ZDOID and a hash of the
 * serialized HitData. On the shooter, the impact hooks build a Shot, defer skill, adrenaline,
 * healing and effect calls into it, and send a query. ReceiveQuery answers from the receipts,
 * forwarding when ownership moved, and ReceiveResult either relays the answer back or refunds
 * coins and replays the held effects with Replaying set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Logging;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;

namespace EpicLootProgressionFix;

internal static class RangedHitConfirmation
{
    /// <summary>
    /// Routed RPC names; both peers register these in Register, so queries and answers reach the
    /// matching handlers.
    /// </summary>
    private const string QueryRpc = "ELPF_RangedHitQuery";
    private const string ResultRpc = "ELPF_RangedHitResult";
    /// <summary>
    /// Seconds, measured on Time.realtimeSinceStartup, that receipts, cached replies, forward paths
    /// and pending shots live before Cleanup drops them.
    /// </summary>
    private const float Lifetime = 15f;
    /// <summary>
    /// Bound to EpicLoot's PostDamagePatch; ReceiveResult reruns held effects through it once the
    /// owner confirms a living target.
    /// </summary>
    private static Action<Character, HitData> Effects;
    /// <summary>
    /// Shot for the impact now running on this peer. BeginImpact and DamageForSkill set it, and
    /// EndImpact and DamageForSkill's finally restore the outer value, so nested impacts don't leak
    /// into each other.
    /// </summary>
    private static Shot Current;
    /// <summary>
    /// Shot whose effects ReceiveResult is replaying. While it is set, the replay-aware helpers
    /// below answer from its impact snapshot, and ConfirmEffects lets calls through.
    /// </summary>
    private static Shot Replaying;
    /// <summary>
    /// Request pre-increments this, so the first id is 1 and a Request of zero means the shot was
    /// never sent.
    /// </summary>
    private static long nextRequest;
    /// <summary>
    /// Earliest realtime at which Cleanup does work again, which limits it to once every two
    /// seconds.
    /// </summary>
    private static float nextCleanup;
    private static ManualLogSource logger;
    /// <summary>
    /// Character and point pinned by WithCenter for the span of its action; Center returns the
    /// pinned point for that character.
    /// </summary>
    private static Character pinnedTarget;
    private static UnityEngine.Vector3 pinnedCenter;

    /// <summary>
    /// Owner side: receipts of hits this peer applied, keyed by attacker peer, target ZDOID and hit
    /// fingerprint. A queue answers identical hits in the order they arrived.
    /// </summary>
    private static readonly Dictionary<(long, ZDOID, ulong), Queue<Receipt>> Received = [];
    /// <summary>
    /// Shooter side: shots still awaiting an answer, keyed by request id.
    /// </summary>
    private static readonly Dictionary<long, Shot> Pending = [];
    /// <summary>
    /// Owner side: answers already sent, keyed by (client, request), so a repeated query gets the
    /// same result instead of consuming another receipt.
    /// </summary>
    private static readonly Dictionary<(long, long), Receipt> Replies = [];
    /// <summary>
    /// Relay side: for each forwarded query, the peer it went to, the peer to answer, and when it
    /// was forwarded.
    /// </summary>
    private static readonly Dictionary<(long, long), (long, long, float)> Forwarded = [];
    /// <summary>
    /// Reflection handles for Wager's staked hit and coins, Destructible's destroyed flag, the coin
    /// purse's Refund and GetTotalCoins, and HitSource's FiringWeapon backing field.
    /// </summary>
    private static readonly AccessTools.FieldRef<HitData> WagerHit = AccessTools.StaticFieldRefAccess<HitData>(AccessTools.Field(typeof(Wager), "stakedHit"));
    private static readonly AccessTools.FieldRef<int> WagerCoins = AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(Wager), "stakedCoins"));
    private static readonly AccessTools.FieldRef<Destructible, bool> Destroyed = AccessTools.FieldRefAccess<Destructible, bool>("m_destroyed");
    private static readonly Action<Player, int> Refund = AccessTools.MethodDelegate<Action<Player, int>>(AccessTools.Method(typeof(Wager).Assembly.GetType("EpicLoot.General.CoinPurse"), "Refund"));
    private static readonly Func<Player, int> CountCoins = AccessTools.MethodDelegate<Func<Player, int>>(AccessTools.Method(typeof(Wager).Assembly.GetType("EpicLoot.General.CoinPurse"), "GetTotalCoins", [typeof(Player)]));
    private static readonly AccessTools.FieldRef<ItemDrop.ItemData> FiringWeapon = AccessTools.StaticFieldRefAccess<ItemDrop.ItemData>(AccessTools.Field(typeof(HitSource), "<FiringWeapon>k__BackingField"));

    /// <summary>
    /// Installs every hook. create throws when a named method can't be found, so setup stops
    /// instead of leaving a partial patch set. Prefixes run at very high priority and postfixes
    /// last relative to other patches.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
    {
        logger = log;
        void create(Type type, string method, string prefix = null, string postfix = null, string finalizer = null, string transpiler = null)
        {
            var original = AccessTools.Method(type, method)
                ?? throw new InvalidOperationException("Ranged hit hook moved: " + type.Name + "." + method);
            harmony.Patch(original,
                prefix: prefix == null ? null : new(typeof(RangedHitConfirmation), prefix) { priority = Priority.VeryHigh },
                postfix: postfix == null ? null : new(typeof(RangedHitConfirmation), postfix) { priority = Priority.Last },
                transpiler: transpiler == null ? null : new(typeof(RangedHitConfirmation), transpiler),
                finalizer: finalizer == null ? null : new(typeof(RangedHitConfirmation), finalizer));
        }
        // Ranged projectiles stop treating dead or zero-health creatures and destroyed obstacles
        // as valid targets.
        create(typeof(Projectile), "IsValidTarget", null, nameof(RejectDeadTarget), null, null);
        // Marks obstacles destroyed as their ZDO goes away, so later target checks and owner
        // receipts see it.
        create(typeof(ZNetScene), "OnZDODestroyed", nameof(DestroyedObject), null, null, null);
        // Impact hook: the prefix opens a Shot, the transpiler defers native rewards into it, and
        // the finalizer restores the outer Current even if OnHit throws.
        create(typeof(Projectile), "OnHit", nameof(BeginImpact), null, nameof(EndImpact), nameof(RewardCalls));
        // Owner-side receipt recording, for creatures here and for obstacles on the next hook.
        create(typeof(Character), "RPC_Damage", nameof(BeforeReceive), null, nameof(AfterReceive), null);
        create(typeof(Destructible), "RPC_Damage", nameof(BeforeObstacle), null, nameof(AfterObstacle), null);
        var helper = typeof(Wager).Assembly.GetType("EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterDamagePatch");
        // Held effects are later rerun through this delegate; the ConfirmEffects prefix passes
        // those calls because Replaying is set then.
        Effects = AccessTools.MethodDelegate<Action<Character, HitData>>(AccessTools.Method(helper, "PostDamagePatch")
            ?? throw new InvalidOperationException("EpicLoot's outgoing effects moved."));
        create(helper, "PostDamagePatch", nameof(ConfirmEffects), null, null, null);
        // During a replay, Wager is not run again, and IsLethalHit answers from the owner's
        // verdict.
        create(typeof(Wager), "OnDamageDealt", nameof(KeepImmediateWager), null, null, null);
        create(typeof(MagicEffectsHelper), "IsLethalHit", nameof(ConfirmedKill), null, null, null);
        // These effects read the target's center, death, tameness, null-ness and position;
        // ReplayTarget redirects those reads to the snapshot taken at impact.
        foreach (var type in new[] { typeof(ChainLightning), typeof(StrikeCausesLightning), typeof(StaminaOnKill), typeof(Conduit), typeof(QueenEverflow), typeof(EikthyrShockingCharge), typeof(MeteorSummoner) })
            create(type, "OnDamageDealt", null, null, null, nameof(ReplayTarget));
        create(typeof(MeteorSummoner), "SummonMeteor", null, null, null, nameof(ReplayTarget));
        // Slow, stagger and paralyze are skipped when a replayed target was killed.
        foreach (var type in new[] { typeof(ApplySlow_Character_Damage_Patch), typeof(StaggerOnDamageTaken_Character_Damage_Patch), typeof(Paralyze) })
            create(type, type == typeof(Paralyze) ? "OnDamaged" : "OnDamageDealt", nameof(KeepLivingDebuff), null, null, null);
        // Every new ZRoutedRpc gets both handlers registered and all state reset.
        harmony.Patch(AccessTools.Constructor(typeof(ZRoutedRpc), [typeof(bool)]), postfix: new(typeof(RangedHitConfirmation), nameof(Register)));
    }

    /// <summary>
    /// Only bow and crossbow skills count as ranged here; other projectiles keep their native
    /// behaviour.
    /// </summary>
    private static bool Ranged(Skills.SkillType skill) => skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;

    /// <summary>
    /// Postfix on Projectile.IsValidTarget that can only turn a true result false; players are
    /// never excluded by the dead check.
    /// </summary>
    private static void RejectDeadTarget(IDestructible __0, Skills.SkillType ___m_skill, ref bool __result)
    {
        if (__result && Ranged(___m_skill) && (__0 is Character target && !target.IsPlayer() && (target.IsDead() || target.GetHealth() <= 0f) || __0 is Destructible obstacle && Destroyed(obstacle)))
            __result = false;
    }

    /// <summary>
    /// Runs before the scene's own handling of a destroyed ZDO. It also tells
    /// DestructibleProjectiles about every destroyed ZDO, obstacle or not.
    /// </summary>
    private static void DestroyedObject(ZNetScene __instance, ZDO zdo)
    {
        var target = __instance.FindInstance(zdo);
        var obstacle = target ? target.GetComponent<Destructible>() : null;
        if (obstacle)
            Destroyed(obstacle) = true;
        DestructibleProjectiles.Destroyed(zdo.m_uid);
    }

    /// <summary>
    /// Asks an obstacle's owner whether a ranged hit found it destroyed. ReceiveResult passes
    /// known-and-dead to the callback, and Cleanup passes false on timeout. Without a valid view,
    /// the local destroyed flag answers at once. ReplayEffects is false, so Request captures no
    /// coins, stake or mark.
    /// </summary>
    internal static void ObstacleResult(Destructible obstacle, HitData hit, Action<bool> result)
    {
        var view = obstacle.GetComponent<ZNetView>();
        if (!view || !view.IsValid())
            result(Destroyed(obstacle));
        else
            Request(new Shot
            {
                TargetId = view.GetZDO().m_uid,
                Owner = view.GetZDO().GetOwner(),
                Started = UnityEngine.Time.realtimeSinceStartup,
                ReplayEffects = false,
                Obstacle = result
            }, hit);
    }

    /// <summary>
    /// Saves the outer Current in __state for EndImpact and clears it. A Shot is opened only for a
    /// local player's bow or crossbow projectile that strikes a living non-player creature owned by
    /// another peer and is not a bonus hit. The snapshot of position, center, tameness, a weapon
    /// clone and the coin count lets a later replay see the target and purse as they were at
    /// impact.
    /// </summary>
    private static void BeginImpact(Projectile __instance, UnityEngine.Collider collider, out Shot __state)
    {
        __state = Current;
        Current = null;
        var player = Player.m_localPlayer;
        var target = collider ? Projectile.FindHitObject(collider).GetComponent<Character>() : null;
        var view = target ? GameFields.CharacterView(target) : null;
        if (!player || GameFields.ProjectileOwner(__instance) != player || !target || target.IsPlayer() || target.IsDead() || target.GetHealth() <= 0f || !view || !view.IsValid() || view.IsOwner() || HitSource.IsBonusHit)
            return;
        var weapon = GameFields.ProjectileWeapon(__instance);
        if (weapon == null || !Ranged(weapon.m_shared.m_skillType))
            return;
        Current = new()
        {
            Target = target,
            TargetId = target.GetZDOID(),
            Owner = view.GetZDO().GetOwner(),
            Position = target.transform.position,
            Center = target.GetCenterPoint(),
            Tamed = target.IsTamed(),
            Weapon = weapon.Clone(),
            CoinsBefore = CountCoins(player),
            Started = UnityEngine.Time.realtimeSinceStartup,
            Burst = MeteorTiming.Of(__instance)
        };
    }

    /// <summary>
    /// Returning the exception unchanged rethrows it, while Current is restored on every exit.
    /// </summary>
    private static Exception EndImpact(Exception __exception, Shot __state)
    {
        Current = __state;
        return __exception;
    }

    /// <summary>
    /// Prefix on PostDamagePatch. For the current shot's target under a ranged skill, it sends the
    /// query and skips the effects, which ReceiveResult reruns later. It returns true, so the
    /// original runs, during a replay, for bonus hits and for any other target.
    /// </summary>
    private static bool ConfirmEffects(Character __0, HitData hit)
    {
        if (Replaying != null || Current == null || HitSource.IsBonusHit || hit == null || (object)Current.Target != __0 || !Ranged(hit.m_skill)) return true;
        Request(Current, hit);
        return false;
    }

    /// <summary>
    /// Ties a coin stake to the owner's answer; ReceiveResult refunds it when the hit killed.
    /// Targets without an owner are ignored. Stake is set before Request, so it also lands on a
    /// shot whose query already went out, where Request returns early.
    /// </summary>
    internal static void ConfirmStake(Character target, HitData hit, int coins)
    {
        var view = GameFields.CharacterView(target);
        if (!view || !view.IsValid() || !view.GetZDO().HasOwner()) return;
        var shot = Current;
        if (Current == null || Current.Target != target)
            shot = new()
            {
                Target = target,
                TargetId = target.GetZDOID(),
                Owner = view.GetZDO().GetOwner(),
                ReplayEffects = false,
                Started = UnityEngine.Time.realtimeSinceStartup
            };
        shot.Stake = coins;
        Request(shot, hit);
    }

    /// <summary>
    /// Sends at most one query per shot; a second call returns at once and keeps the first hit. For
    /// effect-replaying shots, it records the coins spent since impact, never negative (CoinsBefore
    /// 50 and 45 now gives CoinsSpent 5). If Wager staked this very hit, it moves that stake into
    /// the shot and clears Wager's copy. It also captures the quarry mark in flight.
    /// </summary>
    private static void Request(Shot shot, HitData hit)
    {
        if (shot.Request > 0) return;
        shot.Hit = hit;
        if (shot.ReplayEffects)
        {
            shot.CoinsSpent = Math.Max(0, shot.CoinsBefore - CountCoins(Player.m_localPlayer));
            if (WagerHit() == hit)
            {
                shot.Stake = WagerCoins();
                WagerHit() = null;
                WagerCoins() = 0;
            }
            shot.Mark = QuarryMarkInFlight.Landing;
        }
        shot.Request = ++nextRequest;
        Pending.Add(shot.Request, shot);
        // Wire layout read by ReceiveQuery: request, this peer as client, target, fingerprint,
        // this peer as forwarder, attempt 0.
        var package = new ZPackage();
        package.Write(shot.Request);
        package.Write(ZDOMan.GetSessionID());
        package.Write(shot.TargetId);
        package.Write((long)Fingerprint(hit));
        package.Write(ZDOMan.GetSessionID());
        package.Write((byte)0);
        ZRoutedRpc.instance.InvokeRoutedRPC(shot.Owner, QueryRpc, package);
        Cleanup();
    }

    /// <summary>
    /// Applies a hit and returns a token for AwardSkill. The token is null when no confirmation is
    /// needed: damage is applied directly and the skill is granted at once. Otherwise it is the
    /// Shot. Current is reused when it aims at this creature and hasn't bound a different hit;
    /// otherwise a fresh shot is built.
    /// </summary>
    internal static object DamageForSkill(IDestructible target, HitData hit, Character owner, ItemDrop.ItemData weapon, bool eligible)
    {
        var creature = target as Character;
        var view = creature ? GameFields.CharacterView(creature) : null;
        var volley = BowVolleySound.CaptureImpact(creature, hit, owner);
        // A volley captured at impact is attached to the shot, so ReceiveResult can confirm its
        // kill.
        if (volley != null && Current != null && (object)Current.Target == creature)
            Current.Volley = volley;
        if (!eligible || owner != Player.m_localPlayer || !owner || !creature || creature.IsPlayer() || !hit.m_ranged || !view || !view.IsValid() || view.IsOwner() || HitSource.IsBonusHit)
        {
            target.Damage(hit);
            return null;
        }
        var previous = Current;
        var shot = previous != null && (object)previous.Target == creature && (previous.Hit == null || previous.Hit == hit)
            ? previous
            : new Shot
            {
                Target = creature,
                TargetId = creature.GetZDOID(),
                Owner = view.GetZDO().GetOwner(),
                Position = creature.transform.position,
                Center = creature.GetCenterPoint(),
                Tamed = creature.IsTamed(),
                Weapon = weapon?.Clone(),
                CoinsBefore = CountCoins(Player.m_localPlayer),
                Started = UnityEngine.Time.realtimeSinceStartup,
                ReplayEffects = Ranged(hit.m_skill),
                Burst = MeteorTiming.Landing
            };
        try
        {
            if (volley != null)
                shot.Volley = volley;
            // Current is the shot while Damage runs, so hooks reached from it bind to this shot.
            // Request is then a no-op if one of them already sent the query. The finally puts the
            // outer Current back.
            Current = shot;
            target.Damage(hit);
            Request(shot, hit);
            return shot;
        }
        finally
        {
            Current = previous;
        }
    }

    /// <summary>
    /// With a Shot token: before the answer, the award is queued with a weapon clone; after an
    /// answer that is known and alive, it is granted now; after an unknown or dead answer, it is
    /// dropped. Without a token, the award is granted at once.
    /// </summary>
    internal static void AwardSkill(Character owner, Skills.SkillType skill, float amount, ItemDrop.ItemData weapon, object confirmation)
    {
        if (!owner) return;
        if (confirmation is Shot shot)
        {
            if (!shot.Resolved)
                shot.SkillAwards.Add((owner, skill, amount, weapon?.Clone()));
            else if (shot.Result?.Known == true && shot.Result.Alive)
                GrantSkill(owner, skill, amount, weapon);
        }
        else
        {
            GrantSkill(owner, skill, amount, weapon);
        }
    }

    /// <summary>
    /// For the local player, this clears FiringWeapon and takes the hand state from
    /// WeaponTooltip.AsIfEquipped for the given weapon while the skill rises. The finally writes
    /// back the saved FiringWeapon and the captured hand value, even if RaiseSkill throws.
    /// </summary>
    private static void GrantSkill(Character owner, Skills.SkillType skill, float amount, ItemDrop.ItemData weapon)
    {
        var firing = FiringWeapon();
        var hands = owner == Player.m_localPlayer ? WeaponTooltip.AsIfEquipped(weapon) : HandOverride.Active;
        if (owner == Player.m_localPlayer) FiringWeapon() = null;
        try { owner.RaiseSkill(skill, amount); }
        finally
        {
            FiringWeapon() = firing;
            HandOverride.Active = hands;
        }
    }

    /// <summary>
    /// Stands in for Character.RaiseSkill inside Projectile.OnHit. Once the current shot's query is
    /// out, the local player's gain is summed into the shot for ReceiveResult; otherwise it is
    /// raised now. Only the last skill type is kept, which fits because OnHit holds one such call.
    /// </summary>
    internal static void RaiseSkill(Character owner, Skills.SkillType skill, float amount)
    {
        if (Current?.Request > 0 && owner == Player.m_localPlayer)
        {
            Current.Skill = skill;
            Current.SkillAmount += amount;
        }
        else
        {
            owner.RaiseSkill(skill, amount);
        }
    }

    /// <summary>
    /// Same deferral for adrenaline; ReceiveResult adds the held sum.
    /// </summary>
    private static void AddAdrenaline(Character owner, float amount)
    {
        if (Current?.Request > 0 && owner == Player.m_localPlayer)
            Current.Adrenaline += amount;
        else
            owner.AddAdrenaline(amount);
    }

    /// <summary>
    /// Same deferral for healing; on replay, held heals are shown with text whatever showText was.
    /// </summary>
    private static void Heal(Character owner, float amount, bool showText)
    {
        if (Current?.Request > 0 && owner == Player.m_localPlayer)
            Current.HealthReturn += amount;
        else
            owner.Heal(amount, showText);
    }

    /// <summary>
    /// Swaps the instance calls for static wrappers with matching arguments, the instance becoming
    /// the first parameter. It expects exactly one of each call and throws otherwise, so patching
    /// fails rather than leave a reward undeferred.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewardCalls(IEnumerable<CodeInstruction> instructions)
    {
        int skill = 0, adrenaline = 0, healing = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(AccessTools.Method(typeof(Character), "RaiseSkill")))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation), "RaiseSkill");
                skill++;
            }
            if (instruction.Calls(AccessTools.Method(typeof(Character), "AddAdrenaline")))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation), "AddAdrenaline");
                adrenaline++;
            }
            if (instruction.Calls(AccessTools.Method(typeof(Character), "Heal")))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation), "Heal");
                healing++;
            }
            yield return instruction;
        }
        if (skill != 1 || adrenaline != 1 || healing != 1)
            throw new InvalidOperationException("Native projectile rewards moved.");
    }

    /// <summary>
    /// Hashes the serialized HitData byte by byte (xor, then multiply with wraparound), so shooter
    /// and owner derive the same key from the same hit without sending it. Any field that
    /// serializes differently on the two peers gives a different key and an unknown answer.
    /// </summary>
    private static ulong Fingerprint(HitData hit)
    {
        var package = new ZPackage();
        hit.Serialize(ref package);
        unchecked
        {
            ulong hash = 14695981039346656037;
            foreach (var value in package.GetArray()) hash = (hash ^ value) * 1099511628211;
            return hash;
        }
    }

    /// <summary>
    /// One outstanding ranged hit on the shooter. It holds what is needed to route the query, the
    /// impact snapshot used by the replay-aware helpers, and the rewards held until the answer.
    /// Obstacle is set only for obstacle queries and ends ReceiveResult early.
    /// </summary>
    private sealed class Shot
    {
        internal Action<bool> Obstacle;
        internal BowVolleySound.Volley Volley;
        internal Character Target;
        internal ItemDrop.ItemData Weapon;
        internal HitData Hit;
        internal UnityEngine.Vector3 Position;
        internal UnityEngine.Vector3 Center;
        internal bool Tamed;
        internal long Owner;
        internal long Request;
        internal ZDOID TargetId;
        internal int CoinsBefore;
        internal int CoinsSpent;
        internal int Stake;
        internal float Started;
        internal float Adrenaline;
        internal float SkillAmount;
        internal float HealthReturn;
        internal Skills.SkillType Skill;
        internal Receipt Result;
        internal object Mark;
        internal MeteorTiming.Burst Burst;
        internal bool Resolved;
        /// <summary>
        /// False for stake and obstacle queries, which have no effects to rerun.
        /// </summary>
        internal bool ReplayEffects = true;
        internal readonly List<(Character, Skills.SkillType, float, ItemDrop.ItemData)> SkillAwards = [];
    }

    /// <summary>
    /// Owner's verdict: Alive before damage, Dead and Killed after. Known is false when damage
    /// threw or no receipt matched. Started dates it for Cleanup.
    /// </summary>
    private sealed class Receipt
    {
        internal bool Known;
        internal bool Alive;
        internal bool Killed;
        internal bool Dead;
        internal float Started;
    }

    /// <summary>
    /// Harmony state carried from a damage prefix to its finalizer.
    /// </summary>
    private sealed class Receiving
    {
        internal (long, ZDOID, ulong) Key;
        internal Receipt Result;
        internal BowVolleySound.Volley Volley;
    }

    /// <summary>
    /// Tracks only bow and crossbow hits. A non-owner sends the hit on to the owner, unless the
    /// owner is unset or is the sender, and skips the original either way. The owner records
    /// whether the obstacle stood before the damage.
    /// </summary>
    private static bool BeforeObstacle(Destructible __instance, long sender, HitData hit, out Receiving __state)
    {
        __state = null;
        var view = __instance.GetComponent<ZNetView>();
        if (!view || !view.IsValid() || hit == null || !hit.m_ranged || !Ranged(hit.m_skill)) return true;
        if (!view.IsOwner())
        {
            var owner = view.GetZDO().GetOwner();
            if (owner != 0 && owner != sender)
                view.InvokeRPC("RPC_Damage", hit.Clone());
            return false;
        }
        __state = new()
        {
            Key = (HitPeer(hit, sender), view.GetZDO().m_uid, Fingerprint(hit)),
            Result = new()
            {
                Known = true,
                Alive = !Destroyed(__instance),
                Started = UnityEngine.Time.realtimeSinceStartup
            }
        };
        return true;
    }

    /// <summary>
    /// Killed means the obstacle stood before and is destroyed after. A throw leaves the receipt
    /// unknown, but it is still queued, so the matching query gets a definite unknown answer.
    /// </summary>
    private static Exception AfterObstacle(Destructible __instance, Receiving __state, Exception __exception)
    {
        if (__state == null) return __exception;
        var result = __state.Result;
        result.Dead = __exception == null && Destroyed(__instance);
        result.Killed = result.Alive && result.Dead;
        if (__exception != null) result.Known = false;
        if (!Received.TryGetValue(__state.Key, out var receipts))
            Received.Add(__state.Key, receipts = []);
        receipts.Enqueue(result);
        Cleanup();
        return __exception;
    }

    /// <summary>
    /// Tracks ranged hits on non-player creatures and any hit whose attacker is a player; the
    /// non-owner branch mirrors BeforeObstacle. A hit this peer both dealt and delivered to its own
    /// creature needs no query. It is tracked only to confirm a bow volley kill, and not at all
    /// without a volley.
    /// </summary>
    private static bool BeforeReceive(Character __instance, long sender, HitData hit, out Receiving __state)
    {
        __state = null;
        var view = GameFields.CharacterView(__instance);
        if (!view || !view.IsValid() || hit == null || (!hit.m_ranged || __instance.IsPlayer()) && hit.GetAttacker() is not Player) return true;
        if (!view.IsOwner())
        {
            var owner = view.GetZDO().GetOwner();
            if (owner != 0 && owner != sender)
                view.InvokeRPC("RPC_Damage", hit.Clone());
            return false;
        }
        var peer = HitPeer(hit, sender);
        var direct = peer == ZDOMan.GetSessionID() && sender == peer;
        var volley = direct ? BowVolleySound.CaptureImpact(__instance, hit, hit.GetAttacker()) : null;
        if (direct && volley == null) return true;
        __state = new()
        {
            Key = (peer, __instance.GetZDOID(), Fingerprint(hit)),
            Volley = volley,
            Result = new()
            {
                Known = true,
                Alive = !__instance.IsDead() && __instance.GetHealth() > 0f,
                Started = UnityEngine.Time.realtimeSinceStartup
            }
        };
        return true;
    }

    /// <summary>
    /// Peer owning the attacker, which is the shooter that will query; falls back to the RPC sender
    /// when the attacker can't be resolved. It must equal the query's client id for the receipt key
    /// to match.
    /// </summary>
    private static long HitPeer(HitData hit, long sender)
    {
        var attacker = hit.GetAttacker();
        var view = attacker ? GameFields.CharacterView(attacker) : null;
        return view && view.IsValid() ? view.GetZDO().GetOwner() : sender;
    }

    /// <summary>
    /// Killed needs the creature alive before and dead, gone or at zero health after. A volley-only
    /// state confirms the kill locally and stores no receipt.
    /// </summary>
    private static Exception AfterReceive(Character __instance, Receiving __state, Exception __exception)
    {
        if (__state == null) return __exception;
        var result = __state.Result;
        result.Dead = !__instance || __instance.IsDead();
        result.Killed = result.Alive && (result.Dead || __instance.GetHealth() <= 0f);
        if (__exception != null)
            result.Known = false;
        if (__state.Volley != null)
        {
            if (__exception == null && result.Killed)
                BowVolleySound.ConfirmKill(__state.Volley, __state.Key.Item2);
            return __exception;
        }
        if (!Received.TryGetValue(__state.Key, out var receipts))
            Received.Add(__state.Key, receipts = []);
        receipts.Enqueue(result);
        Cleanup();
        return __exception;
    }

    /// <summary>
    /// A new routed RPC instance drops all shots, receipts and paths and restarts request ids at 1
    /// before registering both handlers.
    /// </summary>
    private static void Register(ZRoutedRpc __instance)
    {
        Received.Clear();
        Pending.Clear();
        Replies.Clear();
        Forwarded.Clear();
        Current = null;
        Replaying = null;
        nextRequest = 0;
        DestructibleProjectiles.Clear();
        __instance.Register<ZPackage>(QueryRpc, ReceiveQuery);
        __instance.Register<ZPackage>(ResultRpc, ReceiveResult);
    }

    /// <summary>
    /// Size 45 is four longs and a byte (33 bytes) plus the 12-byte ZDOID written by Request. The
    /// forwarder must be the sender, and on attempt 0 the client must be too. Attempts above four
    /// are refused.
    /// </summary>
    private static void ReceiveQuery(long sender, ZPackage package)
    {
        if (package == null || package.Size() != 45) return;
        long request = package.ReadLong(), client = package.ReadLong();
        var target = package.ReadZDOID();
        var fingerprint = (ulong)package.ReadLong();
        long forwarder = package.ReadLong();
        byte attempt = package.ReadByte();
        if (request <= 0 || client == 0 || forwarder != sender || (attempt == 0 && client != sender) || attempt > 4) return;
        var key = (client, request);
        if (!Replies.TryGetValue(key, out var result))
        {
            var receiptKey = (client, target, fingerprint);
            var known = Received.TryGetValue(receiptKey, out var receipts) && receipts.Count > 0;
            // No receipt here: if another peer now owns the target, the query is passed on with
            // this peer as forwarder, and the return path is noted. Example: A asks B, B forwards
            // to C at attempt 1, C answers B, and B's ReceiveResult relays the answer to A.
            if (!known && attempt < 4)
            {
                var zdo = ZDOMan.instance.GetZDO(target);
                var owner = zdo == null ? 0 : zdo.GetOwner();
                if (owner != 0 && owner != ZDOMan.GetSessionID() && owner != sender)
                {
                    Forwarded[key] = (owner, forwarder, UnityEngine.Time.realtimeSinceStartup);
                    var forwarded = new ZPackage();
                    forwarded.Write(request);
                    forwarded.Write(client);
                    forwarded.Write(target);
                    forwarded.Write((long)fingerprint);
                    forwarded.Write(ZDOMan.GetSessionID());
                    forwarded.Write((byte)(attempt + 1));
                    ZRoutedRpc.instance.InvokeRoutedRPC(owner, QueryRpc, forwarded);
                    return;
                }
            }
            // Otherwise this takes the oldest receipt, or answers unknown; at attempt 4 an
            // unmatched query answers unknown instead of forwarding.
            result = known ? receipts.Dequeue() : new() { Started = UnityEngine.Time.realtimeSinceStartup };
            if (receipts != null && receipts.Count == 0) Received.Remove(receiptKey);
            Replies.Add(key, result);
        }
        // Goes to whoever asked, which for a forwarded query is the relaying peer.
        var response = new ZPackage();
        response.Write(request);
        response.Write(client);
        response.Write(result.Known);
        response.Write(result.Alive);
        response.Write(result.Killed);
        response.Write(result.Dead);
        ZRoutedRpc.instance.InvokeRoutedRPC(forwarder, ResultRpc, response);
        Cleanup();
    }

    private static void ReceiveResult(long sender, ZPackage package)
    {
        // 20 bytes is two longs and four bools. An answer for another client is relayed back along
        // the recorded path, but only when it came from the peer the query was forwarded to.
        if (package == null || package.Size() != 20) return;
        long request = package.ReadLong(), client = package.ReadLong();
        bool known = package.ReadBool(), alive = package.ReadBool(), killed = package.ReadBool(), dead = package.ReadBool();
        if (client != ZDOMan.GetSessionID())
        {
            var return_path = (client, request);
            if (!Forwarded.TryGetValue(return_path, out var path) || sender != path.Item1) return;
            Forwarded.Remove(return_path);
            package.SetPos(0);
            ZRoutedRpc.instance.InvokeRoutedRPC(path.Item2, ResultRpc, package);
            return;
        }
        // Only the peer the shot was sent to can resolve it, and only once.
        if (!Pending.TryGetValue(request, out var shot) || sender != shot.Owner) return;
        Pending.Remove(request);
        shot.Resolved = true;
        shot.Result = new()
        {
            Known = known,
            Alive = alive,
            Killed = killed,
            Dead = dead
        };
        // Obstacle queries only report whether the obstacle was known to be destroyed.
        if (shot.Obstacle != null) { shot.Obstacle(known & dead); return; }
        // An unknown answer keeps every held reward unpaid.
        if (!known)
        {
            logger.LogWarning("A creature owner could not match a ranged hit to its damage receipt; damage was not resent and unconfirmed rewards were withheld.");
            return;
        }
        var player = Player.m_localPlayer;
        if (!player) return;
        // A target already dead at impact gets the coins spent on the shot refunded, and nothing
        // else.
        if (!alive) { Refund(player, shot.CoinsSpent); return; }
        // A kill refunds the stake and confirms volley and meteor kills.
        if (killed) Refund(player, shot.Stake);
        if (killed) BowVolleySound.ConfirmKill(shot.Volley, shot.TargetId);
        if (killed) MeteorTiming.Killed(shot.TargetId);
        shot.Result = new()
        {
            Known = true,
            Alive = true,
            Killed = killed,
            Dead = dead
        };
        // For the replay, Replaying, the fired weapon and the quarry mark are set to their
        // impact-time values, so effects and skill hooks behave as at impact; the finally restores
        // them.
        var previous = Replaying;
        var held = FiringWeapon();
        var mark = QuarryMarkInFlight.Landing;
        try
        {
            Replaying = shot;
            FiringWeapon() = shot.Weapon;
            QuarryMarkInFlight.Landing = shot.Mark;
            if (shot.ReplayEffects)
                Effects(shot.Target, shot.Hit);
            if (shot.HealthReturn > 0)
                player.Heal(shot.HealthReturn, true);
            if (shot.SkillAmount != 0)
                GrantSkill(player, shot.Skill, shot.SkillAmount, shot.Weapon);
            // Awards queued by AwardSkill are granted and then cleared, so they cannot be granted
            // twice.
            foreach (var award in shot.SkillAwards)
                GrantSkill(award.Item1, award.Item2, award.Item3, award.Item4);
            shot.SkillAwards.Clear();
            // Adrenaline is added even when the held sum is zero.
            player.AddAdrenaline(shot.Adrenaline);
        }
        finally
        {
            FiringWeapon() = held;
            Replaying = previous;
            QuarryMarkInFlight.Landing = mark;
        }
    }

    /// <summary>
    /// Drops entries older than Lifetime. Receipt queues are oldest-first, so expiry stops at the
    /// first fresh receipt. A timed-out obstacle query reports false; a timed-out creature shot is
    /// logged, and its held rewards stay unpaid.
    /// </summary>
    internal static void Cleanup()
    {
        var now = UnityEngine.Time.realtimeSinceStartup;
        if (now < nextCleanup) return;
        nextCleanup = now + 2;
        foreach (var key in Received.Keys.ToArray())
        {
            var receipts = Received[key];
            while (receipts.Count > 0 && now - receipts.Peek().Started > Lifetime) receipts.Dequeue();
            if (receipts.Count == 0) Received.Remove(key);
        }
        foreach (var key in Replies.Where(pair => now - pair.Value.Started > Lifetime).Select(pair => pair.Key).ToArray())
            Replies.Remove(key);
        foreach (var key in Forwarded.Where(pair => now - pair.Value.Item3 > Lifetime).Select(pair => pair.Key).ToArray())
            Forwarded.Remove(key);
        foreach (var request in Pending.Where(pair => now - pair.Value.Started > Lifetime).Select(pair => pair.Key).ToArray())
        {
            var shot = Pending[request];
            Pending.Remove(request);
            if (shot.Obstacle != null) shot.Obstacle(false);
            else logger.LogWarning("A creature owner did not confirm a ranged hit; damage was not resent and unconfirmed rewards were withheld.");
        }
    }

    /// <summary>
    /// Reference comparison, so a destroyed target still matches its snapshot.
    /// </summary>
    private static bool Matches(Character target) => Replaying != null && (object)target == Replaying.Target;
    /// <summary>
    /// Lets other patches learn whether target is being replayed, along with its meteor burst, id
    /// and killed verdict.
    /// </summary>
    internal static bool Replayed(Character target, out MeteorTiming.Burst burst, out ZDOID id, out bool killed)
    {
        var replayed = Matches(target);
        burst = replayed ? Replaying.Burst : null;
        id = replayed ? Replaying.TargetId : ZDOID.None;
        killed = replayed && Replaying.Result.Killed;
        return replayed;
    }
    /// <summary>
    /// True while any pending shot carries this burst.
    /// </summary>
    internal static bool Confirming(MeteorTiming.Burst burst) => burst != null && Pending.Values.Any(shot => shot.Burst == burst);

    /// <summary>
    /// Pins a center point for target while action runs; nested calls restore the outer pin.
    /// </summary>
    internal static void WithCenter(Character target, UnityEngine.Vector3 center, Action action)
    {
        var was = pinnedTarget;
        var previous = pinnedCenter;
        pinnedTarget = target;
        pinnedCenter = center;
        try { action(); }
        finally
        {
            pinnedTarget = was;
            pinnedCenter = previous;
        }
    }
    internal static UnityEngine.Vector3 Position(Character target) => Matches(target) ? Replaying.Position : target.transform.position;
    private static UnityEngine.Vector3 ComponentPosition(UnityEngine.Component target) => target is Character character && Matches(character) ? Replaying.Position : target.transform.position;
    /// <summary>
    /// Uses the replay snapshot first, then a WithCenter pin, else the live center.
    /// </summary>
    internal static UnityEngine.Vector3 Center(Character target) => Matches(target) ? Replaying.Center : (object)pinnedTarget != null && (object)target == pinnedTarget ? pinnedCenter : target.GetCenterPoint();
    private static bool Dead(Character target) => Matches(target) ? Replaying.Result.Dead : target.IsDead();
    private static bool Tamed(Character target) => Matches(target) ? Replaying.Tamed : target.IsTamed();
    /// <summary>
    /// Unity's == treats a destroyed object as equal to null. During a replay, the replayed target
    /// compared with null is reported unequal, so effects still see it after it died.
    /// </summary>
    private static bool Equal(UnityEngine.Object first, UnityEngine.Object second)
    {
        if (Replaying != null && ((object)first == Replaying.Target && (object)second == null || (object)second == Replaying.Target && (object)first == null)) return false;
        return first == second;
    }
    private static bool ConfirmedKill(Character target, ref bool __result)
    {
        if (!Matches(target)) return true;
        __result = Replaying.Result.Killed;
        return false;
    }

    /// <summary>
    /// Runs the debuff unless this is a replay of a killed target, or the target object is gone
    /// during that replay.
    /// </summary>
    private static bool KeepLivingDebuff(Character __0) => !Matches(__0) || __0 && !Replaying.Result.Killed;
    /// <summary>
    /// Any stake Wager took at impact was moved into the shot by Request, so Wager is skipped for
    /// the replayed hit.
    /// </summary>
    private static bool KeepImmediateWager() => Replaying == null;

    /// <summary>
    /// Redirects the patched effects' reads of a target to the helpers above, which use the replay
    /// snapshot only for the replayed target. A transform getter followed directly by a position
    /// getter becomes one ComponentPosition call. The second instruction is kept as a no-op, so the
    /// instruction list and any labels on it stay in place.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplayTarget(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var transform = AccessTools.PropertyGetter(typeof(UnityEngine.Component), nameof(UnityEngine.Component.transform));
        var position = AccessTools.PropertyGetter(typeof(UnityEngine.Transform), nameof(UnityEngine.Transform.position));
        for (var index = 0; index < code.Count; index++)
        {
            var instruction = code[index];
            var replacement = instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.GetCenterPoint))) ? nameof(Center)
                : instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.IsDead))) ? nameof(Dead)
                : instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.IsTamed))) ? nameof(Tamed)
                : instruction.Calls(AccessTools.Method(typeof(UnityEngine.Object), "op_Equality")) ? nameof(Equal)
                : null;
            if (replacement != null)
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation), replacement);
            }
            if (instruction.Calls(transform) && index + 1 < code.Count && code[index + 1].Calls(position))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation), nameof(ComponentPosition));
                code[index + 1].opcode = OpCodes.Nop;
                code[index + 1].operand = null;
            }
            yield return instruction;
        }
    }
}
