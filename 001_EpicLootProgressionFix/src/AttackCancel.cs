/*
 * A press of block (a change from not blocking to blocking during SetControls) by the local player
 * cancels an eligible attack. It stops the attack, marks it abandoned so its trigger and
 * EpicLoot's multishot are skipped, clears queued attacks and refuses new attacks until a computed
 * time. An RPC carrying the animation name lets every client reset matching triggers and
 * cross-fade attack layers back to idle. Until both attack buttons are released, attack holds are
 * cleared every frame so the held button doesn't restart an attack.
 */
using HarmonyLib;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace EpicLootProgressionFix;

// Pressing block during a non-magic attack cancels it locally, delays the next attack and tells the
// other clients to fade that player's attack animation out.
internal static class AttackCancel
{
    private static readonly string Rpc = "valheim.epiclootprogressionfix.attack-cancel";
    /// <summary>
    /// Hash of the attack tag, compared with the current state's tag to tell whether a layer is in
    /// an attack.
    /// </summary>
    private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");
    private static readonly int Movement = Animator.StringToHash("Base Layer.Movement");
    private static readonly int UpperBodyIdle = Animator.StringToHash("upperbody.None");
    private const float BlendSeconds = 0.1f;
    private const float WindupWait = 0.2f;
    private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator =
        AccessTools.FieldRefAccess<Character, Animator>("m_animator");
    private static readonly AccessTools.FieldRef<Character, bool> SecondaryAttackHold =
        AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");
    private static readonly AccessTools.FieldRef<Humanoid, Attack> PreviousAttack =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");
    private static readonly AccessTools.FieldRef<Player, float> QueuedAttack =
        AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");
    private static readonly AccessTools.FieldRef<Player, float> QueuedSecondAttack =
        AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
    private static readonly AccessTools.FieldRef<Attack, float> AttackTime =
        AccessTools.FieldRefAccess<Attack, float>("m_time");
    /// <summary>
    /// Before this time, StartAttack for the local player returns false without running.
    /// </summary>
    internal static float AttackAllowedAt;
    // Attacks that reached their trigger, and attacks cancelled before it.
    private static readonly ConditionalWeakTable<Attack, object> Landed = new();
    private static readonly ConditionalWeakTable<Attack, object> Abandoned = new();
    /// <summary>
    /// Shared value stored in both tables; they are only used as sets.
    /// </summary>
    private static readonly object Marker = new();
    private static bool holdIgnored;

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class AbandonedHit
    {
        /// <summary>
        /// Priority.First lets this run before other prefixes, and returning false skips the
        /// trigger for an abandoned attack.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __instance) => !Abandoned.TryGetValue(__instance, out _);
    }

