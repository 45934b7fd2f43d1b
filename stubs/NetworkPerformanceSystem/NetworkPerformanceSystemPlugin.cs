// Stand-in for the Network Performance System plug-in: its plug-in class, its own object ownership
// handling and its damage number relay.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NetworkPerformanceSystem
{
    [BepInPlugin("MidnightsFX.NetworkPerformanceSystem", "NetworkPerformanceSystem", "0.4.2")]
    public class NetworkPerformanceSystemPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> OwnershipHandling;

        private void Awake()
        {
            OwnershipHandling = Config.Bind("Ownership", "Handle ownership", false, "Hands object ownership out on its own schedule instead of the game's release loop.");
            new Harmony("MidnightsFX.NetworkPerformanceSystem").PatchAll(typeof(NetworkPerformanceSystemPlugin).Assembly);
        }
    }
}

namespace NetworkPerformanceSystem.Runtime
{
    // With its ownership handling on, it hands object ownership out on its own schedule, so the
    // game's release loop does not run.
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
    public static class Ownership
    {
        public static bool Prefix() => !NetworkPerformanceSystemPlugin.OwnershipHandling.Value;
    }

    // Sends each damage number itself, and only when it is near, instead of always.
    [HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText),
        new[] { typeof(DamageText.TextType), typeof(Vector3), typeof(string), typeof(bool) })]
    public static class DamageNumbers
    {
        public static float RelayDistanceSq() => 40f * 40f;

        public static bool Prefix(DamageText __instance, DamageText.TextType type, Vector3 pos, string text, bool player)
        {
            OnShowText(__instance, type, pos, text, player);
            return false;
        }

        public static void OnShowText(DamageText instance, DamageText.TextType type, Vector3 pos, string text, bool player)
        {
            ZPackage pkg = new ZPackage();
            pkg.Write((int)type);
            pkg.Write(pos);
            pkg.Write(text);
            pkg.Write(player);
            // Numbers farther than the relay distance from this machine's reference point are
            // not sent at all.
            if (ZNet.instance != null && (ZNet.instance.GetReferencePosition() - pos).sqrMagnitude > RelayDistanceSq())
                return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_DamageText", pkg);
        }
    }
}
