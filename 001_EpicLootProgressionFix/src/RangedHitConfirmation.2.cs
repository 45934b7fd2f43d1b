/*
 * Holds back the rewards and EpicLoot effects of a local player's bow or crossbow hit on a
 * creature or destructible owned by another peer until that owner reports what the hit did. On the
 * shooter, Harmony patches on Projectile.OnHit and EpicLoot's PostDamagePatch build a Shot in
 * Current, buffer native skill, adrenaline and healing, skip the effects, and send a query tagged
 * with a request id. On the owner, prefix and finalizer pairs around RPC_Damage queue a Receipt
 * per attacker peer, target and hit fingerprint; the query handler dequeues one, or forwards the
 * query for up to four hops when ownership has moved. When the reply arrives, the shooter refunds
 * coins, then replays the held-back effects and rewards with Replaying set, so transpiled EpicLoot
 * code sees the target as it was at impact. Initialize must run first, and all state is cleared
 * whenever a ZRoutedRpc is constructed.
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
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// All state lives in static fields that Register resets; Current and Replaying are saved and
/// restored around nested calls rather than simply cleared.
/// </summary>
internal static class RangedHitConfirmation
{
    /// <summary>
    /// One outgoing hit awaiting confirmation on the shooter, from impact until ReceiveResult
    /// resolves it or Cleanup expires it after Lifetime seconds.
    /// </summary>
    private sealed class Shot
    {
        /// <summary>
        /// Set only for destructible queries; a non-null callback makes ReceiveResult answer with
        /// known &amp;&amp; dead and skip every refund and reward.
        /// </summary>
        internal Action<bool> Obstacle;
        internal BowVolleySound.Volley Volley;
        internal Character Target;
        internal ItemDrop.ItemData Weapon;
        internal HitData Hit;
        internal Vector3 Position;
        internal Vector3 Center;
        internal bool Tamed;
        /// <summary>
        /// Peer that owned the target's ZDO at impact; the query goes there, and ReceiveResult
        /// accepts a reply only from this sender, including replies relayed after forwarding.
        /// </summary>
        internal long Owner;
        /// <summary>
        /// Zero until Request sends the query; Request returns early once it is set, and the reward
        /// redirects buffer only while it is positive.
        /// </summary>
        internal long Request;
        internal ZDOID TargetId;
        /// <summary>
        /// Coin total before the hit; Request turns it into CoinsSpent, e.g. 100 before and 95
        /// after gives 5, and a rise clamps to 0.
        /// </summary>
        internal int CoinsBefore;
        internal int CoinsSpent;
        /// <summary>
        /// Coins taken off EpicLoot's wager state for this hit; given back only on a confirmed
        /// kill.
        /// </summary>
        internal int Stake;
        internal float Started;
        /// <summary>
        /// False for obstacle queries and for hits with a non-ranged skill; then Request skips coin
        /// and wager capture and ReceiveResult skips the EpicLoot effect replay.
        /// </summary>
        internal bool ReplayEffects = true;
        /// <summary>
        /// Adrenaline, skill and healing that RewardCalls diverted out of Projectile.OnHit while
        /// the query was outstanding; applied in ReceiveResult only if the target was alive.
        /// </summary>
        internal float Adrenaline;
        internal float SkillAmount;
        internal float HealthReturn;
        internal Skills.SkillType Skill;
        /// <summary>
        /// Awards passed to AwardSkill before the reply; granted in ReceiveResult for a living
        /// target, otherwise never applied.
        /// </summary>
        internal readonly List<(Character Target, Skills.SkillType Skill, float Amount, ItemDrop.ItemData Weapon)> SkillAwards = new();
        internal Receipt Result;
        internal bool Resolved;
    }

    /// <summary>
    /// Carries one RPC_Damage call's key and pre-damage receipt from the prefix to the finalizer
    /// through Harmony's __state.
    /// </summary>
    private sealed class Receiving
    {
        internal (long Source, ZDOID Target, ulong Fingerprint) Key;
        internal Receipt Result;
        internal BowVolleySound.Volley Volley;
    }

    /// <summary>
    /// Owner-side outcome of one hit. Known false means no damage matched or the damage threw;
    /// Alive is taken before damage, Dead after, and Killed is the alive-to-dead change.
    /// </summary>
    private sealed class Receipt
    {
        internal bool Known;
        internal bool Alive;
        internal bool Killed;
        internal bool Dead;
        internal float Started;
    }

    private const string QueryRpc = "ELPF_RangedHitQuery";
    private const string ResultRpc = "ELPF_RangedHitResult";
    /// <summary>
    /// Seconds after which Cleanup drops unmatched receipts, cached replies, relay routes and
    /// unanswered shots.
    /// </summary>
    private const float Lifetime = 15f;
    /// <summary>
    /// Owner side: receipts waiting for a query, in damage order, so identical hits sharing a
    /// fingerprint are matched first in, first out.
    /// </summary>
    private static readonly Dictionary<(long Source, ZDOID Target, ulong Fingerprint), Queue<Receipt>>
        Received = new();
    private static readonly Dictionary<long, Shot> Pending = new();
    /// <summary>
    /// Owner side: the reply already given for a root peer and request, so a repeated query gets
    /// the same answer without using up another receipt.
    /// </summary>
    private static readonly Dictionary<(long Source, long Request), Receipt>
        Replies = new();
    /// <summary>
    /// Relay side: where to send a forwarded query's reply. Root here holds the peer the query went
    /// on to, the only sender whose result is relayed, and Reply the peer that asked.
    /// </summary>
    private static readonly Dictionary<(long Source, long Request), (long Root, long Reply, float Started)>
        Forwarded = new();

    /// <summary>
    /// Reflection access to EpicLoot's static wager state, which Request reads and clears to move a
    /// staked hit's coins onto the shot.
    /// </summary>
    private static readonly AccessTools.FieldRef<HitData>
        WagerHit = AccessTools.StaticFieldRefAccess<HitData>(
            AccessTools.Field(typeof(Wager), "stakedHit"));
    private static readonly AccessTools.FieldRef<int>
        WagerCoins = AccessTools.StaticFieldRefAccess<int>(
            AccessTools.Field(typeof(Wager), "stakedCoins"));
    /// <summary>
    /// Set by DestroyedObject on peers that see the ZDO destroyed, so target and obstacle checks
    /// treat the object as gone here too.
    /// </summary>
    private static readonly AccessTools.FieldRef<Destructible, bool>
        Destroyed = AccessTools.FieldRefAccess<Destructible, bool>("m_destroyed");
    /// <summary>
    /// Looked up by name in EpicLoot's assembly; used to give back CoinsSpent or Stake, and to
    /// count coins around an impact.
    /// </summary>
    private static readonly Action<Player, int>
        Refund = AccessTools.MethodDelegate<Action<Player, int>>(
            AccessTools.Method(typeof(Wager).Assembly.GetType("EpicLoot.General.CoinPurse"), "Refund"));
    private static readonly Func<Player, int>
        CountCoins = AccessTools.MethodDelegate<Func<Player, int>>(
            AccessTools.Method(typeof(Wager).Assembly.GetType("EpicLoot.General.CoinPurse"),
                "GetTotalCoins", new[] { typeof(Player) }));
    /// <summary>
    /// Bound in Initialize to EpicLoot's PostDamagePatch; ReceiveResult calls it while Replaying is
    /// set, which makes ConfirmEffects let it run.
    /// </summary>
    private static Action<Character, HitData> Effects;
    /// <summary>
    /// HitSource's static auto-property backing field; set to the shot's weapon during replay,
    /// cleared while granting local skill, and restored after both.
    /// </summary>
    private static readonly AccessTools.FieldRef<ItemDrop.ItemData>
        FiringWeapon = AccessTools.StaticFieldRefAccess<ItemDrop.ItemData>(
            AccessTools.Field(typeof(HitSource), "<FiringWeapon>k__BackingField"));

    /// <summary>
    /// Last request id handed out; ids start at 1 after Register resets it, so zero means no query
    /// sent.
    /// </summary>
    private static long nextRequest;
    private static float nextCleanup;
    private static ManualLogSource logger;
    /// <summary>
    /// Shot being built during the current impact; read by ConfirmEffects and the reward redirects.
    /// </summary>
    private static Shot Current;
    /// <summary>
    /// Shot whose effects are being replayed; the replay helpers substitute its snapshot for its
    /// target.
    /// </summary>
    private static Shot Replaying;

    /// <summary>
    /// Any missing hook throws here, as do the transpilers when their calls aren't found, so the
    /// mod fails at startup instead of holding back rewards with no path to replay them.
    /// </summary>
    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        logger = log;
        Patch(typeof(Projectile), "IsValidTarget", postfix: nameof(RejectDeadTarget));
        // A prefix, so the ZNetView can still be found before the ZDO's object goes away.
        Patch(typeof(ZNetScene), "OnZDODestroyed", "DestroyedObject");
        // The finalizer restores Current even when OnHit throws; the transpiler diverts OnHit's
        // native rewards.
        Patch(typeof(Projectile), "OnHit", nameof(BeginImpact),
            finalizer: nameof(EndImpact), transpiler: nameof(RewardCalls));
        Patch(typeof(Character), "RPC_Damage", nameof(BeforeReceive), finalizer: nameof(AfterReceive));
        Patch(typeof(Destructible), "RPC_Damage", nameof(BeforeObstacle), finalizer: nameof(AfterObstacle));
        Type outgoing = typeof(Wager).Assembly.GetType(
            "EpicLoot.src.Magic.MagicItemEffects.Helpers.SharedCharacterDamagePatch");
        Effects = AccessTools.MethodDelegate<Action<Character, HitData>>(
            AccessTools.Method(outgoing, "PostDamagePatch")
            ?? throw new InvalidOperationException("EpicLoot's outgoing effects moved."));
        Patch(outgoing, "PostDamagePatch", nameof(ConfirmEffects));
        Patch(typeof(Wager), "OnDamageDealt", nameof(KeepImmediateWager));
        Patch(typeof(MagicEffectsHelper), "IsLethalHit", nameof(ConfirmedKill));
        // Transpiled so their target checks read the impact snapshot during replay.
        foreach (Type type in new[]
        {
            typeof(ChainLightning),
            typeof(StrikeCausesLightning),
            typeof(StaminaOnKill),
            typeof(Conduit),
            typeof(QueenEverflow),
            typeof(EikthyrShockingCharge),
            typeof(MeteorSummoner)
        })
            Patch(type, "OnDamageDealt", transpiler: nameof(ReplayTarget));
        Patch(typeof(MeteorSummoner), "SummonMeteor", transpiler: nameof(ReplayTarget));
        // Each gets KeepLivingDebuff as a prefix; Paralyze is hooked on OnDamaged rather than
        // OnDamageDealt.
        foreach (Type type in new[]
        {
            typeof(ApplySlow_Character_Damage_Patch),
            typeof(StaggerOnDamageTaken_Character_Damage_Patch),
            typeof(Paralyze)
        })
            Patch(type, type == typeof(Paralyze) ? "OnDamaged" : "OnDamageDealt",
                nameof(KeepLivingDebuff));
        // Each new routed RPC instance gets the two RPCs registered and the state cleared.
        harmony.Patch(AccessTools.Constructor(typeof(ZRoutedRpc), new[] { typeof(bool) }),
            postfix: new HarmonyMethod(typeof(RangedHitConfirmation), nameof(Register)));

        // Prefixes run first and postfixes last among other patches; a missing method throws with
        // its name.
        void Patch(Type type, string method, string prefix = null, string postfix = null,
            string finalizer = null, string transpiler = null)
        {
            var original = AccessTools.Method(type, method)
                ?? throw new InvalidOperationException($"Ranged hit hook moved: {type.Name}.{method}");
            harmony.Patch(original,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(RangedHitConfirmation), prefix) { priority = Priority.First },
                postfix: postfix == null ? null : new HarmonyMethod(typeof(RangedHitConfirmation), postfix) { priority = Priority.Last },
                transpiler: transpiler == null ? null : new HarmonyMethod(typeof(RangedHitConfirmation), transpiler),
                finalizer: finalizer == null ? null : new HarmonyMethod(typeof(RangedHitConfirmation), finalizer));
        }
    }

    private static bool Ranged(Skills.SkillType skill) =>
        skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;

    /// <summary>
    /// Postfix on Projectile.IsValidTarget for bows and crossbows that only narrows an accepted
    /// target: a non-player character that is dead or at zero health, or a destructible flagged
    /// destroyed, is rejected.
    /// </summary>
    private static void RejectDeadTarget(IDestructible __0, Skills.SkillType ___m_skill,
        ref bool __result)
    {
        if (!__result || !Ranged(___m_skill))
            return;
        if (__0 is Character character && !character.IsPlayer()
            && (character.IsDead() || character.GetHealth() <= 0f)
            || __0 is Destructible destructible && Destroyed(destructible))
            __result = false;
    }

    private static void DestroyedObject(ZNetScene __instance, ZDO zdo)
    {
        ZNetView view = __instance.FindInstance(zdo);
        Destructible destructible = (bool)view ? view.GetComponent<Destructible>() : null;
        if ((bool)destructible)
            Destroyed(destructible) = true;
        DestructibleProjectiles.Destroyed(zdo.m_uid);
    }

    /// <summary>
    /// Reports through result whether a hit destroyed an obstacle. Without a valid view it answers
    /// at once from the local flag; otherwise it queries the ZDO owner, and the callback runs from
    /// ReceiveResult, or with false from Cleanup after Lifetime.
    /// </summary>
    internal static void ObstacleResult(Destructible obstacle, HitData hit, Action<bool> result)
    {
        ZNetView view = obstacle.GetComponent<ZNetView>();
        if (!(bool)view || !view.IsValid())
        {
            result(Destroyed(obstacle));
            return;
        }

        Request(new Shot { TargetId = view.GetZDO().m_uid,
            Owner = view.GetZDO().GetOwner(), Started = Time.realtimeSinceStartup,
            ReplayEffects = false, Obstacle = result }, hit);
    }

    /// <summary>
    /// Prefix on Projectile.OnHit. An outer Current is parked in __state and restored by EndImpact,
    /// so a nested impact can't leak its shot. A shot is made only when the local player fired a
    /// ranged weapon at a living non-player creature owned by another peer, and it isn't a bonus
    /// hit.
    /// </summary>
    private static void BeginImpact(Projectile __instance, Collider collider, out Shot __state)
    {
        __state = Current;
        Current = null;
        Player local = Player.m_localPlayer;
        Character target = (bool)collider
            ? Projectile.FindHitObject(collider).GetComponent<Character>() : null;
        ZNetView targetView = target ? GameFields.CharacterView(target) : null;
        if (!(bool)local || GameFields.ProjectileOwner(__instance) != local || !(bool)target
            || target.IsPlayer() || target.IsDead() || target.GetHealth() <= 0f
            || !(bool)targetView || !targetView.IsValid() || targetView.IsOwner()
            || HitSource.IsBonusHit)
            return;
        ItemDrop.ItemData weapon = GameFields.ProjectileWeapon(__instance);
        if (weapon == null || !Ranged(weapon.m_shared.m_skillType))
            return;
        // Position, center and tamed state are taken now because the replay may run after the
        // target moved, died or despawned; coins are counted before OnHit spends any.
        Current = new Shot { Target = target, TargetId = target.GetZDOID(),
            Owner = targetView.GetZDO().GetOwner(),
            Position = target.transform.position, Center = target.GetCenterPoint(), Tamed = target.IsTamed(),
            Weapon = weapon.Clone(), CoinsBefore = CountCoins(local),
            Started = Time.realtimeSinceStartup };
    }

    /// <summary>
    /// Finalizer; returns the exception unchanged so it still propagates.
    /// </summary>
    private static Exception EndImpact(Exception __exception, Shot __state)
    {
        Current = __state;
        return __exception;
    }

    /// <summary>
    /// Prefix on EpicLoot's PostDamagePatch. For the current shot's target with a ranged hit it
    /// sends the query and skips the effects, which ReceiveResult runs later. During replay, or for
    /// any other hit, the original runs.
    /// </summary>
    private static bool ConfirmEffects(Character __0, HitData hit)
    {
        if (Replaying != null || Current == null || HitSource.IsBonusHit || hit == null
            || !ReferenceEquals(Current.Target, __0) || !Ranged(hit.m_skill))
            return true;
        Request(Current, hit);
        return false;
    }

    private static void Request(Shot shot, HitData hit)
    {
        if (shot.Request > 0L) return;
        shot.Hit = hit;
        if (shot.ReplayEffects)
        {
            shot.CoinsSpent = Mathf.Max(0, shot.CoinsBefore - CountCoins(Player.m_localPlayer));
            // When EpicLoot staked this exact hit, its coins move onto the shot and the static
            // stake is zeroed.
            if (WagerHit() == hit)
            {
                shot.Stake = WagerCoins();
                WagerHit() = null;
                WagerCoins() = 0;
            }
        }

        shot.Request = ++nextRequest;
        Pending.Add(shot.Request, shot);
        // Query layout, 45 bytes: request 8, root session 8, target ZDOID 12, fingerprint 8,
        // reply-to session 8, hop count 1 starting at 0. ReceiveQuery drops any other size.
        ZPackage package = new();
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
    /// Applies a hit and returns a token for AwardSkill: null when the hit needs no confirmation
    /// and was applied directly, or the shot whose query was sent.
    /// </summary>
    internal static object DamageForSkill(IDestructible target, HitData hit, Character owner,
        ItemDrop.ItemData weapon, bool eligible)
    {
        Character creature = target as Character;
        ZNetView view = creature ? GameFields.CharacterView(creature) : null;
        var captured = BowVolleySound.CaptureImpact(creature, hit, owner);
        // A captured volley is attached to the impact's shot when that shot targets this creature.
        if (captured != null && Current != null && ReferenceEquals(Current.Target, creature))
            Current.Volley = captured;
        if (!eligible || owner != Player.m_localPlayer || !(bool)owner || !(bool)creature
            || creature.IsPlayer() || !hit.m_ranged || !(bool)view || !view.IsValid()
            || view.IsOwner() || HitSource.IsBonusHit)
        {
            target.Damage(hit);
            return null;
        }

        Shot outer = Current;
        // Reuses the impact's shot when it targets this creature and is unbound or bound to this
        // same hit; otherwise a fresh shot with its own snapshot.
        Shot shot = outer != null && ReferenceEquals(outer.Target, creature)
            && (outer.Hit == null || outer.Hit == hit)
            ? outer
            : new Shot { Target = creature, TargetId = creature.GetZDOID(),
                Owner = view.GetZDO().GetOwner(),
                Position = creature.transform.position, Center = creature.GetCenterPoint(),
                Tamed = creature.IsTamed(), Weapon = weapon?.Clone(),
                CoinsBefore = CountCoins(Player.m_localPlayer), Started = Time.realtimeSinceStartup,
                ReplayEffects = Ranged(hit.m_skill) };
        try
        {
            if (captured != null) shot.Volley = captured;
            // Current is this shot during Damage so ConfirmEffects and the reward redirects bind
            // to it; the Request after it does nothing if ConfirmEffects already sent the query.
            Current = shot;
            target.Damage(hit);
            Request(shot, hit);
            return shot;
        }
        finally
        {
            Current = outer;
        }
    }

    /// <summary>
    /// With a shot token, awards queue while it is unresolved; once resolved they are granted only
    /// if the owner confirmed a living target, and dropped otherwise. Any other token, such as
    /// null, grants at once.
    /// </summary>
    internal static void AwardSkill(Character owner, Skills.SkillType skill, float amount,
        ItemDrop.ItemData weapon, object confirmation)
    {
        if (!owner) return;
        if (confirmation is Shot shot)
        {
            if (!shot.Resolved)
                shot.SkillAwards.Add((owner, skill, amount, weapon?.Clone()));
            else if (shot.Result?.Known == true && shot.Result.Alive)
                GrantSkill(owner, skill, amount, weapon);
            return;
        }
        GrantSkill(owner, skill, amount, weapon);
    }

    /// <summary>
    /// For the local player the skill is raised with FiringWeapon cleared and after
    /// WeaponTooltip.AsIfEquipped(weapon); finally writes FiringWeapon back and sets
    /// HandOverride.Active to the value held in hands.
    /// </summary>
    private static void GrantSkill(Character owner, Skills.SkillType skill, float amount,
        ItemDrop.ItemData weapon)
    {
        ItemDrop.ItemData previousWeapon = FiringWeapon();
        HandOverride.Hands hands = owner == Player.m_localPlayer
            ? WeaponTooltip.AsIfEquipped(weapon) : HandOverride.Active;
        if (owner == Player.m_localPlayer) FiringWeapon() = null;
        try
        {
            owner.RaiseSkill(skill, amount);
        }
        finally
        {
            FiringWeapon() = previousWeapon;
            HandOverride.Active = hands;
        }
    }

    /// <summary>
    /// Stands in for OnHit's Character.RaiseSkill call. Once the current shot's query is out, the
    /// local player's gain is summed on the shot for ReceiveResult; otherwise it applies now. Only
    /// the last skill type is kept.
    /// </summary>
    private static void RaiseSkill(Character owner, Skills.SkillType skill, float amount)
    {
        if (Current?.Request > 0 && owner == Player.m_localPlayer)
        {
            Current.Skill = skill;
            Current.SkillAmount += amount;
        }
        else
            owner.RaiseSkill(skill, amount);
    }

    /// <summary>
    /// Same buffering for adrenaline.
    /// </summary>
    private static void AddAdrenaline(Character owner, float amount)
    {
        if (Current?.Request > 0 && owner == Player.m_localPlayer)
            Current.Adrenaline += amount;
        else
            owner.AddAdrenaline(amount);
    }

    /// <summary>
    /// Same buffering for healing; showText isn't stored, and the replay heals with text shown.
    /// </summary>
    private static void Heal(Character owner, float amount, bool showText)
    {
        if (Current?.Request > 0 && owner == Player.m_localPlayer)
            Current.HealthReturn += amount;
        else
            owner.Heal(amount, showText);
    }

    /// <summary>
    /// Transpiler on OnHit turning the instance calls into static calls to the three redirects
    /// above; the receiver stays on the stack as their first argument. Each must be found exactly
    /// once or patching throws.
    /// </summary>
    private static IEnumerable<CodeInstruction> RewardCalls(IEnumerable<CodeInstruction> instructions)
    {
        int skill = 0;
        int adrenaline = 0;
        int healing = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.RaiseSkill))))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation),
                    nameof(RaiseSkill));
                skill++;
            }
            if (instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.AddAdrenaline))))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation),
                    nameof(AddAdrenaline));
                adrenaline++;
            }
            if (instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.Heal))))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation),
                    nameof(Heal));
                healing++;
            }
            yield return instruction;
        }
        if (skill != 1 || adrenaline != 1 || healing != 1)
            throw new InvalidOperationException("Native projectile rewards moved.");
    }

    /// <summary>
    /// Hashes the serialized hit with 64-bit FNV-1a; shooter and owner serialize the same HitData,
    /// so the same hit gives the same key on both.
    /// </summary>
    private static ulong Fingerprint(HitData hit)
    {
        ZPackage package = new();
        hit.Serialize(ref package);
        ulong value = 14695981039346656037;
        foreach (byte b in package.GetArray())
            value = (value ^ b) * 1099511628211;
        return value;
    }

    /// <summary>
    /// Prefix on Destructible.RPC_Damage for bow and crossbow hits. A non-owner passes the hit to
    /// the current owner unless that owner sent it, and skips the damage; the owner records whether
    /// the object stood before the hit.
    /// </summary>
    private static bool BeforeObstacle(Destructible __instance, long sender, HitData hit,
        out Receiving __state)
    {
        __state = null;
        ZNetView view = __instance.GetComponent<ZNetView>();
        if (!(bool)view || !view.IsValid() || hit == null || !hit.m_ranged || !Ranged(hit.m_skill))
            return true;
        if (!view.IsOwner())
        {
            long owner = view.GetZDO().GetOwner();
            if (owner != 0 && owner != sender)
                view.InvokeRPC("RPC_Damage", hit.Clone());
            return false;
        }

        __state = new Receiving
        {
            Key = (HitPeer(hit, sender), view.GetZDO().m_uid, Fingerprint(hit)),
            Result = new Receipt
            {
                Known = true,
                Alive = !Destroyed(__instance),
                Started = Time.realtimeSinceStartup
            }
        };
        return true;
    }

    /// <summary>
    /// Finalizer: dead only if no exception and now destroyed, and Killed also needs it to have
    /// stood before. An exception makes the receipt unknown. The receipt then waits for
    /// ReceiveQuery.
    /// </summary>
    private static Exception AfterObstacle(Destructible __instance, Receiving __state,
        Exception __exception)
    {
        if (__state == null) return __exception;
        Receipt receipt = __state.Result;
        receipt.Dead = __exception == null && Destroyed(__instance);
        receipt.Killed = receipt.Alive && receipt.Dead;
        if (__exception != null) receipt.Known = false;
        if (!Received.TryGetValue(__state.Key, out Queue<Receipt> queue))
            Received.Add(__state.Key, queue = new Queue<Receipt>());
        queue.Enqueue(receipt);
        Cleanup();
        return __exception;
    }

    /// <summary>
    /// Prefix on Character.RPC_Damage for ranged hits on non-players with any skill. Non-owners
    /// relay the hit as for obstacles.
    /// </summary>
    private static bool BeforeReceive(Character __instance, long sender, HitData hit,
        out Receiving __state)
    {
        __state = null;
        ZNetView view = GameFields.CharacterView(__instance);
        if (!(bool)view || !view.IsValid() || hit == null || !hit.m_ranged || __instance.IsPlayer())
            return true;
        if (!view.IsOwner())
        {
            // The creature owner authoritatively adjudicates and reports back.
            long owner = view.GetZDO().GetOwner();
            if (owner != 0 && owner != sender)
                view.InvokeRPC("RPC_Damage", hit.Clone());
            return false;
        }
        long source = HitPeer(hit, sender);
        // A hit this peer fired at its own creature needs no query; it is tracked only when
        // BowVolleySound captured a volley, else the damage runs with no receipt.
        bool localReceipt = source == ZDOMan.GetSessionID() && sender == source;
        BowVolleySound.Volley volley = localReceipt
            ? BowVolleySound.CaptureImpact(__instance, hit, hit.GetAttacker()) : null;
        if (localReceipt && volley == null)
            return true;

        __state = new Receiving
        {
            Key = (source,
                __instance.GetZDOID(), Fingerprint(hit)),
            Volley = volley,
            Result = new Receipt
            {
                Known = true,
                Alive = !__instance.IsDead() && __instance.GetHealth() > 0f,
                Started = Time.realtimeSinceStartup
            }
        };
        return true;
    }

    /// <summary>
    /// The attacker's owning peer when its view is valid, else the RPC sender, so a relayed hit
    /// still keys on the shooter's session.
    /// </summary>
    private static long HitPeer(HitData hit, long sender)
    {
        Character attacker = hit.GetAttacker();
        ZNetView view = attacker ? GameFields.CharacterView(attacker) : null;
        return (bool)view && view.IsValid() ? view.GetZDO().GetOwner() : sender;
    }

    /// <summary>
    /// Finalizer on Character.RPC_Damage. A destroyed instance counts as dead; Killed needs it
    /// alive before and dead or at zero health after. An exception marks it not alive, which makes
    /// the shooter give back the coins spent.
    /// </summary>
    private static Exception AfterReceive(Character __instance, Receiving __state, Exception __exception)
    {
        if (__state == null) return __exception;
        Receipt receipt = __state.Result;
        receipt.Dead = !__instance || __instance.IsDead();
        receipt.Killed = receipt.Alive && (receipt.Dead || __instance.GetHealth() <= 0f);
        if (__exception != null) receipt.Alive = false;
        if (__state.Volley != null)
        {
            // BowVolleySound owns its confirmation identity and sound. Do not mix it with
            // the generic per-hit receipt queue, which would otherwise leave unmatched state.
            if (__exception == null && receipt.Killed)
                BowVolleySound.ConfirmKill(__state.Volley, __state.Key.Target);
            return __exception;
        }
        if (!Received.TryGetValue(__state.Key, out Queue<Receipt> queue))
            Received.Add(__state.Key, queue = new Queue<Receipt>());
        queue.Enqueue(receipt);
        Cleanup();
        return __exception;
    }

    /// <summary>
    /// Postfix on the ZRoutedRpc constructor; shots and receipts from an earlier session are
    /// dropped and the request counter restarts.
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
    /// Owner handler. It takes only 45-byte packages whose reply-to is the sender, whose first hop
    /// comes from the root itself, and with at most 4 hops.
    /// </summary>
    private static void ReceiveQuery(long sender, ZPackage package)
    {
        if (package == null || package.Size() != 45) return;
        long request = package.ReadLong();
        long root = package.ReadLong();
        ZDOID target = package.ReadZDOID();
        ulong fingerprint = (ulong)package.ReadLong();
        long reply = package.ReadLong();
        byte hops = package.ReadByte();
        if (request <= 0 || root == 0L || reply != sender || hops == 0 && root != sender || hops > 4)
            return;
        var origin = (root, request);
        // A cached reply answers repeats of the same request without taking another receipt.
        if (!Replies.TryGetValue(origin, out Receipt receipt))
        {
            var key = (root, target, fingerprint);
            bool matched = Received.TryGetValue(key, out Queue<Receipt> queue) && queue.Count > 0;
            // No receipt here: if the ZDO now belongs to another peer, the query goes there with
            // this peer as reply-to and hops + 1. E.g. shooter A asks B, B forwards to C at hop 1,
            // C answers B, and B's ReceiveResult relays it to A.
            if (!matched && hops < 4)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(target);
                long direct = zdo?.GetOwner() ?? 0L;
                if (direct != 0 && direct != ZDOMan.GetSessionID() && direct != sender)
                {
                    Forwarded[origin] = (direct, reply, Time.realtimeSinceStartup);
                    ZPackage forward = new();
                    forward.Write(request); forward.Write(root); forward.Write(target);
                    forward.Write((long)fingerprint);
                    forward.Write(ZDOMan.GetSessionID()); forward.Write((byte)(hops + 1));
                    ZRoutedRpc.instance.InvokeRoutedRPC(direct, QueryRpc, forward);
                    return;
                }
            }
            // With no receipt and nowhere to forward, an unknown receipt is cached and sent; the
            // shooter logs it and withholds rewards.
            receipt = matched
                ? queue.Dequeue()
                : new Receipt { Started = Time.realtimeSinceStartup };
            if (queue != null && queue.Count == 0) Received.Remove(key);
            Replies.Add(origin, receipt);
        }

        // Reply layout, 20 bytes: request and root, then the four receipt flags.
        ZPackage result = new();
        result.Write(request);
        result.Write(root);
        result.Write(receipt.Known);
        result.Write(receipt.Alive);
        result.Write(receipt.Killed);
        result.Write(receipt.Dead);
        ZRoutedRpc.instance.InvokeRoutedRPC(reply, ResultRpc, result);
        Cleanup();
    }

    /// <summary>
    /// On a peer that isn't the root, a result is relayed only if it comes from the peer the query
    /// was forwarded to; SetPos(0) rewinds so the same bytes go on.
    /// </summary>
    private static void ReceiveResult(long sender, ZPackage package)
    {
        if (package == null || package.Size() != 20) return;
        long request = package.ReadLong();
        long root = package.ReadLong();
        bool known = package.ReadBool();
        bool alive = package.ReadBool();
        bool killed = package.ReadBool();
        bool dead = package.ReadBool();
        if (root != ZDOMan.GetSessionID())
        {
            var key = (root, request);
            if (!Forwarded.TryGetValue(key, out var route) || sender != route.Root)
                return;
            Forwarded.Remove(key);
            package.SetPos(0);
            ZRoutedRpc.instance.InvokeRoutedRPC(route.Reply, ResultRpc, package);
            return;
        }
        // Only the peer first queried can resolve a shot, and only once, since it leaves Pending
        // here.
        if (!Pending.TryGetValue(request, out Shot shot) || sender != shot.Owner) return;
        Pending.Remove(request);
        shot.Resolved = true;
        shot.Result = new Receipt { Known = known, Alive = alive, Killed = killed, Dead = dead };
        if (shot.Obstacle != null)
        {
            shot.Obstacle(known && dead);
            return;
        }
        // An unknown result refunds nothing and applies nothing.
        if (!known)
        {
            logger.LogWarning("A creature owner could not match a ranged hit to its damage receipt; damage was not resent and unconfirmed rewards were withheld.");
            return;
        }
        if (!(bool)Player.m_localPlayer) return;
        // The hit found the target already dead, so the coins it spent are given back and no
        // effects or rewards follow.
        if (!alive)
        {
            Refund(Player.m_localPlayer, shot.CoinsSpent);
            return;
        }
        // A confirmed kill gives back the staked coins and plays the volley's kill confirmation.
        if (killed) Refund(Player.m_localPlayer, shot.Stake);
        if (killed)
            BowVolleySound.ConfirmKill(shot.Volley, shot.TargetId);
        shot.Result = new Receipt { Known = true, Alive = true, Killed = killed, Dead = dead };

        // Replaying and FiringWeapon are swapped in for the replay and restored in finally,
        // keeping an outer replay intact. Meanwhile the patched EpicLoot code reads the impact
        // snapshot and confirmed kill through the helpers below.
        Shot previous = Replaying;
        ItemDrop.ItemData previousWeapon = FiringWeapon();
        try
        {
            Replaying = shot;
            FiringWeapon() = shot.Weapon;
            if (shot.ReplayEffects) Effects(shot.Target, shot.Hit);
            if (shot.HealthReturn > 0f)
                Player.m_localPlayer.Heal(shot.HealthReturn, true);
            if (shot.SkillAmount != 0f)
                GrantSkill(Player.m_localPlayer, shot.Skill, shot.SkillAmount, shot.Weapon);
            foreach (var award in shot.SkillAwards)
                GrantSkill(award.Target, award.Skill, award.Amount, award.Weapon);
            shot.SkillAwards.Clear();
            // Added even when zero.
            Player.m_localPlayer.AddAdrenaline(shot.Adrenaline);
        }
        finally
        {
            FiringWeapon() = previousWeapon;
            Replaying = previous;
        }
    }

    /// <summary>
    /// Runs at most once every 2 seconds. Receipts queue in damage order, so expired ones leave
    /// from the front. Expired obstacle queries are answered false; other expired shots are logged
    /// and their rewards never applied.
    /// </summary>
    internal static void Cleanup()
    {
        float now = Time.realtimeSinceStartup;
        if (now < nextCleanup) return;
        nextCleanup = now + 2f;
        foreach (var source in Received.Keys.ToArray())
        {
            Queue<Receipt> queue = Received[source];
            while (queue.Count > 0 && now - queue.Peek().Started > Lifetime) queue.Dequeue();
            if (queue.Count == 0) Received.Remove(source);
        }
        foreach (var key in Replies.Where(pair => now - pair.Value.Started > Lifetime).Select(pair => pair.Key).ToArray())
            Replies.Remove(key);
        foreach (var key in Forwarded.Where(pair => now - pair.Value.Started > Lifetime)
            .Select(pair => pair.Key).ToArray())
            Forwarded.Remove(key);
        foreach (var request in Pending.Where(pair => now - pair.Value.Started > Lifetime)
            .Select(pair => pair.Key).ToArray())
        {
            Shot shot = Pending[request];
            Pending.Remove(request);
            if (shot.Obstacle != null) shot.Obstacle(false);
            else logger.LogWarning("A creature owner did not confirm a ranged hit; damage was not resent and unconfirmed rewards were withheld.");
        }
    }

    /// <summary>
    /// True only during replay and only for the replayed target instance.
    /// </summary>
    private static bool Matches(Character target) =>
        Replaying != null && ReferenceEquals(target, Replaying.Target);

    internal static Vector3 Position(Character target) =>
        Matches(target) ? Replaying.Position : target.transform.position;

    private static Vector3 ComponentPosition(Component target) =>
        target is Character character && Matches(character)
            ? Replaying.Position : target.transform.position;

    private static Vector3 Center(Character target) =>
        Matches(target) ? Replaying.Center : target.GetCenterPoint();

    /// <summary>
    /// During replay the owner's confirmed Dead flag replaces this peer's view of the creature.
    /// </summary>
    private static bool Dead(Character target) =>
        Matches(target) ? Replaying.Result.Dead : target.IsDead();

    private static bool Tamed(Character target) =>
        Matches(target) ? Replaying.Tamed : target.IsTamed();

    /// <summary>
    /// Replaces UnityEngine.Object equality. During replay, comparing the replayed target with null
    /// gives false, so a target whose local object was destroyed still counts as present; otherwise
    /// Unity's equality applies.
    /// </summary>
    private static bool Equal(UnityEngine.Object first, UnityEngine.Object second)
    {
        if (Replaying != null && ((ReferenceEquals(first, Replaying.Target) && second is null)
            || (ReferenceEquals(second, Replaying.Target) && first is null)))
            return false;
        return first == second;
    }

    /// <summary>
    /// Prefix on IsLethalHit: for the replayed target the owner's Killed flag is the answer and the
    /// original is skipped.
    /// </summary>
    private static bool ConfirmedKill(Character target, ref bool __result)
    {
        if (!Matches(target)) return true;
        __result = Replaying.Result.Killed;
        return false;
    }

    /// <summary>
    /// Prefix on the slow, stagger and paralyze hooks: during replay on the target they run only if
    /// the local object still exists and the owner reported no kill.
    /// </summary>
    private static bool KeepLivingDebuff(Character __0) =>
        !Matches(__0) || __0 && !Replaying.Result.Killed;

    /// <summary>
    /// Skips Wager.OnDamageDealt while any shot is being replayed.
    /// </summary>
    private static bool KeepImmediateWager() => Replaying == null;

    /// <summary>
    /// Transpiler sending target checks to the replay helpers; each helper is a static call taking
    /// the same receiver, so the stack shape is unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplayTarget(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var transform = AccessTools.PropertyGetter(typeof(Component), nameof(Component.transform));
        var position = AccessTools.PropertyGetter(typeof(Transform), nameof(Transform.position));
        for (int index = 0; index < code.Count; index++)
        {
            var instruction = code[index];
            string helper = instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.GetCenterPoint)))
                ? nameof(Center)
                : instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.IsDead)))
                    ? nameof(Dead)
                    : instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.IsTamed)))
                        ? nameof(Tamed)
                        : instruction.Calls(AccessTools.Method(typeof(UnityEngine.Object),
                            "op_Equality", new[] { typeof(UnityEngine.Object), typeof(UnityEngine.Object) }))
                            ? nameof(Equal) : null;
            if (helper != null)
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(RangedHitConfirmation), helper);
            }
            // Transform followed by position becomes one ComponentPosition call that takes the
            // Component and pushes the Vector3; the position call turns into a nop so its labels
            // stay valid.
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