    [HarmonyPatch(typeof(EpicLoot.MagicItemEffects.MultiShot), "Attack_OnAttackTrigger_Prefix")]
    private static class AbandonedVolley
    {
        // EpicLoot's multishot must not fire for a cancelled attack.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __0) => !Abandoned.TryGetValue(__0, out _);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class Hit
    {
        private static void Postfix(Attack __instance, bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped the trigger, so an abandoned attack is
            // never recorded as landed.
            if (__runOriginal && !Landed.TryGetValue(__instance, out _)) Landed.Add(__instance, Marker);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    private static class Register
    {
        private static void Postfix(Player __instance)
        {
            // Registered on every player's view, so an interrupt for any player can reach any
            // client.
            __instance.GetComponent<ZNetView>()?.Register<string>(Rpc, (_, animation) => Interrupt(__instance, animation));
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    private static class Controls
    {
        /// <summary>
        /// The blocking state before the update is kept, so the postfix reacts only to the press,
        /// not to holding block.
        /// </summary>
        private static void Prefix(Player __instance, out bool __state)
        {
            __state = GameFields.Blocking(__instance);
        }

        private static void Postfix(Player __instance, bool __state)
        {
            if (__instance != Player.m_localPlayer) return;
            if (!__state && GameFields.Blocking(__instance) && CanCancel(__instance))
            {
                Cancel(__instance);
                holdIgnored = true;
            }

            // After a cancel, ignore attack holds until both attack buttons are released.
            if (!holdIgnored) return;
            if (!GameFields.AttackHold(__instance) && !SecondaryAttackHold(__instance))
                holdIgnored = false;
            // Holds are cleared even on the frame the release is detected.
            GameFields.AttackHold(__instance) = SecondaryAttackHold(__instance) = false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Waiting
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (__instance != Player.m_localPlayer || Time.time >= AttackAllowedAt) return true;
            __result = false;
            return false;
        }
    }

    private static bool CanCancel(Player player)
    {
        var attack = GameFields.CurrentAttack(player);
        // Magic attacks and players who are dead, dodging, building, encumbered, in a minor action
        // or staggering cannot cancel.
        return attack is not null && !IsSpell(attack) && player.InAttack() && !player.IsDead() && !player.InDodge() &&
            !player.InPlaceMode() && !player.IsEncumbered() && !player.InMinorAction() &&
            !player.IsStaggering();
    }

    private static bool IsSpell(Attack attack)
    {
        var skill = attack.GetWeapon()?.m_shared.m_skillType;
        // A weapon-less attack has a null skill and counts as not a spell.
        return skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic;
    }

    private static void Cancel(Player player)
    {
        var attack = GameFields.CurrentAttack(player);
        attack.Stop();
        if (!Abandoned.TryGetValue(attack, out _)) Abandoned.Add(attack, Marker);
        QueuedBowCancellation.Abandon(attack);
        // Clearing the previous attack and both queue timers stops a combo follow-up or a queued
        // attack from starting after the cancel.
        PreviousAttack(player) = null;
        GameFields.CurrentAttack(player) = null;
        QueuedAttack(player) = QueuedSecondAttack(player) = 0f;
        // After a hit, wait out the rest of the attack animation; otherwise only the wind-up delay.
        AttackAllowedAt = Time.time + (Landed.TryGetValue(attack, out _)
            ? Remaining(CharacterAnimator(player), AttackTime(attack)) : WindupWait);
        // Sends only the animation name; receivers act on their own copy of this player's
        // animator.
        player.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, Rpc, attack.m_attackAnimation);
    }

    /// <summary>
    /// Elapsed seconds divided by normalized progress estimates the clip length, and the unplayed
    /// fraction of it is the wait. Example: 0.9 s at 0.6 progress gives 1.5 s, so 0.6 s remain. The
    /// wait never drops below WindupWait, and layers at progress 0 are skipped to avoid dividing by
    /// zero.
    /// </summary>
    private static float Remaining(Animator animator, float elapsed)
    {
        var required = WindupWait;
        for (var layer = 0; layer < animator.layerCount; layer++)
        {
            var state = State(animator, layer);
            var progress = Mathf.Clamp01(state.normalizedTime);
            if (state.tagHash == AttackTag && progress > 0f)
                required = Mathf.Max(required, (1f - progress) * elapsed / progress);
        }

        return required;
    }

    /// <summary>
    /// While a layer is transitioning, the target state is the one reported.
    /// </summary>
    private static AnimatorStateInfo State(Animator animator, int layer) =>
        animator.IsInTransition(layer) ? animator.GetNextAnimatorStateInfo(layer) : animator.GetCurrentAnimatorStateInfo(layer);

    private static void Interrupt(Player player, string animation)
    {
        var animator = CharacterAnimator(player);
        if (!animator) return;
        if (!string.IsNullOrEmpty(animation))
        {
            // Resetting every trigger whose name starts with the animation name stops a pending
            // combo step from firing.
            foreach (var trigger in animator.parameters.Where(parameter =>
                         parameter.type == AnimatorControllerParameterType.Trigger && parameter.name.StartsWith(animation)))
            {
                animator.ResetTrigger(trigger.nameHash);
            }
        }

        // Only fade layers still in an attack state, and only to states that exist.
        Blend(animator, 0, Movement);
        // GetLayerIndex gives -1 when the layer is missing, and the check also excludes the base
        // layer already handled.
        var upperBody = animator.GetLayerIndex("upperbody");
        if (upperBody > 0) Blend(animator, upperBody, UpperBodyIdle);
    }

    private static void Blend(Animator animator, int layer, int state)
    {
        if (State(animator, layer).tagHash == AttackTag && animator.HasState(layer, state))
            animator.CrossFadeInFixedTime(state, BlendSeconds, layer);
    }
}
