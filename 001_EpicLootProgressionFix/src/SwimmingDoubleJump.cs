/*
 * Gives the local player a stronger jump out of water and resets EpicLoot's double-jump combo on
 * each new entry into swim depth off the ground. PrepareLaunch boosts an upward swim launch and
 * marks the player as jumping. While that player rises, SwimmingForMovement reports them as not
 * swimming, and the mark clears once they fall or land. All static state follows the current local
 * Player and is reset when that object changes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class SwimmingDoubleJump
{
    private static readonly Func<Character, bool> InSwimDepth = AccessTools.MethodDelegate<Func<Character, bool>>(
        AccessTools.Method(typeof(Character), "InLiquidSwimDepth"));
    private static Player jumpingPlayer;
    private static Player trackedPlayer;
    private static bool swimmingEpisode;

    /// <summary>
    /// Drops the jump mark and the episode flag whenever the local Player object differs from the
    /// one last seen.
    /// </summary>
    private static void TrackLocalPlayer()
    {
        if (ReferenceEquals(trackedPlayer, Player.m_localPlayer)) return;

        trackedPlayer = Player.m_localPlayer;
        jumpingPlayer = null;
        swimmingEpisode = false;
    }

    internal static Vector3 PrepareLaunch(Character character, Vector3 velocity)
    {
        TrackLocalPlayer();
        // Only a local player who is swimming, off the ground and moving upward is boosted.
        if (character != Player.m_localPlayer || !character.IsSwimming() || character.IsOnGround() || velocity.y <= 0f) return velocity;

        float submergence = character.GetLiquidLevel() - character.transform.position.y;
        if (submergence <= 0f) return velocity;

        // v² = v₀² + 2·|g|·h.
        velocity.y = Mathf.Sqrt(velocity.y * velocity.y + 2f * Mathf.Max(0f, -Physics.gravity.y) * submergence);
        jumpingPlayer = Player.m_localPlayer;
        return velocity;
    }

    /// <summary>
    /// Ending the episode lets the next entry into swim depth reset the combo again.
    /// </summary>
    internal static void Launched(Character character)
    {
        if (character == jumpingPlayer) swimmingEpisode = false;
    }

    /// <summary>
    /// Called in place of UpdateMotion's IsSwimming check, and always returns the native result
    /// except during a rising launch.
    /// </summary>
    private static bool SwimmingForMovement(Character character)
    {
        bool nativeSwimming = character.IsSwimming();
        TrackLocalPlayer();
        if (character != trackedPlayer) return nativeSwimming;

        if (character == jumpingPlayer)
        {
            // While the launched player is still rising, movement treats them as airborne rather
            // than swimming.
            if (nativeSwimming && !character.IsOnGround() && character.GetVelocity().y > 0f) return false;

            jumpingPlayer = null;
        }

        bool extended = nativeSwimming && !character.IsOnGround() && InSwimDepth(character);
        // The combo resets only on the transition into swim depth, not on every frame spent there.
        if (extended && !swimmingEpisode) EpicLoot.MagicItemEffects.DoubleJump.MultiJumpCombo = 0;
        swimmingEpisode = extended;
        return nativeSwimming;
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) =>
        instructions.CallInstead(instruction => instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.IsSwimming))),
                                 AccessTools.Method(typeof(SwimmingDoubleJump), nameof(SwimmingForMovement)), occurrences: 1,
                                 fallback: "Valheim's swimming movement selection changed.");
}
