// Stand-in for the TameRidingOverhaul plug-in (uk.ainzworth.valheim.tameridingoverhaul): its patches on the game.
using System.Runtime.CompilerServices;
using Ainzworth.TameRidingOverhaul.Runtime;
using HarmonyLib;
using UnityEngine;

namespace Ainzworth.TameRidingOverhaul.Patches
{
    // Mounted attacks and jumps read from the keys while riding.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class PlayerUpdateMountedActionsPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Player __instance)
        {
            if (!TameRidingOverhaulPlugin.Enabled.Value || __instance != Player.m_localPlayer || MountRuntime.Local == null) return;
            if (ZInput.GetButtonDown("Attack")) MountStamina.SpendAttack(MountRuntime.Local, 10f);
            if (ZInput.GetButtonDown("SecondaryAttack")) MountStamina.SpendAttack(MountRuntime.Local, 20f);
            if (ZInput.GetButtonDown("Jump") && MountRuntime.Local.GetCharacter()) MountRuntime.Local.GetCharacter().Jump();
        }
    }

    [HarmonyPatch(typeof(Sadle), "ApplyControlls")]
    public static class SadleApplyControllsPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(Sadle __instance, ref Vector3 moveDir, ref Vector3 lookDir, ref bool run, ref bool block)
        {
            if (!TameRidingOverhaulPlugin.Enabled.Value) return;
            MountStamina.CaptureBeforeVanilla(__instance);
            MountDirectInput.ApplyBeforeVanilla(__instance, ref moveDir, ref lookDir, ref run, ref block);
            if (TameRidingOverhaulPlugin.StationaryTurnAssist.Value && moveDir.z == 0f) MountSteering.ApplyStationaryFacingLock(__instance);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Sadle __instance)
        {
            if (!TameRidingOverhaulPlugin.Enabled.Value) return;
            MountDirectInput.ApplyAfterVanilla(__instance);
            MountStamina.ApplyAfterVanilla(__instance);
            if (!__instance.HaveValidUser()) MountDirectInput.ForceStop(__instance);
        }
    }

    [HarmonyPatch(typeof(Sadle), "FixedUpdate")]
    public static class SadleFixedUpdatePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Postfix(Sadle __instance)
        {
            if (!TameRidingOverhaulPlugin.Enabled.Value) return;
            Character mount = __instance.GetCharacter();
            if (mount)
            {
                MountMovement.Update(mount);
                TrampleSystem.Update(mount);
            }
            if (!__instance.HaveValidUser() && MountRuntime.IsLocalSadle(__instance))
            {
                MountRuntime.Local = null;
                MountSteering.Clear();
            }
        }
    }
}
