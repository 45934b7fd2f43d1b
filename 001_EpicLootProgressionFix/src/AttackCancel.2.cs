/*
 * Lets the local player cancel an attack by starting to block, then pulls every client's animator
 * out of the attack pose. Hooks mark attacks whose hit trigger ran and catch the frame blocking
 * begins in SetControls. They cancel the attack and set AttackAllowedAt, which the StartAttack
 * prefix enforces, then broadcast an RPC that each Player registers in Awake. The wait is the
 * estimated rest of the animation for a landed attack, or WindupWait otherwise. Receivers reset
 * the attack's triggers and cross-fade the base and upper body layers toward idle.
 */
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Runtime.CompilerServices;
using System.Reflection.Emit;
using System;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace EpicLootProgressionFix;

/// <summary>Cancels the local player's attack when blocking starts and blends every client out of the attack animation.</summary>
internal static class AttackCancel
{
	private const float BlendSeconds = 0.1f;

	// Wait before the next attack when the attack is canceled before its hit point.
	private const float WindupWait = 0.2f;

	private static readonly string Rpc = "valheim.epiclootprogressionfix.attack-cancel";

	private static readonly int AttackTag = ZSyncAnimation.GetHash("attack");

	private static readonly int Movement = Animator.StringToHash("Base Layer.Movement");

	private static readonly int UpperBodyIdle = Animator.StringToHash("upperbody.None");

	private static readonly AccessTools.FieldRef<Character, Animator> CharacterAnimator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");

	private static readonly AccessTools.FieldRef<Character, bool> SecondaryAttackHold = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttackHold");

	private static readonly AccessTools.FieldRef<Humanoid, Attack> PreviousAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");

	private static readonly AccessTools.FieldRef<Player, float> QueuedAttack = AccessTools.FieldRefAccess<Player, float>("m_queuedAttackTimer");

	private static readonly AccessTools.FieldRef<Player, float> QueuedSecondAttack = AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");

	private static readonly AccessTools.FieldRef<Attack, float> AttackTime = AccessTools.FieldRefAccess<Attack, float>("m_time");

	/// <summary>Attacks whose hit trigger already ran.</summary>
	private static readonly ConditionalWeakTable<Attack, object> Landed = new();

	private static readonly object LandedMarker = new();

	/// <summary>
	/// Time.time before which the local player's StartAttack is refused; only Cancel sets it.
	/// </summary>
	internal static float AttackAllowedAt;

