/*
 * Replaces the camera's maximum zoom distance with configured values: a scaled land limit, or a
 * fixed ship distance. The transpiler swaps both loads of the land and boat limits in UpdateCamera
 * for MaximumDistance. It also inserts a ClampMaximumDistance call before the IsDead check, so the
 * current distance is pulled back within the limit after zoom input.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

[HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera))]
internal static class BoatCamera
{
    private static readonly AccessTools.FieldRef<GameCamera, float> Distance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var landLimit = AccessTools.Field(typeof(GameCamera), nameof(GameCamera.m_maxDistance));
        var boatLimit = AccessTools.Field(typeof(GameCamera), nameof(GameCamera.m_maxDistanceBoat));
        var code = Transpilers.CallInstead(instructions, x => x.LoadsField(landLimit) || x.LoadsField(boatLimit), AccessTools.Method(typeof(BoatCamera), nameof(MaximumDistance)), 2, "Valheim's camera zoom limits changed.");
        // Stepping back one puts the clamp before the instruction that feeds IsDead; if there is
        // no IsDead call the index is -2 and the method throws.
        var death = code.FindIndex(instruction => instruction.Calls(AccessTools.Method(typeof(Character), nameof(Character.IsDead)))) - 1;
        if (death < 0)
        {
            throw new System.InvalidOperationException("Valheim's camera update after zoom input changed.");
        }

        var push = new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[death]);
        code.InsertRange(death, new[] { push, new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(BoatCamera), nameof(ClampMaximumDistance))) });
        return code;
    }

    private static void ClampMaximumDistance(GameCamera camera)
    {
        Distance(camera) = Mathf.Min(Distance(camera), MaximumDistance(camera));
    }

    private static float MaximumDistance(GameCamera camera)
    {
        // Being on a local ship or controlling one selects the ship distance; otherwise the land
        // limit is scaled, e.g. 6 times 1.5 gives 9.
        if (!Ship.GetLocalShip() && !Player.m_localPlayer.GetControlledShip())
        {
            return camera.m_maxDistance * Plugin.LandZoomMultiplier.Value;
        }

        return Plugin.ShipZoomDistance.Value;
    }
}
