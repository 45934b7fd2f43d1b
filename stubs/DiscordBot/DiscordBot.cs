// Stand-in for the DiscordBot plug-in: the plug-in, its webhook sender (Discord keeps what it would
// post in Sent, since no Discord server can be reached), the in-game chat relay, the screenshot HUD
// toggle and the death notices with their jokes.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DiscordBot
{
    [BepInPlugin("RustyMods.DiscordBot", "DiscordBot", "1.4.11")]
    public class DiscordBotPlugin : BaseUnityPlugin
    {
        public class Dir
        {
            public string Path;

            public Dir(string path) => Path = path;
        }

        public static Dir directory = new(System.IO.Path.Combine(Paths.ConfigPath, "DiscordBot"));
        private static ConfigEntry<string> botToken;

        public static string BOT_TOKEN => botToken.Value;

        public void Awake()
        {
            botToken = Config.Bind("Bot", "Token", "", "The bot's token.");
            gameObject.AddComponent<Discord>();
            gameObject.AddComponent<DiscordGatewayClient>();
            new Harmony("RustyMods.DiscordBot").PatchAll(typeof(DiscordBotPlugin).Assembly);
        }
    }

    public enum Webhook
    {
        Chat,
        Notifications,
        DeathFeed
    }

    public enum WebhookRoute
    {
        Default
    }

    public class WebhookField
    {
        public string name;
        public string value;
    }

    public class WebhookEmbed
    {
        public string title;
        public string description;
        public List<WebhookField> fields = new();
    }

    public class WebhookData
    {
        public string username;
        public string content;
        public List<WebhookEmbed> embeds;
        public List<string> files;
    }

    public class Discord : MonoBehaviour
    {
        public static Discord instance;

        // What was posted, in order, per webhook.
        public readonly List<(Webhook webhook, WebhookData data)> Sent = new();

        public string username = "Valheim";
        public string greeting = "Server is online.";

        public void Awake() => instance = this;

        public void Start()
        {
            SendMessage(Webhook.Notifications, username, greeting + " type `!help` to find list of available commands", null, WebhookRoute.Default);
        }

        public void SendMessage(Webhook webhook, string username, string message, List<string> files, WebhookRoute route) =>
            DispatchWebhook(webhook, route, new WebhookData { username = username, content = message, files = files });

        public void SendEmbedMessage(Webhook webhook, string username, string title, string author, string description, WebhookRoute route) =>
            DispatchWebhook(webhook, route, new WebhookData
            {
                username = author,
                embeds = new List<WebhookEmbed> { new() { title = title, description = description, fields = { new WebhookField { name = username, value = description } } } }
            });

        public void SendImageMessage(Webhook webhook, string username, string content, string imagePath, WebhookRoute route) =>
            DispatchWebhook(webhook, route, new WebhookData { username = username, content = content, files = new List<string> { imagePath } });

        public void SendGifMessage(Webhook webhook, string username, string content, string gifPath, WebhookRoute route) =>
            DispatchWebhook(webhook, route, new WebhookData { username = username, content = content, files = new List<string> { gifPath } });

        public void DispatchWebhook(Webhook webhook, WebhookRoute route, WebhookData data) => Sent.Add((webhook, data));

        // Sends a Discord message to every player's chat.
        public void Internal_BroadcastMessage(string userName, string message, bool showDiscord)
        {
            ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_DiscordChatMessage", userName, message);
            DisplayChatMessage(userName, message, showDiscord);
        }

        public void BroadcastMessage(string userName, string message, bool showDiscord) => Internal_BroadcastMessage(userName, message, showDiscord);

        public void DisplayChatMessage(string userName, string message, bool showDiscord)
        {
            if (Chat.instance == null) return;
            Chat.instance.AddString((showDiscord ? "<color=#5865F2>[Discord]</color> " : "") + userName + ": " + Localization.instance.Localize(message));
        }
    }

    public static class ChatAI
    {
        public static void BroadcastMessage(string userName, string message) => Discord.instance.Internal_BroadcastMessage(userName, message, false);

        public static void DisplayChatMessage(string userName, string message) => Discord.instance.DisplayChatMessage(userName, message, false);
    }

    public static class Screenshot
    {
        public static void HideHud() => Hud.instance.m_rootObject.SetActive(false);

        public static void ShowHud() => Hud.instance.m_rootObject.SetActive(true);
    }

    public static class DeathQuips
    {
        public static string GenerateDeathQuip(string playerName, string creatureName, int level)
        {
            string stars = level > 1 ? " " + new string('★', level - 1) : "";
            return playerName + " was slain by " + creatureName + stars + ".";
        }

        public static string GenerateEnvironmentalQuip(string playerName, HitData.HitType hitType) => hitType switch
        {
            HitData.HitType.Burning => playerName + " burned to a crisp.",
            HitData.HitType.Poisoned => playerName + " succumbed to poison.",
            HitData.HitType.Drowning => playerName + " forgot to breathe.",
            _ => playerName + " died."
        };
    }
}

namespace DiscordBot.Notices
{
    public static class OnDeath
    {
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        public static class Player_OnDeath_Patch
        {
            public static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Discord.instance == null) return;
                HitData hit = __instance.m_lastHit;
                string quip = hit?.GetAttacker() is Character killer && killer != __instance
                    ? DeathQuips.GenerateDeathQuip(__instance.GetPlayerName(), killer.m_name, killer.GetLevel())
                    : DeathQuips.GenerateEnvironmentalQuip(__instance.GetPlayerName(), hit?.m_hitType ?? HitData.HitType.Undefined);
                Discord.instance.SendEmbedMessage(Webhook.DeathFeed, "", quip, __instance.GetPlayerName(), "", WebhookRoute.Default);
            }
        }
    }
}
