/*
 * Lets the local player jump out of water: PrepareLaunch boosts an upward velocity while swimming
 * and marks the player, and the transpiler sends UpdateMotion's IsSwimming check to
 * SwimmingForMovement, which reports not swimming for that player until the rise ends.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class SwimmingDoubleJump
{
    /// <summary>
    /// PrepareLaunch sets this, and SwimmingForMovement clears it once the jump stops rising.
    /// </summary>
    private static Player jumpingPlayer;

    internal static Vector3 PrepareLaunch(Character character, Vector3 velocity)
    {
        if (character != Player.m_localPlayer || !character.IsSwimming() ||
            character.IsOnGround() || velocity.y <= 0f)
        {
            return velocity;
        }

        float swimDepth = character.GetLiquidLevel() - character.transform.position.y;
        if (swimDepth <= 0f)
        {
            return velocity;
        }

        // Adds the speed needed to climb the swim depth against gravity, v = sqrt(v² + 2gd). For
        // example, 5 upward with depth 1 and gravity 9.81 gives about 6.68.
        velocity.y = Mathf.Sqrt(velocity.y * velocity.y + 2f *
            Mathf.Max(0f, -Physics.gravity.y) * swimDepth);
        jumpingPlayer = Player.m_localPlayer;
        return velocity;
    }

    private static bool SwimmingForMovement(Character character)
    {
        bool swimming = character.IsSwimming();
        if (character != jumpingPlayer)
        {
            return swimming;
        }

        if (!swimming || character.IsOnGround() || character.GetVelocity().y <= 0f)
        {
            jumpingPlayer = null;
            return swimming;
        }

        // While the marked player is still rising and off the ground, motion treats them as not
        // swimming.
        return false;
    }

    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions) =>
        Transpilers.CallInstead(instructions,
            instruction => instruction.Calls(AccessTools.Method(typeof(Character), "IsSwimming")),
            AccessTools.Method(typeof(SwimmingDoubleJump), nameof(SwimmingForMovement)), 1,
            "Valheim's swimming movement selection changed.");
}
