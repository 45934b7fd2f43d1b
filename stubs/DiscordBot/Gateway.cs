// Stand-in for the DiscordBot plug-in: its gateway client, which listens on a web socket, answers
// HELLO with heartbeats, relays channel messages into game chat and sends its queued messages one
// at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace DiscordBot
{
    public class Message
    {
        public string content;
        public string channel_id;
        public Author author;

        public class Author
        {
            public string username;
        }
    }

    public class GatewayQueue
    {
        private readonly LinkedList<object> messages = new();

        public int Count => messages.Count;

        public void Enqueue(object message, bool priority)
        {
            if (priority) messages.AddFirst(message);
            else messages.AddLast(message);
        }

        public object Dequeue()
        {
            object message = messages.First.Value;
            messages.RemoveFirst();
            return message;
        }
    }

    public class DiscordGatewayClient : MonoBehaviour
    {
        public static DiscordGatewayClient instance;

        public ClientWebSocket websocket;
        public bool isConnected;
        public bool shouldReconnect = true;
        public bool heartbeatAcknowledged;
        public float heartbeatInterval;
        public readonly GatewayQueue messageQueue = new();
        private bool sending;

        public void Awake() => instance = this;

        // Connects to the gateway at the given address and starts listening.
        public void Connect(Uri gateway)
        {
            websocket = new ClientWebSocket();
            websocket.ConnectAsync(gateway, CancellationToken.None).Wait();
            StartCoroutine(ListenForMessages(websocket, CancellationToken.None));
        }

        public void Update()
        {
            if (sending || messageQueue.Count == 0 || websocket == null) return;
            StartCoroutine(Send(messageQueue.Dequeue()));
        }

        private IEnumerator Send(object message)
        {
            sending = true;
            IEnumerator send = SendGatewayMessage(message);
            while (send.MoveNext()) yield return send.Current;
            sending = false;
        }

        public IEnumerator SendGatewayMessage(object message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message));
            Task send = websocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            while (!send.IsCompleted) yield return null;
        }

        public IEnumerator ListenForMessages(ClientWebSocket socket, CancellationToken token)
        {
            byte[] buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                Task<WebSocketReceiveResult> receive = socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                while (!receive.IsCompleted) yield return null;
                if (receive.IsFaulted || receive.Result.MessageType == WebSocketMessageType.Close)
                {
                    DisconnectWebSocket();
                    yield break;
                }
                string text = Encoding.UTF8.GetString(buffer, 0, receive.Result.Count);
                JObject payload;
                try
                {
                    payload = JObject.Parse(text);
                }
                catch (JsonException exception)
                {
                    Debug.LogError("DiscordBot could not read a gateway message: " + exception.Message);
                    continue;
                }
                HandleGatewayPayload(payload);
            }
        }

        public void HandleGatewayPayload(JObject payload)
        {
            switch ((int?)payload["op"])
            {
                case 0:
                    HandleDispatchEvent((string)payload["t"], payload["d"] as JObject);
                    break;
                case 10:
                    HandleHello(payload["d"] as JObject);
                    break;
                case 11:
                    heartbeatAcknowledged = true;
                    break;
            }
        }

        public void HandleHello(JObject data)
        {
            // The gateway gives heartbeat_interval in milliseconds, so it is kept in seconds, for
            // example 41250 becomes 41.25. Nothing here schedules further heartbeats on that
            // interval, although a Discord gateway client has to keep sending one each interval.
            heartbeatInterval = (float?)data?["heartbeat_interval"] / 1000f ?? 41.25f;
            SendHeartbeat();
        }

        // A heartbeat that the gateway never acknowledged means the connection is dead.
        public void SendHeartbeat()
        {
            if (!heartbeatAcknowledged)
            {
                DisconnectWebSocket();
                return;
            }
            heartbeatAcknowledged = false;
            messageQueue.Enqueue(new { op = 1, d = (int?)null }, true);
        }

        public void HandleDispatchEvent(string eventType, JObject data)
        {
            switch (eventType)
            {
                case "READY":
                case "RESUMED":
                    isConnected = true;
                    break;
                case "MESSAGE_CREATE":
                    HandleMessageCreate(data);
                    break;
            }
        }

        public void HandleMessageCreate(JObject data)
        {
            Message message = JsonConvert.DeserializeObject<Message>(data.ToString());
            if (message?.author != null && !string.IsNullOrEmpty(message.content)) HandleChatMessage(message);
        }

        public static void HandleChatMessage(Message message)
        {
            Discord.instance.BroadcastMessage(message.author.username, RemoveMentions(message.content), true);
        }

        public static string RemoveMentions(string content) => Regex.Replace(content, "<@!?[0-9]+>", "").Trim();

        public void DisconnectWebSocket()
        {
            isConnected = false;
            websocket?.Abort();
            websocket = null;
        }
    }
}
