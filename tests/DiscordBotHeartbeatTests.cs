/*
 * Checks that a gateway hello payload (op 10) on a connection that is up sets the heartbeat
 * interval and queues one outgoing message without dropping the connection. It also checks that a
 * heartbeat sent while the previous one is still unacknowledged then closes the connection. The
 * test uses the single DiscordGatewayClient instance and clears its queue and flags afterwards.
 */
using DiscordBot;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DiscordBotHeartbeatTests
    {
        [Fact]
        public void HelloStartsTheHeartbeatOnAFreshConnection()
        {
            _ = StartedPlugin.Plugin;
            DiscordGatewayClient gateway = DiscordGatewayClient.instance;
            try
            {
                (gateway.isConnected, gateway.heartbeatAcknowledged) = (true, false);
                gateway.HandleGatewayPayload(JObject.Parse("{\"op\":10,\"d\":{\"heartbeat_interval\":41250}}"));
                Assert.True(gateway.isConnected);
                // The 41250 milliseconds in the payload become 41.25 seconds.
                Assert.Equal((41.25f, 1), (gateway.heartbeatInterval, gateway.messageQueue.Count));
                // A later heartbeat that the gateway never acknowledged still ends the connection.
                gateway.SendHeartbeat();
                Assert.False(gateway.isConnected);
            }
            finally
            {
                while (gateway.messageQueue.Count > 0) gateway.messageQueue.Dequeue();
                (gateway.isConnected, gateway.heartbeatAcknowledged) = (false, false);
            }
        }
    }
}
