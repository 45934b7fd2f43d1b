/*
 * Replaces the game's bundled skill awards with one award per struck target. Harmony prefixes on
 * melee, slam, projectile and Aoe methods open a Scope and keep the previous one in __state.
 * Transpilers route those methods' IDestructible.Damage calls into Damage and silence their native
 * RaiseSkill calls, and Damage books at most one Award per target key into the current scope.
 * Finalizers restore the previous scope and, on success, hand the awards up to it or pay them out
 * when there is none. Trigger-driven Aoe areas instead keep a long-lived pulse scope that is paid
 * out by Update, OnDisable or FlushFrameAwards, and crafting raises are split into one-point
 * raises.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

/// <summary>
/// Books native skill awards per struck target (and rock section) inside the scope of the patched
/// attack, projectile or area method. A nested scope hands its awards to its parent; the outermost
/// scope pays them out when its method returns without an exception.
/// </summary>
internal static class PerTargetSkillXp
{
    /// <summary>
    /// Every patch goes through the local Patch helper, and transpilers get Priority.Last so they
    /// run after other transpilers and see their output.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony)
    {
        Type self = typeof(PerTargetSkillXp);
        void Patch(MethodBase method, string prefix = null, string finalizer = null,
            string transpiler = null, string postfix = null)
        {
            harmony.Patch(method,
                prefix: prefix == null ? null : new HarmonyMethod(self, prefix),
                postfix: postfix == null ? null : new HarmonyMethod(self, postfix),
                transpiler: transpiler == null ? null : new HarmonyMethod(self, transpiler)
                    { priority = Priority.Last },
                finalizer: finalizer == null ? null : new HarmonyMethod(self, finalizer));
        }

        Patch(AccessTools.Method(typeof(Attack), nameof(Attack.DoMeleeAttack)),
            prefix: nameof(BeginMelee), finalizer: nameof(EndScope), transpiler: nameof(MeleeCalls));
        Patch(AccessTools.Method(typeof(Attack), nameof(Attack.DoAreaAttack)),
            prefix: nameof(BeginSlam), finalizer: nameof(EndScope), transpiler: nameof(AggregatedCalls));
        // The checkHits local function of DoAreaAttack is found by name across Attack and its
        // non-public nested types, and Single throws if none or several match. It only gets
        // DamageCalls, so its hits go to whatever scope is current when it runs.
        Patch(AccessTools.GetDeclaredMethods(typeof(Attack))
            .Concat(typeof(Attack).GetNestedTypes(BindingFlags.NonPublic).SelectMany(AccessTools.GetDeclaredMethods))
            .Single(method => method.Name.Contains($"<{nameof(Attack.DoAreaAttack)}>g__checkHits")),
            transpiler: nameof(DamageCalls));
        Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.OnHit)),
            prefix: nameof(BeginProjectile), finalizer: nameof(EndScope),
            transpiler: nameof(ProjectileCalls));
        // DoAOE opens no scope of its own, so its Damage calls are booked into whatever scope is
        // current, such as an enclosing OnHit projectile scope.
        Patch(AccessTools.Method(typeof(Projectile), nameof(Projectile.DoAOE)), transpiler: nameof(DamageCalls));

        // Initiate opens a plain area scope, while OnHit opens or reuses one per call through
        // BeginAreaHit.
        Patch(AccessTools.Method(typeof(Aoe), nameof(Aoe.Initiate)),
            prefix: nameof(BeginArea), finalizer: nameof(EndScope));
        Patch(AccessTools.Method(typeof(Aoe), nameof(Aoe.OnHit)),
            prefix: nameof(BeginAreaHit), finalizer: nameof(EndAreaHit), transpiler: nameof(AreaCalls));
        Patch(AccessTools.Method(typeof(Aoe), nameof(Aoe.Update)), postfix: nameof(EndTriggerPulse));
        Patch(AccessTools.Method(typeof(Aoe), nameof(Aoe.OnDisable)), postfix: nameof(EndTriggerPulseOnDisable));

        Patch(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.DoCrafting)),
            transpiler: nameof(CraftingCalls));
    }

    /// <summary>
    /// Innermost open scope, or null outside every patched method, in which case Damage passes hits
    /// straight through. Each prefix saves the old value and each finalizer restores it, so nesting
    /// unwinds in order even when a method throws.
    /// </summary>
    private static Scope current;
    /// <summary>
    /// Open pulse scope per trigger-driven Aoe, shared by all its OnHit calls until ClosePulse
    /// removes it. The weak table does not keep a destroyed Aoe alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Aoe, Scope> TriggerPulses = new();
    /// <summary>
    /// When false, Update and OnDisable try to close a pulse even when openPulses is zero.
    /// </summary>
    internal static bool CountPulses = true;
    /// <summary>
    /// Count of pulses added to TriggerPulses and not yet closed. While CountPulses is set, zero
    /// lets every Aoe.Update skip the hit-list check.
    /// </summary>
    private static int openPulses;
    /// <summary>
    /// Pulses of trigger areas with a non-positive hit interval, paid together by FlushFrameAwards.
    /// FrameQueued keeps each one listed at most once.
    /// </summary>
    private static readonly List<Scope> FramePulses = new();

    private static void BeginMelee(Attack __instance, out Scope __state) => BeginAttack(__instance, Source.Melee, out __state);
    private static void BeginSlam(Attack __instance, out Scope __state) => BeginAttack(__instance, Source.Slam, out __state);

    /// <summary>
    /// Attack is kept so that Damage can read m_skillHitType for slams.
    /// </summary>
    private static void BeginAttack(Attack attack, Source source, out Scope previous)
    {
        previous = current;
        current = new Scope
        {
            Source = source,
            Owner = GameFields.AttackCharacter(attack),
            Weapon = GameFields.AttackWeapon(attack),
            Attack = attack,
        };
    }

    /// <summary>
    /// A projectile scope has no Attack or Area, so Damage only requires the target to be a
    /// Character.
    /// </summary>
    private static void BeginProjectile(Projectile __instance, out Scope __state)
    {
        __state = current;
        current = new Scope
        {
            Source = Source.Projectile,
            Owner = GameFields.ProjectileOwner(__instance),
            Weapon = GameFields.ProjectileWeapon(__instance),
        };
    }

    private static void BeginArea(Aoe __instance, out Scope __state)
    {
        __state = current;
        current = AreaScope(__instance);
    }

    private static readonly AccessTools.FieldRef<Aoe, ItemDrop.ItemData> AreaWeapon =
        AccessTools.FieldRefAccess<Aoe, ItemDrop.ItemData>("m_itemData");

    private static Scope AreaScope(Aoe area) => new()
    {
        Source = Source.AreaEffect,
        Owner = GameFields.AoeOwner(area),
        Weapon = AreaWeapon(area),
        Area = area,
    };

    /// <summary>
    /// When the same area re-enters, __state equals the kept scope, so EndAreaHit skips Complete
    /// and the awards stay with the outer call. Trigger areas reuse one pulse across calls, so a
    /// target hit by several OnHit calls of the same pulse earns once.
    /// </summary>
    private static void BeginAreaHit(Aoe __instance, out Scope __state)
    {
        __state = current;
        // A reentrant hit of the same area keeps its current scope.
        if (current?.Area == __instance) return;
        current = __instance.m_useTriggers ? OpenPulse(__instance) : AreaScope(__instance);
    }

    /// <summary>
    /// Only a newly created pulse is counted in openPulses, so each ClosePulse decrements exactly
    /// once.
    /// </summary>
    private static Scope OpenPulse(Aoe area)
    {
        if (TriggerPulses.TryGetValue(area, out Scope existing)) return existing;
        Scope pulse = AreaScope(area);
        TriggerPulses.Add(area, pulse);
        openPulses++;
        return pulse;
    }

    /// <summary>
    /// A non-trigger scope completes only on success and only when a new scope was opened. Awards
    /// of a failed hit are dropped with that scope, but a trigger pulse keeps its awards even when
    /// the hit throws.
    /// </summary>
    private static Exception EndAreaHit(Aoe __instance, Scope __state, Exception __exception)
    {
        Scope scope = current;
        current = __state;
        // Trigger pulses stay queued until Update/OnDisable closes them.
        if (__exception == null && __state != scope && !__instance.m_useTriggers) Complete(scope, __state);
        return __exception;
    }

    /// <summary>
    /// Returning __exception lets Harmony rethrow it. Awards of a scope whose method threw are
    /// never paid or passed up.
    /// </summary>
    private static Exception EndScope(Scope __state, Exception __exception)
    {
        Scope scope = current;
        current = __state;
        if (__exception == null) Complete(scope, __state);
        return __exception;
    }

    /// <summary>
    /// Only the awards move to the parent, not its Targets set, so the one-award-per-target rule
    /// holds within each scope separately. Clearing stops a reused scope from paying twice.
    /// </summary>
    private static void Complete(Scope scope, Scope parent)
    {
        if (parent == null) Flush(scope);
        else
        {
            parent.Awards.AddRange(scope.Awards);
            scope.Awards.Clear();
        }
    }

    /// <summary>
    /// Example: with CountPulses true and no open pulse anywhere, nothing is checked. Otherwise an
    /// area whose m_hitList is empty is closed, and ClosePulse ignores areas that have no pulse.
    /// </summary>
    private static void EndTriggerPulse(Aoe __instance)
    {
        // Close the pulse once the area has no pending hits left.
        if ((openPulses != 0 || !CountPulses) && AreaHits(__instance).Count == 0)
            ClosePulse(__instance);
    }

    /// <summary>
    /// Closes a pulse that is still open when Unity disables the area.
    /// </summary>
    private static void EndTriggerPulseOnDisable(Aoe __instance)
    {
        if (openPulses != 0 || !CountPulses) ClosePulse(__instance);
    }

    /// <summary>
    /// The pulse is removed before it is flushed, so a second close of the same area returns early.
    /// </summary>
    private static void ClosePulse(Aoe area)
    {
        if (!TriggerPulses.TryGetValue(area, out Scope pulse)) return;
        TriggerPulses.Remove(area);
        openPulses--;
        Flush(pulse);
    }

    /// <summary>
    /// FrameQueued is cleared so the next award registers the pulse again. The pulse stays in
    /// TriggerPulses with its Targets, so a target paid in an earlier frame is not paid again while
    /// the pulse is open.
    /// </summary>
    internal static void FlushFrameAwards()
    {
        foreach (Scope pulse in FramePulses)
        {
            pulse.FrameQueued = false;
            Flush(pulse);
        }
        FramePulses.Clear();
    }

    private static readonly AccessTools.FieldRef<Aoe, List<GameObject>> AreaHits =
        AccessTools.FieldRefAccess<Aoe, List<GameObject>>("m_hitList");

    /// <summary>
    /// Stands in for the native HashSet Add call in melee code and receives that set and skill. It
    /// marks that the native code counted this hit and returns Add's result, so native control flow
    /// is unchanged; the next Damage call reads and resets the flag.
    /// </summary>
    private static bool MeleeSkill(HashSet<Skills.SkillType> skills, Skills.SkillType skill)
    {
        current.MeleeEligible = true;
        current.MeleeSkill = skill;
        return skills.Add(skill);
    }

    /// <summary>
    /// Open delegates to the GetAreaIndex methods, bound with no target and virtual dispatch, so
    /// each call passes the rock first.
    /// </summary>
    private static readonly Func<MineRock, Collider, int> RockSection =
        AccessTools.MethodDelegate<Func<MineRock, Collider, int>>(
            AccessTools.Method(typeof(MineRock), "GetAreaIndex"), null, true);
    private static readonly Func<MineRock5, Collider, int> VeinSection =
        AccessTools.MethodDelegate<Func<MineRock5, Collider, int>>(
            AccessTools.Method(typeof(MineRock5), "GetAreaIndex"), null, true);
    /// <summary>
    /// Read as an untyped field because its element type is only reached through AccessTools.Inner.
    /// Entries are walked as an IList, and their health is read through VeinHealth.
    /// </summary>
    private static readonly System.Reflection.FieldInfo VeinAreas =
        AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly AccessTools.FieldRef<MineRock, Collider[]> RockAreas =
        AccessTools.FieldRefAccess<MineRock, Collider[]>("m_hitAreas");
    private static readonly System.Reflection.FieldInfo VeinHealth =
        AccessTools.Field(AccessTools.Inner(typeof(MineRock5), "HitArea"), "m_health");

    /// <summary>
    /// Receives the receiver and argument of the replaced IDestructible.Damage call. Eligibility is
    /// judged before the hit goes to RangedHitConfirmation.DamageForSkill, so the health checks see
    /// the target as it was before this hit.
    /// </summary>
    private static void Damage(IDestructible target, HitData hit)
    {
        Scope scope = current;
        if (scope == null)
        {
            target.Damage(hit);
            return;
        }

        Component targetObject = target as Component;
        // Stone and veins can become one destructible with several durability sections. Every hit
        // is booked under the section it actually struck, so awards cannot leapfrog between layers.
        int section = target is MineRock rock && RockAreas(rock) != null ? RockSection(rock, hit.m_hitCollider)
            : target is MineRock5 struckVein && VeinAreas.GetValue(struckVein) != null
                ? VeinSection(struckVein, hit.m_hitCollider) : -1;
        // Unity's bool conversion treats a destroyed object as false. Characters must be alive
        // with positive health, and the other targets are narrowed below.
        bool alive = targetObject && (!(target is Character character) || !character.IsDead() && character.GetHealth() > 0f);
        // Trees, logs and rocks are read from their network ZDO, and without one they count as not
        // alive.
        ZDO damagedZDO = targetObject && (target is TreeBase || target is TreeLog || target is MineRock || target is MineRock5) ? targetObject.GetComponent<ZNetView>()?.GetZDO() : null;
        // The prefab health is the default, so an untouched tree counts as alive if the tool tier
        // passes.
        if (target is TreeBase tree) alive &= damagedZDO != null && hit.CheckToolTier(tree.m_minToolTier, true)
            && damagedZDO.GetFloat(ZDOVars.s_health, tree.m_health) > 0f;
        if (target is TreeLog log) alive &= damagedZDO != null && hit.CheckToolTier(log.m_minToolTier, true)
            && damagedZDO.GetFloat(ZDOVars.s_health, log.m_health) > 0f;
        // Section health is stored under "Health" plus the index, such as "Health3" for section 3,
        // so section -1 never qualifies.
        if (target is MineRock mining)
            alive &= damagedZDO != null && section >= 0 && hit.CheckToolTier(mining.m_minToolTier, false)
                && damagedZDO.GetFloat("Health" + section, mining.m_health) > 0f;
        if (target is MineRock5 vein)
        {
            // Vein health comes from the struck hit-area entry, and the index is bounds-checked
            // against the list first.
            var areas = (System.Collections.IList)VeinAreas.GetValue(vein);
            alive &= damagedZDO != null && section >= 0 && areas != null && section < areas.Count
                && (float)VeinHealth.GetValue(areas[section]) > 0f
                && hit.CheckToolTier(vein.m_minToolTier, false);
        }
        // Melee uses the flag that MeleeSkill set for this hit. A slam needs the target's
        // destructible type to share a bit with the attack's m_skillHitType. Projectiles and areas
        // count only Characters, and areas also need m_canRaiseSkill and a concrete skill.
        bool available = scope.Source == Source.Melee ? scope.MeleeEligible
            : scope.Source == Source.Slam ? (target.GetDestructibleType() & scope.Attack.m_skillHitType) != 0
            : target is Character && (scope.Source != Source.AreaEffect || scope.Area.m_canRaiseSkill
                && scope.Area.m_skill != Skills.SkillType.None && scope.Area.m_skill != Skills.SkillType.All);
        (UnityEngine.Object, int) targetKey = (targetObject, section);
        // The flag is reset here, so each MeleeSkill call enables one Damage call only.
        scope.MeleeEligible = false;
        ProtectionBubble.MarkWeaponSource(hit, scope.Weapon);
        object confirmation = RangedHitConfirmation.DamageForSkill(
            target, hit, scope.Owner, scope.Weapon, alive && available);
        // Recorded for AreaSkill, which the native Aoe code calls after the hit and which queues
        // against this target and confirmation.
        scope.LastTarget = targetKey;
        scope.LastConfirmation = confirmation;
        scope.LastEligible = alive && available;
        // Area awards are queued by AreaSkill with the native amount, not here.
        if (!scope.LastEligible || scope.Source == Source.AreaEffect) return;

        Skills.SkillType skill = scope.Source == Source.Melee ? scope.MeleeSkill : hit.m_skill;
        // For the local player, a Bows award uses the skill that WeaponDamagePreview.Skill picks
        // for the weapon.
        if (skill == Skills.SkillType.Bows && scope.Owner == Player.m_localPlayer && scope.Weapon != null)
            skill = WeaponDamagePreview.Skill(Player.m_localPlayer, scope.Weapon);
        // Example: a melee hit with m_skillRaiseAmount 1 queues 1.5 on a creature and 1 on a tree.
        float amount = hit.m_skillRaiseAmount * (scope.Source == Source.Melee && target is Character ? 1.5f : 1f);
        Queue(scope, skill, amount);
    }

    /// <summary>
    /// Stands in for the native Character.RaiseSkill call in Aoe.OnHit. It queues the native skill
    /// and amount only when the preceding Damage call found the target alive and eligible.
    /// </summary>
    private static void AreaSkill(Character owner, Skills.SkillType skill, float amount)
    {
        if (current?.LastEligible == true) Queue(current, skill, amount);
    }

    private static void Queue(Scope scope, Skills.SkillType skill, float amount)
    {
        // The other checks run before Targets.Add, so a rejected award does not use up its target.
        // A key already present is dropped, which gives one award per target per scope.
        if (!scope.Owner || amount <= 0f || skill == Skills.SkillType.None
            || skill == Skills.SkillType.All || !scope.Targets.Add(scope.LastTarget)) return;
        scope.Awards.Add(new()
        {
            Owner = scope.Owner, Weapon = scope.Weapon, Skill = skill, Amount = amount,
            Confirmation = scope.LastConfirmation,
        });
        // A trigger area that hits every frame registers once with FlushFrameAwards, so its awards
        // are paid without waiting for the pulse to close.
        if (scope.Area && scope.Area.m_useTriggers && scope.Area.m_hitInterval <= 0f && !scope.FrameQueued)
        {
            scope.FrameQueued = true;
            FramePulses.Add(scope);
        }
    }

    /// <summary>
    /// Each award is paid with the owner, weapon and confirmation captured when it was queued.
    /// Targets is kept.
    /// </summary>
    private static void Flush(Scope scope)
    {
        if (scope == null) return;
        foreach (Award award in scope.Awards)
            RangedHitConfirmation.AwardSkill(award.Owner, award.Skill, award.Amount,
                award.Weapon, award.Confirmation);
        scope.Awards.Clear();
    }

    /// <summary>
    /// Each IDestructible.Damage call becomes a call to the static Damage, which takes the same
    /// receiver and argument.
    /// </summary>
    private static IEnumerable<CodeInstruction> DamageCalls(IEnumerable<CodeInstruction> instructions)
        => Transpilers.CallInstead(instructions, instruction => instruction.Calls(AccessTools.Method(
                typeof(IDestructible), nameof(IDestructible.Damage))),
            AccessTools.Method(typeof(PerTargetSkillXp), nameof(Damage)), 1,
            "Native per-target damage call moved.");

    /// <summary>
    /// Native bundled raises go to IgnoreAggregated, a no-op with the same arguments, because
    /// Damage books the per-target awards instead.
    /// </summary>
    private static IEnumerable<CodeInstruction> AggregatedCalls(IEnumerable<CodeInstruction> instructions)
        => Transpilers.CallInstead(instructions, instruction => instruction.Calls(AccessTools.Method(
                    typeof(Character), nameof(Character.RaiseSkill)))
                || instruction.Calls(AccessTools.Method(typeof(RangedHitConfirmation),
                    nameof(RangedHitConfirmation.RaiseSkill))),
            AccessTools.Method(typeof(PerTargetSkillXp), nameof(IgnoreAggregated)), 1,
            "Native bundled skill award moved.");

    private static void IgnoreAggregated(Character owner, Skills.SkillType skill, float amount) { }

    /// <summary>
    /// Melee applies all three rewrites: bundled raises are silenced, Damage calls are rerouted and
    /// the skill set's Add goes to MeleeSkill.
    /// </summary>
    private static IEnumerable<CodeInstruction> MeleeCalls(IEnumerable<CodeInstruction> instructions)
        => Transpilers.CallInstead(DamageCalls(AggregatedCalls(instructions)), instruction => instruction.Calls(
                AccessTools.Method(typeof(HashSet<Skills.SkillType>), nameof(HashSet<Skills.SkillType>.Add))),
            AccessTools.Method(typeof(PerTargetSkillXp), nameof(MeleeSkill)), 2,
            "Native melee skill eligibility moved.");

    private static IEnumerable<CodeInstruction> ProjectileCalls(IEnumerable<CodeInstruction> instructions)
        => DamageCalls(AggregatedCalls(instructions));

    /// <summary>
    /// Only the first Damage call is rerouted, and exactly two must exist. Any other count of
    /// Damage calls or m_gaveSkill loads throws once the whole instruction stream has been read,
    /// which fails the patch.
    /// </summary>
    private static IEnumerable<CodeInstruction> AreaCalls(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> list = instructions.ToList();
        int damage = 0, lifetime = 0;
        foreach (CodeInstruction instruction in list)
        {
            if (instruction.Calls(AccessTools.Method(typeof(IDestructible), nameof(IDestructible.Damage))) && damage++ == 0)
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(PerTargetSkillXp), nameof(Damage));
            }
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand,
                    AccessTools.Field(typeof(Aoe), "m_gaveSkill")))
            {
                // The field load had the Aoe on the stack, so popping it and pushing 0 keeps the
                // stack balanced and makes every read of m_gaveSkill see false.
                instruction.opcode = OpCodes.Pop;
                instruction.operand = null;
                lifetime++;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Ldc_I4_0);
            }
            else
            {
                if (instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.RaiseSkill))))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(PerTargetSkillXp), nameof(AreaSkill));
                }
                yield return instruction;
            }
        }
        if (damage != 2 || lifetime != 1) throw new InvalidOperationException("Native area skill gates moved.");
    }

    /// <summary>
    /// The native amount is taken as a count of completed crafts, raising the skill one point per
    /// unit. Example: 3 gives three raises of 1, 2.5 also gives three (i = 0, 1, 2), and 0 or less
    /// gives none.
    /// </summary>
    private static void CraftingSkill(Character owner, Skills.SkillType skill, float completed)
    {
        for (int i = 0; i < completed; i++)
            owner.RaiseSkill(skill, 1f);
    }

    private static IEnumerable<CodeInstruction> CraftingCalls(IEnumerable<CodeInstruction> instructions)
        => Transpilers.CallInstead(instructions, instruction => instruction.Calls(AccessTools.Method(
                typeof(Character), nameof(Character.RaiseSkill))),
            AccessTools.Method(typeof(PerTargetSkillXp), nameof(CraftingSkill)), 1,
            "Native completed-craft skill award moved.");

    /// <summary>
    /// One queued payment. Confirmation is the value that DamageForSkill returned for the hit, and
    /// it is handed back to AwardSkill.
    /// </summary>
    private sealed class Award
    {
        internal Character Owner;
        internal ItemDrop.ItemData Weapon;
        internal Skills.SkillType Skill;
        internal float Amount;
        internal object Confirmation;
    }

    /// <summary>
    /// State of one open patched call or trigger pulse. Attack is set only for melee and slam
    /// scopes, and Area only for area scopes. MeleeSkill and MeleeEligible carry a melee hit from
    /// MeleeSkill to Damage, the Last fields carry a hit from Damage to AreaSkill, and Targets
    /// holds the keys already awarded.
    /// </summary>
    private sealed class Scope
    {
        internal Source Source;
        internal Character Owner;
        internal ItemDrop.ItemData Weapon;
        internal Attack Attack;
        internal Aoe Area;
        internal Skills.SkillType MeleeSkill;
        internal bool MeleeEligible;
        internal bool LastEligible;
        internal bool FrameQueued;
        internal (UnityEngine.Object, int) LastTarget;
        internal object LastConfirmation;
        internal readonly HashSet<(UnityEngine.Object, int)> Targets = new();
        internal readonly List<Award> Awards = new();
    }

    /// <summary>
    /// Picks the eligibility rule in Damage, and whether Damage or AreaSkill queues the award.
    /// </summary>
    private enum Source
    {
        Melee,
        Slam,
        Projectile,
        AreaEffect,
    }
}
