using HarmonyLib;

namespace EpicLootProgressionFix;

// Stock smooth loading may lower a client's effective simulation distance and delay Update-only creature loot.
// Always use the configured level, even when the client requests a lower distance.
internal static class FullLoading
{
    internal static SimulationDistance Required =>
        SimulationDistance.GetSimulationDistance(Plugin.FullLoadingLevel.Value);

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.GetDesiredSimulationDistance))]
    private static class Desired
    {
        private static bool Prefix(ref SimulationDistance __result)
        {
            __result = Required;
            return false;
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.ApplySimulationDistance))]
    private static class Applied
    {
        private static void Prefix(ref SimulationDistance simulationDistance) => simulationDistance = Required;
    }

    // Apply the configured value once the network instance has started.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
    private static class Started
    {
        private static void Postfix(ZNet __instance) => __instance.ApplySimulationDistance(Required);
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_RequestValidSimulationDistance))]
    private static class Requested
    {
        private static void Prefix(ZNet __instance, ref ZPackage pkg)
        {
            if (!__instance.IsServer())
                return;
            pkg = new ZPackage();
            Required.Serialize(ref pkg);
            pkg.SetPos(0);
        }
    }
}
