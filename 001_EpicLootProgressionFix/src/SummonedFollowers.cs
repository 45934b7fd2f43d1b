/*
 * Steers the targeting of summoned and tamed companions by patching vanilla AI. It adds a prefix
 * on MonsterAI.UpdateAI, a prefix and postfix around MonsterAI.UpdateTarget, and a prefix on
 * BaseAI.FindEnemy. Prepare runs before each target update: it wipes data from other sessions,
 * re-applies a commanded target, adopts the leader's newest contact, and drops targets that fail
 * Valid or cannot be reached. Pursue then keeps a commanded target heard, and KeepTarget skips the
 * vanilla enemy search while the current target stays valid. Shared state lives on the creature's
 * ZDO under the command, contact and session keys, plus weak tables keyed by creature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// A summoned companion's AI moves through the same MonsterAI/BaseAI path as a wild follower's, so
// only the reasons it may commit -- target discovery, which creatures count, when it lets go, and its
// leash anchor -- differ. Those are kept here; everything else stays vanilla.
internal static class SummonedFollowers
{
    /// <summary>
    /// Default alert range, and the radius around the anchor within which CanHunt accepts an
    /// uncommanded target.
    /// </summary>
    private const float CombatRange = 40f;
    /// <summary>
    /// Alert range while holding an uncommanded target; it equals the 80-unit radius that Valid
    /// checks against the anchor.
    /// </summary>
    private const float HoldRange = 80f;

    /// <summary>
    /// Stored on the creature's ZDO rather than in memory, so a command outlives the creature being
    /// unloaded; LoadCommandTarget relies on this.
    /// </summary>
    private static readonly KeyValuePair<int, int> CommandKey = ZDO.GetHashZDOID("valheim.epiclootprogressionfix.summon-target");
    private static readonly int ContactKey = StringExtensionMethods.GetStableHashCode("valheim.epiclootprogressionfix.summon-contact");
    private static readonly int ContactTimeKey = StringExtensionMethods.GetStableHashCode("valheim.epiclootprogressionfix.summon-contact-time");
    /// <summary>
    /// Holds the Session value that wrote the command and contact keys; a mismatch makes Prepare
    /// wipe them, so targets from earlier sessions are ignored.
    /// </summary>
    private static readonly int SessionKey = StringExtensionMethods.GetStableHashCode("valheim.epiclootprogressionfix.summon-target-session");
    /// <summary>
    /// Reflection handles to private AI members, resolved once when the class is first used.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, float> Unseen = AccessTools.FieldRefAccess<MonsterAI, float>("m_timeSinceSensedTargetCreature");
    private static readonly AccessTools.FieldRef<MonsterAI, float> TargetSearchTimer = AccessTools.FieldRefAccess<MonsterAI, float>("m_updateTargetTimer");
    private static readonly Action<MonsterAI, Character> SetTarget = AccessTools.MethodDelegate<Action<MonsterAI, Character>>(AccessTools.Method(typeof(MonsterAI), "SetTarget"));
    private static readonly Action<MonsterAI, bool> Alert = AccessTools.MethodDelegate<Action<MonsterAI, bool>>(AccessTools.Method(typeof(MonsterAI), "SetAlerted"));
    internal static readonly Func<BaseAI, float, Vector3, float, bool, bool> MoveTo = AccessTools.MethodDelegate<Func<BaseAI, float, Vector3, float, bool, bool>>(AccessTools.Method(typeof(BaseAI), "MoveTo"));
    /// <summary>
    /// The weak table lets entries disappear with their creature; each holds where the creature
    /// stood when it took its current target.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, Engagement> Engagements = new ConditionalWeakTable<Character, Engagement>();

    private static readonly Func<float> SpiritLeash = AccessTools.MethodDelegate<Func<float>>(AccessTools.PropertyGetter(typeof(SpiritAnimal), nameof(SpiritAnimal.LeashDistance)));
    /// <summary>
    /// With a LeashDistance of 50, a spirit only takes targets within 40 of its summoner, compared
    /// squared as 1600.
    /// </summary>
    private const float SpiritLeashMargin = 10f;

    private const float SetAsideSeconds = 15f;
    /// <summary>
    /// Maps each target to the Time.time at which it may be hunted again.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, Dictionary<Character, float>> SetAsideTargets = new ConditionalWeakTable<Character, Dictionary<Character, float>>();

    internal static void Initialize(IntegrationPatches harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateAI"), prefix: new HarmonyMethod(typeof(SummonedFollowers), nameof(LoadCommandTarget)));
        harmony.Patch(AccessTools.Method(typeof(MonsterAI), "UpdateTarget"), prefix: new HarmonyMethod(typeof(SummonedFollowers), nameof(Prepare)), postfix: new HarmonyMethod(typeof(SummonedFollowers), nameof(Pursue)));
        harmony.Patch(AccessTools.Method(typeof(BaseAI), "FindEnemy"), prefix: new HarmonyMethod(typeof(SummonedFollowers), nameof(KeepTarget)));
    }

    // A commanded target that is not loaded locally is walked towards from its stored position
    // for up to a minute before the command is dropped.
    private static bool LoadCommandTarget(MonsterAI __instance, Character ___m_character, float dt, ref bool __result)
    {
        Character creature = ___m_character;
        if (!creature || !creature.IsTamed()) return true;
        ZNetView view = GameFields.CharacterView(creature);
        if (!view || !view.IsValid()) return true;
        ZDO zdo = view.GetZDO();
        ZDOID id = zdo.GetZDOID(CommandKey);
        // Only acts when a same-session command exists but Resolve finds no loaded instance; a
        // loaded target is handled by Prepare instead.
        if (id.IsNone() || !Companions.IsCompanion(creature) || !creature.IsOwner() || creature.HaveRider() || zdo.GetLong(SessionKey, 0L) != Session || Resolve(id)) return true;
        ZDO targetZdo = ZDOMan.instance.GetZDO(id);
        Player leader = Companions.Leader(creature);
        // Checks the target's stored ZDO: it must still have health, must not be tamed, and must
        // be ownable by the leader's peer.
        if (targetZdo != null && leader && !leader.IsDead() && targetZdo.GetFloat(ZDOVars.s_health, 0f) > 0f && !targetZdo.GetBool(ZDOVars.s_tamed, false) && CreatureOwnership.CanOwn(targetZdo, GameFields.CharacterView(leader).GetZDO().GetOwner()))
        {
            // TimeSinceAttacking doubles as the walk timer; Prepare zeroes it on a new contact and
            // ResetAfterDungeon zeroes it too, which gives each command a fresh 60 seconds.
            GameFields.TimeSinceAttacking(__instance) += dt;
            if (GameFields.TimeSinceAttacking(__instance) <= 60f)
            {
                // Walks toward the last synced position with zero arrival distance and running
                // enabled.
                MoveTo(__instance, dt, targetZdo.GetPosition(), 0f, true);
                __result = true;
                return false;
            }
        }
        // Reached on any failed check or an expired timer, so the command is dropped and vanilla
        // UpdateAI runs this frame.
        zdo.Set(CommandKey, ZDOID.None);
        return true;
    }

    /// <summary>
    /// Stamps the current session and copies the summoner's present contact id and time. Prepare
    /// therefore neither wipes the keys nor treats that earlier contact as new. It also clears all
    /// targeting state and returns the creature to following.
    /// </summary>
    internal static void ResetAfterDungeon(Character creature, Player summoner)
    {
        MonsterAI ai = creature.GetComponent<MonsterAI>();
        ZDO command = GameFields.CharacterView(creature).GetZDO();
        command.Set(CommandKey, ZDOID.None);
        command.Set(SessionKey, Session);
        SummonedBats.RecentContact(summoner, out _, out long contactID, out long contactTime);
        command.Set(ContactKey, contactID);
        command.Set(ContactTimeKey, contactTime);
        GameFields.TargetCreature(ai) = null;
        SetTarget(ai, null);
        Alert(ai, false);
        Unseen(ai) = GameFields.TimeSinceAttacking(ai) = 0f;
        ai.SetFollowTarget(summoner.gameObject);
    }

    /// <summary>
    /// Commanded targets get no distance cap beyond simulation and spirit leash, while uncommanded
    /// ones must stay near the anchor. For example, with the leader at the origin, a target at (70,
    /// 0, 30) gives 5800 ≤ 6400 and passes, though CanHunt's 1600 limit would reject it.
    /// </summary>
    private static bool Valid(Character creature, Player leader, Character target, bool commanded)
    {
        if (!target || !target.gameObject.activeInHierarchy || target.IsDead() || target.IsPlayer() || GameFields.CharacterView(target)?.IsValid() != true || target.IsTamed() || target.m_aiSkipTarget) return false;
        bool follower = SummonOwnership.CompanionOf(creature) == SummonOwnership.Companion.Follower;
        // Follower companions lose every target once their leader is missing or dead.
        if (follower && (!leader || leader.IsDead()) || !BaseAI.IsEnemy(creature, target)) return false;
        if (commanded) return leader && !leader.IsDead() && SummonedBats.WithinSimulation(leader, target) && WithinSpiritLeash(creature, leader, target);
        return (target.transform.position - Anchor(creature, leader, target)).sqrMagnitude <= 80f * 80f &&
            (!follower || SummonedBats.WildlifeCanFight(target)) &&
            WithinSpiritLeash(creature, leader, target);
    }

    /// <summary>
    /// Order of anchors: leader, then patrol point, then the engagement point (only if it belongs
    /// to this target), then the creature's own position.
    /// </summary>
    private static Vector3 Anchor(Character creature, Player leader, Character target)
    {
        if (leader) return leader.transform.position;
        if (GameFields.PatrolPoint(creature.GetBaseAI(), out Vector3 patrol)) return patrol;
        return target && Engagements.TryGetValue(creature, out Engagement engagement) && engagement.Target == target ? engagement.Point : creature.transform.position;
    }

    /// <summary>
    /// Overwrites the point only when the target changes, so the anchor stays where the chase began
    /// instead of moving with the creature.
    /// </summary>
    private static void Engage(Character creature, Character target)
    {
        if (!target) return;
        Engagement engagement = Engagements.GetValue(creature, _ => new());
        if (engagement.Target != target)
        {
            engagement.Target = target;
            engagement.Point = creature.transform.position;
        }
    }

    private static bool WithinSpiritLeash(Character creature, Player summoner, Character target)
    {
        if (!SummonOwnership.IsFylgjaSpirit(creature) || !summoner) return true;
        float leash = SpiritLeash() - SpiritLeashMargin;
        return (target.transform.position - summoner.transform.position).sqrMagnitude <= leash * leash;
    }

    /// <summary>
    /// Adds a 40-unit radius and the set-aside check to Valid's rules. Because Anchor gets a null
    /// target here, the engagement point is never used.
    /// </summary>
    internal static bool CanHunt(Character creature, Character target)
    {
        var leader = Companions.Leader(creature);
        return Valid(creature, leader, target, false) &&
            (target.transform.position - Anchor(creature, leader, null)).sqrMagnitude <= 40f * 40f &&
            !IsSetAside(creature, target);
    }

    private static void SetAside(Character creature, Character target)
    {
        var set = SetAsideTargets.GetValue(creature, _ => new Dictionary<Character, float>());
        // Expired or destroyed entries are pruned on each insert so the dictionary stays bounded;
        // ToArray is needed because removing while enumerating would throw.
        foreach (var expired in set.Where(item => !item.Key || item.Value <= Time.time).Select(item => item.Key).ToArray()) set.Remove(expired);
        set[target] = Time.time + SetAsideSeconds;
    }

    /// <summary>
    /// The comparison is strict, so a target becomes huntable again exactly at its expiry time.
    /// </summary>
    private static bool IsSetAside(Character creature, Character target) =>
        SetAsideTargets.TryGetValue(creature, out var set) && set.TryGetValue(target, out var until) && Time.time < until;

    /// <summary>
    /// The server uses its ZDOMan session ID and a client uses the server peer's uid, with 0 when
    /// there is no server peer.
    /// </summary>
    private static long Session => ZNet.instance.IsServer() ? ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid ?? 0L;

    /// <summary>
    /// Returns null for an empty id or for a target whose instance is not loaded locally.
    /// </summary>
    private static Character Resolve(ZDOID id)
    {
        var instance = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
        return instance ? instance.GetComponent<Character>() : null;
    }

    private static void Prepare(MonsterAI __instance, Character ___m_character)
    {
        var creature = GameFields.HeldCreature ? ___m_character : __instance.GetComponent<Character>();
        var companion = SummonOwnership.CompanionOf(creature);
        // Only the owning peer writes the ZDO keys, so the others never race it.
        if (companion == SummonOwnership.Companion.None || !creature.IsOwner()) return;
        ZDO zdo = GameFields.CharacterView(creature).GetZDO();
        // Starting a new session wipes command and contact together, so an old contact can never
        // look new again.
        if (zdo.GetLong(SessionKey, 0L) != Session) { zdo.Set(SessionKey, Session); zdo.Set(CommandKey, ZDOID.None); zdo.Set(ContactKey, 0L); zdo.Set(ContactTimeKey, 0L); }
        if (companion == SummonOwnership.Companion.Tame || SummonOwnership.StaffFor(zdo) == "StaffSpiritCaller" || SummonOwnership.IsFylgjaSpirit(zdo)) __instance.m_circleTargetInterval = 0f;
        var leader = Companions.Leader(creature, companion);
        ZDOID id = zdo.GetZDOID(CommandKey);
        Character commanded = Resolve(id);
        // Reset on every update; the steps below widen it only while a target is held.
        __instance.m_alertRange = CombatRange;
        if (!Valid(creature, leader, commanded, true))
        {
            // Clears the current target only when it is the stale command, leaving a
            // vanilla-chosen target untouched.
            if (!id.IsNone()) { zdo.Set(CommandKey, ZDOID.None); if (GameFields.TargetCreature(__instance) && GameFields.TargetCreature(__instance).GetZDOID() == id) GameFields.TargetCreature(__instance) = null; }
        }
        else if (GameFields.TargetCreature(__instance) != commanded)
        {
            GameFields.TargetCreature(__instance) = null;
            SetTarget(__instance, commanded);
            Alert(__instance, true);
        }
        // When the party has recently been in contact with an enemy, the companion is sent on it
        // instead of waiting to be struck; Valid bounds the answer to its leash and simulation range.
        if (leader)
        {
            bool recent = SummonedBats.RecentContact(leader, out var contacted, out long contactID, out long contactTime);
            // The id and time pair is compared with the stored pair, so each contact is reacted to
            // only once.
            if (contactID != zdo.GetLong(ContactKey, 0L) || contactTime != zdo.GetLong(ContactTimeKey, 0L))
            {
                zdo.Set(ContactKey, contactID);
                zdo.Set(ContactTimeKey, contactTime);
                var current = GameFields.TargetCreature(__instance);
                bool commandedCurrent = current && zdo.GetZDOID(CommandKey) == current.GetZDOID();
                if (recent && Valid(creature, leader, contacted, true) && !IsSetAside(creature, contacted))
                {
                    // An existing target is replaced only if it is the contact itself or fails
                    // Valid under its own commanded status.
                    if (current == contacted || !Valid(creature, leader, current, commandedCurrent))
                    {
                        zdo.Set(CommandKey, contacted.GetZDOID());
                        // Zeroing TimeSinceAttacking restarts LoadCommandTarget's 60-second walk
                        // budget.
                        if (current != contacted) { GameFields.TargetCreature(__instance) = null; SetTarget(__instance, contacted); GameFields.TimeSinceAttacking(__instance) = 0f; }
                        Alert(__instance, true);
                    }
                }
            }
        }
        Character target = GameFields.TargetCreature(__instance);
        // Nothing to hold and no command pending, so the alert range stays at CombatRange.
        if (!target && zdo.GetZDOID(CommandKey).IsNone()) return;
        Engage(creature, target);
        bool commanding = target && zdo.GetZDOID(CommandKey) == target.GetZDOID();
        if (!Valid(creature, leader, target, commanding))
        {
            GameFields.TargetCreature(__instance) = null;
            zdo.Set(CommandKey, ZDOID.None);
            return;
        }
        // The target is set aside for 15 seconds, and the zeroed search timer lets vanilla
        // UpdateTarget look for a replacement immediately.
        if (CreatureReachability.Unreachable(__instance, target))
        {
            SetAside(creature, target);
            GameFields.TargetCreature(__instance) = null;
            zdo.Set(CommandKey, ZDOID.None);
            TargetSearchTimer(__instance) = 0f;
            return;
        }
        if (commanding)
        {
            Vector3 anchor = leader.transform.position;
            if (GameFields.PatrolPoint(__instance, out Vector3 patrol)) anchor = patrol;
            else if (__instance.GetFollowTarget()) anchor = __instance.GetFollowTarget().transform.position;
            // The alert range is widened just enough to reach the target from the anchor: a target
            // 55 from the anchor gives max(40, 56) = 56. Zeroing the unseen time keeps vanilla
            // from dropping it.
            __instance.m_alertRange = Mathf.Max(CombatRange, Vector3.Distance(anchor, target.transform.position) + 1f); Unseen(__instance) = 0f;
            return;
        }
        __instance.m_alertRange = HoldRange;
    }

    /// <summary>
    /// Runs after vanilla UpdateTarget, so it sees whichever target vanilla settled on.
    /// </summary>
    private static void Pursue(MonsterAI __instance, Character ___m_character, ref bool canHearTarget)
    {
        var creature = GameFields.HeldCreature ? ___m_character : __instance.GetComponent<Character>();
        if (!Companions.IsCompanion(creature) || !creature.IsOwner()) return;
        if (!GameFields.TargetCreature(__instance)) __instance.m_alertRange = CombatRange;
        ZDO zdo = GameFields.CharacterView(creature).GetZDO();
        ZDOID command = zdo.GetZDOID(CommandKey);
        if (command.IsNone()) return;
        Character target = GameFields.TargetCreature(__instance);
        // Vanilla switched away from the commanded target, so the command is dropped rather than
        // re-forced.
        if (!target || target.GetZDOID() != command) { zdo.Set(CommandKey, ZDOID.None); __instance.m_alertRange = CombatRange; return; }
        // An invalid commanded target is left to Prepare, which clears it on the next update.
        if (!Valid(creature, Companions.Leader(creature), target, true)) return;
        // Overriding the hearing result keeps the commanded target sensed when it is out of sight.
        canHearTarget = true;
        Unseen(__instance) = 0f;
    }

    private static bool KeepTarget(BaseAI __instance, Character ___m_character, ref Character __result)
    {
        var creature = __instance is MonsterAI monster ? GameFields.HeldCreature ? ___m_character : monster.GetComponent<Character>() : null;
        // After 30 seconds without sensing the target, the vanilla search runs again.
        if (!Companions.IsCompanion(creature) || !creature.IsOwner() || Unseen((MonsterAI)__instance) >= 30f) return true;
        var target = GameFields.TargetCreature((MonsterAI)__instance);
        bool commanded = target && GameFields.CharacterView(creature).GetZDO().GetZDOID(CommandKey) == target.GetZDOID();
        if (!Valid(creature, Companions.Leader(creature), target, commanded)) return true;
        // Skips vanilla FindEnemy and hands back the current target unchanged.
        __result = target;
        return false;
    }

    /// <summary>
    /// Per-creature record of the current target and the position where the creature stood when it
    /// took that target.
    /// </summary>
    private sealed class Engagement
    {
        internal Character Target;
        internal Vector3 Point;
    }
}
