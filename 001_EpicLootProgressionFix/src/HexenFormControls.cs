/*
 * Hexen's controls are patched only after Initialize finds EpicLoot's nested flight-control patch;
 * otherwise setup throws. SetControls gets three patches: a high-priority prefix that may clear
 * jump, a low-priority prefix that restores it, and a postfix that lands the form on water.
 * Prefixes of normal priority run between the two and see jump as false. The static jumpHeldBack
 * passes state between these two prefixes within one call. Other patches keep the animator state,
 * keep hand items shown and activate the guardian power at once.
 */
using System;
using System.Reflection;
using EpicLoot.Transformation;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

// Controls for Hexen: body animation, hand items, jumping, guardian power and
// landing on water.
internal static class HexenFormControls
{
    private static readonly AccessTools.FieldRef<Character, Animator> BodyAnimator =
        AccessTools.FieldRefAccess<Character, Animator>("m_animator");

    private static readonly AccessTools.FieldRef<Character, ZSyncAnimation> BodyAnimation =
        AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");

    private static readonly AccessTools.FieldRef<Player, string> ActionAnimation =
        AccessTools.FieldRefAccess<Player, string>("m_actionAnimation");

    /// <summary>
    /// Delegate to the form's non-public CanTakeOff getter.
    /// </summary>
    private static readonly Func<HexenForm, bool> CanTakeOff = AccessTools.MethodDelegate<Func<HexenForm, bool>>(
        AccessTools.PropertyGetter(typeof(HexenForm), "CanTakeOff"));

    private static bool jumpHeldBack;
    /// <summary>
    /// Frame in which the player was last seen attached or on a doodad while jumping in form; -1
    /// matches no frame.
    /// </summary>
    private static int leavingFrame = -1;

    internal static void Initialize(IntegrationPatches harmony)
    {
        Type patches = typeof(HexenFormControls);
        if (AccessTools.Inner(typeof(HexenForm), "Player_SetControls_Patch") == null)
        {
            throw new InvalidOperationException("EpicLoot's Hexen flight control moved.");
        }

        MethodInfo setControls = AccessTools.Method(typeof(Player), nameof(Player.SetControls));

        harmony.Patch(AccessTools.Method(typeof(HexenForm), "Apply"),
            prefix: new HarmonyMethod(patches, nameof(KeepBodyAnimation)));

        harmony.Patch(AccessTools.Method(typeof(Humanoid), "HideHandItems"),
            prefix: new HarmonyMethod(patches, nameof(KeepStaffInHand)));

        harmony.Patch(setControls,
            prefix: new HarmonyMethod(patches, nameof(HoldJumpBack)) { priority = Priority.High });
        harmony.Patch(setControls,
            prefix: new HarmonyMethod(patches, nameof(RestoreJump)) { priority = Priority.Low });
        harmony.Patch(setControls,
            postfix: new HarmonyMethod(patches, nameof(LandOnWaterWithoutEitr)));

        // Starting the guardian power in Hexen form activates it at once.
        harmony.Patch(AccessTools.Method(typeof(Player), "StartGuardianPower"),
            postfix: new HarmonyMethod(patches, nameof(UsePowerAtOnce)));
    }

    // The animator keeps its state while disabled, and once the form is off
    // the action animation it left behind is cleared.
    private static void KeepBodyAnimation(HexenForm __instance, Player ____player)
    {
        // Set on every Apply, before the original runs.
        BodyAnimator(____player).keepAnimatorStateOnDisable = true;

        // Nothing to clear while the form is active or when no action animation is left.
        if (__instance.Active || ActionAnimation(____player) is not { } action)
        {
            return;
        }

        BodyAnimation(____player).SetBool(action, false);
        ActionAnimation(____player) = null;
    }

    // Hand items stay shown in Hexen form while flying, and the right hand
    // stays on the ground too.
    private static bool KeepStaffInHand(Humanoid __instance, bool onlyRightHand, ref bool __result)
    {
        if (!ReferenceEquals(__instance, Player.m_localPlayer)
            || !HexenForm.TryGet(__instance, out HexenForm form)
            || !form.Active)
        {
            // Other characters, or an inactive form, hide items as usual.
            return true;
        }

        // On the ground, a full hide runs normally; a right-hand-only hide is always skipped, and
        // every hide is skipped while flying.
        if (!onlyRightHand && !form.Flying)
        {
            return true;
        }

        // Skips the original and reports that nothing was hidden.
        __result = false;
        return false;
    }

    private static void HoldJumpBack(Player __instance, ref bool jump)
    {
        // Cleared first so a stale value from an earlier call cannot reach RestoreJump.
        jumpHeldBack = false;
        if (!jump || !HexenForm.TryGet(__instance, out HexenForm form) || !form.Active)
        {
            return;
        }

        if (__instance.IsAttached() || __instance.GetDoodadController() != null)
        {
            // A jump in the same frame as leaving a seat or doodad is held back.
            leavingFrame = Time.frameCount;
        }

        // A jump is also held back on the ground, out of water and not flying, when the form
        // cannot take off.
        jumpHeldBack = leavingFrame == Time.frameCount
            || !form.Flying && __instance.IsOnGround() && !__instance.IsSwimming() && !CanTakeOff(form);

        if (jumpHeldBack)
        {
            jump = false;
        }
    }

    private static void RestoreJump(ref bool jump)
    {
        if (!jumpHeldBack)
        {
            return;
        }

        // The jump goes back to the game once the middle-priority prefixes have run.
        jump = true;
        jumpHeldBack = false;
    }

    private static void UsePowerAtOnce(Player __instance, bool __result)
    {
        // Only when the game accepted the start of the power.
        if (__result && HexenForm.TryGet(__instance, out HexenForm form) && form.Active)
        {
            __instance.ActivateGuardianPower();
        }
    }

    // Flying over water without Eitr, Hexen lands.
    private static void LandOnWaterWithoutEitr(Player __instance)
    {
        if (HexenForm.TryGet(__instance, out HexenForm form)
            && form.Flying
            && __instance.IsSwimming()
            && __instance.GetEitr() <= 0f)
        {
            __instance.Land();
        }
    }
}
