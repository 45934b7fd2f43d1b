/*
 * When DiscordBot is present, a prefix on its gateway client's HandleHello sets the private
 * heartbeatAcknowledged flag to true before the original runs, using Harmony's triple-underscore
 * field injection. Initialize throws if the method is missing or the field is absent or not a
 * bool.
 */
using BepInEx;
using HarmonyLib;

namespace EpicLootProgressionFix
{
    /// <summary>
    ///     Mark DiscordBot's gateway heartbeat as acknowledged when it handles HELLO.
    /// </summary>
    static class DiscordBotHeartbeat
    {
        internal static void Initialize(IntegrationPatches harmony)
        {
            if (!PluginIds.TryGet("RustyMods.DiscordBot", out var plugin))
                return;

            var client = plugin.Instance.GetType().Assembly.GetType("DiscordBot.DiscordGatewayClient");
            var ready = AccessTools.Method(client, "HandleHello");
            var acknowledged = AccessTools.Field(client, "heartbeatAcknowledged");

            if (ready == null || acknowledged?.FieldType != typeof(bool))
                throw new System.InvalidOperationException("DiscordBot gateway heartbeat API changed.");

            harmony.Patch(ready, prefix: new HarmonyMethod(typeof(DiscordBotHeartbeat), nameof(StartAcknowledged)));
        }

        /// <summary>
        /// The parameter name must stay ___heartbeatAcknowledged, since Harmony binds the private
        /// field by that name.
        /// </summary>
        static void StartAcknowledged(ref bool ___heartbeatAcknowledged)
        {
            ___heartbeatAcknowledged = true;
        }
    }
}
