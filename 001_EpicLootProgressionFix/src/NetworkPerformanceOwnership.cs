/*
 * Object ownership under Network Performance System. Only the setup its caller makes exists here;
 * without that mod it does nothing.
 */
namespace EpicLootProgressionFix;

internal static class NetworkPerformanceOwnership
{
    internal static void Initialize(IntegrationPatches harmony)
    {
        if (!PluginIds.TryGet(PluginIds.NetworkPerformance, out _)) return;
    }
}
