/*
 * Routes the game's own damage and skill-raise calls through static hooks, so skill experience is
 * judged for each struck target and paid when the surrounding hit ends. Harmony prefixes open a
 * Scope in the static current field and keep the previous one in __state. Finalizers restore that
 * scope and either hand the awards up to the parent or, at the outermost level, pay them.
 * Transpilers swap IDestructible.Damage for Damage, which judges eligibility and queues at most
 * one award per target key, and they silence the bundled native awards. Trigger area effects keep
 * one scope per Aoe across many OnHit calls and pay it when their hit list empties, when they are
 * disabled, or through FlushFrameAwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using CodeInstruction = HarmonyLib.CodeInstruction;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix;

internal static class PerTargetSkillXp
{
    private enum Source
    {
        Melee,
        Slam,
        Projectile,
        AreaEffect
    }

    /// <summary>
    /// State of one hit in progress: which hook opened it, who earns the experience, and the target
    /// keys already rewarded, so a target or rock section is paid at most once per scope.
    /// </summary>
    private sealed class Scope
    {
        internal Source Source;
        internal Character Owner;
        internal ItemDrop.ItemData Weapon;
        internal Attack Attack;
        internal Aoe Area;
        /// <summary>
        /// MeleeSkill sets these when the native melee code adds a skill, and Damage clears
        /// MeleeEligible after every call, so the flag covers only the next target.
        /// </summary>
        internal Skills.SkillType MeleeSkill;
        internal bool MeleeEligible;
        /// <summary>
        /// LastTarget, LastConfirmation and LastEligible describe the most recent Damage call;
        /// Queue and AreaSkill read them, so an award always attaches to the target damaged just
        /// before it.
        /// </summary>
        internal bool LastEligible;
        /// <summary>
        /// Keeps a scope from being added to FramePulses twice.
        /// </summary>
        internal bool FrameQueued;
        internal (Object target, int section) LastTarget;
        internal object LastConfirmation;
        internal readonly HashSet<(Object target, int section)> Targets = new HashSet<(Object, int)>();
        internal readonly List<Award> Awards = new List<Award>();
    }

    private sealed class Award
    {
        internal Character Owner;
        internal ItemDrop.ItemData Weapon;
        internal Skills.SkillType Skill;
        internal float Amount;
        /// <summary>
        /// Value returned by RangedHitConfirmation.DamageForSkill for this hit, passed back
        /// unchanged when the award is paid.
        /// </summary>
        internal object Confirmation;
    }

    /// <summary>
    /// Innermost open scope, or null outside any patched method; Damage forwards straight to the
    /// target when it is null.
    /// </summary>
    private static Scope current;
    /// <summary>
    /// One pending scope per trigger-based Aoe, kept across several OnHit calls; the weak table
    /// lets an Aoe be collected even if its entry is never removed.
    /// </summary>
    private static readonly ConditionalWeakTable<Aoe, Scope> TriggerPulses = new ConditionalWeakTable<Aoe, Scope>();
    /// <summary>
    /// Scopes of trigger areas with no hit interval that hold unpaid awards, drained by
    /// FlushFrameAwards.
    /// </summary>
    private static readonly List<Scope> FramePulses = new List<Scope>();
    private static readonly AccessTools.FieldRef<Aoe, ItemDrop.ItemData> AreaWeapon = AccessTools.FieldRefAccess<Aoe, ItemDrop.ItemData>("m_itemData");
    private static readonly AccessTools.FieldRef<Aoe, List<GameObject>> AreaHits = AccessTools.FieldRefAccess<Aoe, List<GameObject>>("m_hitList");
    /// <summary>
    /// Private GetAreaIndex methods bound as delegates, mapping the struck collider to a rock
    /// section index.
    /// </summary>
    private static readonly Func<MineRock, Collider, int> RockSection = AccessTools.MethodDelegate<Func<MineRock, Collider, int>>(AccessTools.Method(typeof(MineRock), "GetAreaIndex"));
    private static readonly Func<MineRock5, Collider, int> VeinSection = AccessTools.MethodDelegate<Func<MineRock5, Collider, int>>(AccessTools.Method(typeof(MineRock5), "GetAreaIndex"));
    /// <summary>
    /// Read through reflection because its element type, the nested HitArea, is not accessible
    /// here; VeinHealth reads each element's m_health.
    /// </summary>
    private static readonly System.Reflection.FieldInfo VeinAreas = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
    private static readonly AccessTools.FieldRef<MineRock, Collider[]> RockAreas = AccessTools.FieldRefAccess<MineRock, Collider[]>("m_hitAreas");
    private static readonly System.Reflection.FieldInfo VeinHealth = AccessTools.Field(AccessTools.Inner(typeof(MineRock5), "HitArea"), "m_health");

    internal static void Initialize(Harmony harmony)
    {
        Type self = typeof(PerTargetSkillXp);
        Patch(AccessTools.Method(typeof(Attack), "DoMeleeAttack"), "BeginMelee", "EndScope", "MeleeCalls");
        Patch(AccessTools.Method(typeof(Attack), "DoAreaAttack"), "BeginSlam", "EndScope", "AggregatedCalls");
        // Finds checkHits, the local function declared inside DoAreaAttack, among the declared
        // methods of Attack and its non-public nested types; Single throws at startup if none or
        // several match. The DoAreaAttack scope is still current while checkHits runs.
        Patch(AccessTools.GetDeclaredMethods(typeof(Attack)).Concat(typeof(Attack).GetNestedTypes(System.Reflection.BindingFlags.NonPublic).SelectMany(AccessTools.GetDeclaredMethods))
            .Single(method => method.Name.Contains("<DoAreaAttack>g__checkHits")), null, null, "DamageCalls");
        Patch(AccessTools.Method(typeof(Projectile), "OnHit"), "BeginProjectile", "EndScope", "ProjectileCalls");
        // DoAOE gets no scope of its own, so its damage counts toward whatever scope is current,
        // such as the one opened by Projectile.OnHit.
        Patch(AccessTools.Method(typeof(Projectile), "DoAOE"), null, null, "DamageCalls");
        Patch(AccessTools.Method(typeof(Aoe), "Initiate"), "BeginArea", "EndScope");
        Patch(AccessTools.Method(typeof(Aoe), "OnHit"), "BeginAreaHit", "EndAreaHit", "AreaCalls");
        // The Update and OnDisable postfixes close the pulse scopes that EndAreaHit leaves open
        // for trigger areas.
        Patch(AccessTools.Method(typeof(Aoe), "Update"), null, null, null, "EndTriggerPulse");
        Patch(AccessTools.Method(typeof(Aoe), "OnDisable"), null, null, null, "EndTriggerPulseOnDisable");
        Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"), null, null, "CraftingCalls");

        void Patch(System.Reflection.MethodBase method, string prefix = null, string finalizer = null, string transpiler = null, string postfix = null)
        {
            // Transpilers are registered with Priority.Last so they run after any other
            // transpilers on the same method.
            harmony.Patch(method: method,
                prefix: prefix == null ? null : new HarmonyMethod(self, prefix),
                postfix: postfix == null ? null : new HarmonyMethod(self, postfix),
                transpiler: transpiler == null ? null : new HarmonyMethod(self, transpiler) { priority = Priority.Last },
                finalizer: finalizer == null ? null : new HarmonyMethod(self, finalizer));
        }
    }

    private static void BeginMelee(Attack __instance, out Scope __state)
    {
        BeginAttack(__instance, Source.Melee, out __state);
    }

    private static void BeginSlam(Attack __instance, out Scope __state)
    {
        BeginAttack(__instance, Source.Slam, out __state);
    }

    /// <summary>
    /// Saves the enclosing scope in the Harmony state slot so the finalizer can restore it; nested
    /// scopes thus form a stack held on the call stack.
    /// </summary>
    private static void BeginAttack(Attack attack, Source source, out Scope previous)
    {
        previous = current;
        current = new Scope
        {
            Source = source,
            Owner = GameFields.AttackCharacter(attack),
            Weapon = GameFields.AttackWeapon(attack),
            Attack = attack
        };
    }

    private static void BeginProjectile(Projectile __instance, out Scope __state)
    {
        __state = current;
        current = new Scope
        {
            Source = Source.Projectile,
            Owner = GameFields.ProjectileOwner(__instance),
            Weapon = GameFields.ProjectileWeapon(__instance)
        };
    }

    private static void BeginArea(Aoe __instance, out Scope __state)
    {
        __state = current;
        current = AreaScope(__instance);
    }

    private static Scope AreaScope(Aoe area)
    {
        return new Scope
        {
            Source = Source.AreaEffect,
            Owner = GameFields.AoeOwner(area),
            Weapon = AreaWeapon(area),
            Area = area
        };
    }

    private static void BeginAreaHit(Aoe __instance, out Scope __state)
    {
        __state = current;
        // When Aoe.Initiate is already running for this same area, its scope is reused, so
        // EndAreaHit sees no change and leaves completion to the Initiate finalizer.
        if (current?.Area == __instance)
        {
            return;
        }

        // Trigger areas share one scope per Aoe across calls, created by AreaScope on first use;
        // other areas get a fresh scope for this hit.
        current = __instance.m_useTriggers
            ? TriggerPulses.GetValue(__instance, AreaScope)
            : AreaScope(__instance);
    }

    private static Exception EndAreaHit(Aoe __instance, Scope __state, Exception __exception)
    {
        Scope scope = current;
        current = __state;
        // Trigger scopes are not completed here; they wait for EndTriggerPulse, the disable hook
        // or FlushFrameAwards.
        if (__exception == null && scope != __state && !__instance.m_useTriggers)
        {
            Complete(scope, __state);
        }
        // Returning the exception keeps it thrown, and the failed scope's awards are never
        // completed, so they are dropped.
        return __exception;
    }

    private static Exception EndScope(Scope __state, Exception __exception)
    {
        Scope scope = current;
        current = __state;
        if (__exception == null)
        {
            Complete(scope, __state);
        }
        return __exception;
    }

    /// <summary>
    /// A nested scope hands its awards to the parent, so a projectile hit inside an attack, for
    /// example, is paid together with that attack when the outermost scope ends.
    /// </summary>
    private static void Complete(Scope scope, Scope parent)
    {
        if (parent == null)
        {
            Flush(scope);
        }
        else
        {
            parent.Awards.AddRange(scope.Awards);
            scope.Awards.Clear();
        }
    }

    private static void EndTriggerPulse(Aoe __instance)
    {
        // A pulse ends once the area's hit list is empty; an area with no pulse entry has nothing
        // pending.
        if (AreaHits(__instance).Count != 0 || !TriggerPulses.TryGetValue(__instance, out Scope pulse))
        {
            return;
        }
        TriggerPulses.Remove(__instance);
        Flush(pulse);
    }

    private static void EndTriggerPulseOnDisable(Aoe __instance)
    {
        // Disabling ends the pulse whatever the hit list holds, so queued awards are paid and not
        // lost.
        if (!TriggerPulses.TryGetValue(__instance, out Scope pulse))
        {
            return;
        }
        TriggerPulses.Remove(__instance);
        Flush(pulse);
    }

    /// <summary>
    /// Clearing FrameQueued lets the scope queue again later; it stays in TriggerPulses with its
    /// Targets, so targets already rewarded in this pulse earn nothing more until it ends.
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

    /// <summary>
    /// Stands in for HashSet.Add in DoMeleeAttack: it records the skill and marks the next Damage
    /// call eligible, while returning the result of Add so the native flow is unchanged.
    /// </summary>
    private static bool MeleeSkill(HashSet<Skills.SkillType> skills, Skills.SkillType skill)
    {
        current.MeleeEligible = true;
        current.MeleeSkill = skill;
        return skills.Add(skill);
    }

    /// <summary>
    /// Replaces native bundled skill raises with nothing; per-target awards come from Damage
    /// instead.
    /// </summary>
    private static void IgnoreAggregated(Character owner, Skills.SkillType skill, float amount) { }

    /// <summary>
    /// Replaces IDestructible.Damage at redirected call sites; target and hit line up with the
    /// interface call's receiver and argument.
    /// </summary>
    private static void Damage(IDestructible target, HitData hit)
    {
        Scope scope = current;
        if (scope == null)
        {
            target.Damage(hit);
            return;
        }

        Component component = target as Component;
        MineRock rock = target as MineRock;
        // Section is the hit area index for rocks that have hit areas, else -1; a MineRock without
        // areas thus gets -1 and fails the section check below.
        int section = rock is not null && RockAreas(rock) != null ? RockSection(rock, hit.m_hitCollider) :
            target is MineRock5 areaVein && VeinAreas.GetValue(areaVein) != null ? VeinSection(areaVein, hit.m_hitCollider) : -1;
        Character character = target as Character;
        // Unity's bool conversion makes a destroyed component false; characters must be alive and
        // have positive health.
        bool eligible = component && (character is null || !character.IsDead() && character.GetHealth() > 0f);
        if (component && (target is TreeBase || target is TreeLog || target is MineRock || target is MineRock5))
        {
            ZDO zdo = component.GetComponent<ZNetView>()?.GetZDO();
            // Trees and logs need a network object, a high enough tool tier and stored health
            // above zero, and the stored value falls back to the prefab health.
            if (target is TreeBase tree) { eligible &= zdo != null && hit.CheckToolTier(tree.m_minToolTier, true) && zdo.GetFloat(ZDOVars.s_health, tree.m_health) > 0f; }
            if (target is TreeLog log) { eligible &= zdo != null && hit.CheckToolTier(log.m_minToolTier, true) && zdo.GetFloat(ZDOVars.s_health, log.m_health) > 0f; }
            // Each rock section has its own stored health key, for example section 2 reads
            // Health2, so sections are judged separately.
            if (target is MineRock mineRock) { eligible &= zdo != null && section >= 0 && hit.CheckToolTier(mineRock.m_minToolTier, false) && zdo.GetFloat("Health" + section, mineRock.m_health) > 0f; }
            if (target is MineRock5 vein)
            {
                System.Collections.IList hitAreas = (System.Collections.IList)VeinAreas.GetValue(vein);
                eligible &= zdo != null && section >= 0 && hitAreas != null && section < hitAreas.Count && (float)VeinHealth.GetValue(hitAreas[section]) > 0f && hit.CheckToolTier(vein.m_minToolTier, false);
            }
        }
        // Melee relies on the flag MeleeSkill just set. A slam needs the target's destructible
        // type to share a bit with the attack's skill hit type. Projectiles and area effects count
        // only characters, and an area also needs a raisable concrete skill.
        bool damageSkill = scope.Source == Source.Melee ? scope.MeleeEligible :
            scope.Source == Source.Slam ? (target.GetDestructibleType() & scope.Attack.m_skillHitType) != 0 :
            target is Character && (scope.Source != Source.AreaEffect || scope.Area.m_canRaiseSkill && scope.Area.m_skill != Skills.SkillType.None && scope.Area.m_skill != Skills.SkillType.All);
        var targetKey = (component, section);
        Skills.SkillType skill = scope.MeleeSkill;
        // Cleared before anything else so the melee flag never carries over to the next target.
        scope.MeleeEligible = false;
        // Eligibility above reads health before this call, so whatever the call changes does not
        // alter this hit's verdict.
        object confirmation = RangedHitConfirmation.DamageForSkill(target, hit, scope.Owner, scope.Weapon, eligible && damageSkill);
        scope.LastTarget = targetKey;
        scope.LastConfirmation = confirmation;
        scope.LastEligible = eligible && damageSkill;
        // Area effects only record the verdict; their award is queued later, when the native
        // RaiseSkill, redirected to AreaSkill, runs.
        if (!scope.LastEligible || scope.Source == Source.AreaEffect)
        {
            return;
        }
        if (scope.Source != Source.Melee)
        {
            skill = hit.m_skill;
        }
        // Melee hits on characters earn half again: a raise amount of 1 gives 1.5, while a hit on
        // a tree gives 1.
        float amount = hit.m_skillRaiseAmount * (scope.Source == Source.Melee && target is Character ? 1.5f : 1f);

        Queue(scope, skill, amount);
    }

    /// <summary>
    /// Replaces Character.RaiseSkill in Aoe.OnHit; the owner argument is ignored, and Queue uses
    /// the scope's owner.
    /// </summary>
    private static void AreaSkill(Character owner, Skills.SkillType skill, float amount)
    {
        if (current?.LastEligible == true)
        {
            Queue(current, skill, amount);
        }
    }

    private static void Queue(Scope scope, Skills.SkillType skill, float amount)
    {
        // Skips awards with no live owner, no positive amount, the None or All skill, or a target
        // key already rewarded in this scope; Targets.Add both tests and records the key.
        if (!scope.Owner || amount <= 0f || skill == Skills.SkillType.None || skill == Skills.SkillType.All || !scope.Targets.Add(scope.LastTarget))
        {
            return;
        }
        scope.Awards.Add(new Award
        {
            Owner = scope.Owner,
            Weapon = scope.Weapon,
            Skill = skill,
            Amount = amount,
            Confirmation = scope.LastConfirmation
        });
        // Trigger areas that can hit every frame are also paid by FlushFrameAwards, so their
        // awards need not wait for the hit list to empty.
        if (scope.Area && scope.Area.m_useTriggers && scope.Area.m_hitInterval <= 0f && !scope.FrameQueued)
        {
            scope.FrameQueued = true;
            FramePulses.Add(scope);
        }
    }

    /// <summary>
    /// Pays and then clears the awards, so flushing a scope twice pays each award once.
    /// </summary>
    private static void Flush(Scope scope)
    {
        if (scope == null)
        {
            return;
        }
        foreach (Award award in scope.Awards)
        {
            RangedHitConfirmation.AwardSkill(award.Owner, award.Skill, award.Amount, award.Weapon, award.Confirmation);
        }
        scope.Awards.Clear();
    }

    private static IEnumerable<CodeInstruction> DamageCalls(IEnumerable<CodeInstruction> instructions)
    {
        return Transpilers.CallInstead(instructions,
            instruction => instruction.Calls(AccessTools.Method(typeof(IDestructible), nameof(IDestructible.Damage))),
            AccessTools.Method(typeof(PerTargetSkillXp), nameof(Damage)), 1, "Native per-target damage call moved.");
    }

    private static IEnumerable<CodeInstruction> AggregatedCalls(IEnumerable<CodeInstruction> instructions)
    {
        return Transpilers.CallInstead(instructions,
            instruction => instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.RaiseSkill))) ||
                instruction.Calls(AccessTools.Method(typeof(RangedHitConfirmation), nameof(RangedHitConfirmation.RaiseSkill))),
            AccessTools.Method(typeof(PerTargetSkillXp), nameof(IgnoreAggregated)), 1, "Native bundled skill award moved.");
    }

    private static IEnumerable<CodeInstruction> MeleeCalls(IEnumerable<CodeInstruction> instructions)
    {
        // Runs AggregatedCalls, then DamageCalls, then redirects HashSet.Add to MeleeSkill, whose
        // first parameter takes the set that was the receiver.
        return Transpilers.CallInstead(DamageCalls(AggregatedCalls(instructions)),
            instruction => instruction.Calls(AccessTools.Method(typeof(HashSet<Skills.SkillType>), nameof(HashSet<Skills.SkillType>.Add))),
            AccessTools.Method(typeof(PerTargetSkillXp), nameof(MeleeSkill)), 2, "Native melee skill eligibility moved.");
    }

    private static IEnumerable<CodeInstruction> ProjectileCalls(IEnumerable<CodeInstruction> instructions)
    {
        return DamageCalls(AggregatedCalls(instructions));
    }

    /// <summary>
    /// Edited by hand because only the first Damage call is redirected, and the second is left
    /// unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> AreaCalls(IEnumerable<CodeInstruction> instructions)
    {
        var withDamage = instructions.ToList();
        int damage = 0;
        int lifetime = 0;
        foreach (CodeInstruction instruction in withDamage)
        {
            if (instruction.Calls(AccessTools.Method(typeof(IDestructible), nameof(IDestructible.Damage))) && damage++ == 0)
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(PerTargetSkillXp), nameof(Damage));
            }
            // Each read of m_gaveSkill becomes a pop of the Aoe reference and a push of 0, so the
            // once-per-lifetime skill gate always reads false and every eligible hit can award.
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, AccessTools.Field(typeof(Aoe), "m_gaveSkill")))
            {
                instruction.opcode = OpCodes.Pop;
                instruction.operand = null;
                lifetime++;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Ldc_I4_0);
                continue;
            }
            if (instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.RaiseSkill))))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(PerTargetSkillXp), nameof(AreaSkill));
            }
            yield return instruction;
        }
        // Runs after enumeration ends, so patching fails unless the method had exactly two Damage
        // calls and one m_gaveSkill read.
        if (damage != 2 || lifetime != 1)
        {
            throw new InvalidOperationException("Native area skill gates moved.");
        }
    }

    /// <summary>
    /// The native amount is taken as the count of completed items. For example, 3 gives three
    /// raises of 1, and 2.5 loops at 0, 1 and 2, also giving three. Zero or less gives none.
    /// </summary>
    private static void CraftingSkill(Character owner, Skills.SkillType skill, float completed)
    {
        for (int i = 0; i < completed; i++)
        {
            owner.RaiseSkill(skill, 1f);
        }
    }

    private static IEnumerable<CodeInstruction> CraftingCalls(IEnumerable<CodeInstruction> instructions)
    {
        return Transpilers.CallInstead(instructions,
            instruction => instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.RaiseSkill))),
            AccessTools.Method(typeof(PerTargetSkillXp), nameof(CraftingSkill)), 1, "Native completed-craft skill award moved.");
    }
}