	[HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
	private static class Hit
	{
		private static void Postfix(Attack __instance, bool __runOriginal)
		{
			// If __runOriginal is false, the trigger was skipped and no hit happened. The
			// TryGetValue check keeps Add from throwing when the same attack triggers twice.
			if (__runOriginal && !Landed.TryGetValue(__instance, out _)) Landed.Add(__instance, LandedMarker);
		}
	}

	/// <summary>
	/// Set after a cancel so that held attack buttons cannot restart an attack; cleared once
	/// neither hold is down.
	/// </summary>
	private static bool holdIgnored;

	[HarmonyPatch(typeof(Player), nameof(Player.Awake))]
	private static class Register
	{
		private static void Postfix(Player __instance)
		{
			__instance.GetComponent<ZNetView>()?.Register<string>(Rpc, (_, animation) =>
			{
				Interrupt(__instance, animation);
			});
		}
	}

	[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
	private static class Controls
	{
		/// <summary>
		/// __state records whether the player was already blocking before SetControls, so Postfix
		/// acts only on the frame blocking begins.
		/// </summary>
		private static void Prefix(Player __instance, out bool __state) =>
			__state = GameFields.Blocking(__instance);

		// Starting to block cancels the attack; attack holds stay ignored until released.
		private static void Postfix(Player __instance, bool __state)
		{
			if (__instance != Player.m_localPlayer) return;
			if (!__state && GameFields.Blocking(__instance) && CanCancel(__instance))
			{
				Cancel(__instance);
				holdIgnored = true;
			}

			if (!holdIgnored) return;
			if (!GameFields.AttackHold(__instance) && !SecondaryAttackHold(__instance)) holdIgnored = false;
			GameFields.AttackHold(__instance) = false;
			SecondaryAttackHold(__instance) = false;
		}
	}

	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
	private static class Waiting
	{
		private static bool Prefix(Humanoid __instance, ref bool __result)
		{
			// Remote humanoids and an expired wait run the original; otherwise the attack is
			// refused with a false result.
			if (__instance != Player.m_localPlayer || Time.time >= AttackAllowedAt) return true;
			__result = false;
			return false;
		}
	}

	private static bool CanCancel(Player player) =>
		GameFields.CurrentAttack(player) != null && player.InAttack() && !player.IsDead() && !player.InDodge() && !player.InPlaceMode() &&
		!player.IsEncumbered() && !player.InMinorAction() && !player.IsStaggering();

	private static void Cancel(Player player)
	{
		var attack = GameFields.CurrentAttack(player);
		attack.Stop();
		QueuedBowCancellation.Abandon(attack);
		PreviousAttack(player) = null;
		GameFields.CurrentAttack(player) = null;
		QueuedAttack(player) = 0f;
		QueuedSecondAttack(player) = 0f;
		// A landed attack waits out its estimated remaining animation, never less than WindupWait
		// because Remaining starts there. An attack canceled before its hit waits WindupWait.
		AttackAllowedAt = Time.time + (Landed.TryGetValue(attack, out _)
			? Remaining(CharacterAnimator(player), AttackTime(attack))
			: WindupWait);
		player.GetComponent<ZNetView>().InvokeRPC(ZNetView.Everybody, Rpc, attack.m_attackAnimation);
	}

	/// <summary>Estimates the time left in an attack from its elapsed time and animation progress.</summary>
	private static float Remaining(Animator animator, float elapsed)
	{
		var remaining = WindupWait;
		for (var layer = 0; layer < animator.layerCount; layer++)
		{
			var state = State(animator, layer);
			var point = Mathf.Clamp01(state.normalizedTime);
			// Time left is extrapolated from progress: with 0.6 s elapsed at normalized time 0.4,
			// (1 - 0.4) * 0.6 / 0.4 = 0.9 s. Only attack-tagged layers with progress above zero
			// count, and the largest estimate wins.
			if (state.tagHash == AttackTag && point > 0f) remaining = Mathf.Max(remaining, (1f - point) * elapsed / point);
		}

		return remaining;
	}

	private static AnimatorStateInfo State(Animator animator, int layer)
	{
		if (!animator.IsInTransition(layer)) return animator.GetCurrentAnimatorStateInfo(layer);
		return animator.GetNextAnimatorStateInfo(layer);
	}

	private static void Interrupt(Player player, string animation)
	{
		var animator = CharacterAnimator(player);
		if (!animator) return;
		// Resetting every trigger whose name starts with the attack's animation name keeps a
		// pending attack trigger from firing after the blend.
		if (!string.IsNullOrEmpty(animation))
			foreach (var parameter in animator.parameters.Where(parameter => parameter.type == AnimatorControllerParameterType.Trigger && parameter.name.StartsWith(animation)))
				animator.ResetTrigger(parameter.nameHash);
		Blend(animator, 0, Movement);
		var upperBody = animator.GetLayerIndex("upperbody");
		if (upperBody > 0) Blend(animator, upperBody, UpperBodyIdle);
	}

	private static void Blend(Animator animator, int layer, int state)
	{
		// Only a layer still in an attack-tagged state is blended, and only toward a state the
		// controller has, so other animations are left alone.
		if (State(animator, layer).tagHash == AttackTag && animator.HasState(layer, state))
			animator.CrossFadeInFixedTime(state, BlendSeconds, layer);
	}
}
