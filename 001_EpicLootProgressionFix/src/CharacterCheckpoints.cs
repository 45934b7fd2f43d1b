/*
 * Keeps ServerCharacters' copy of each character current. The dedicated server asks every client
 * to save its character each CharacterCheckpointMinutes (0 turns that off), and its first shutdown
 * asks once more and waits up to ten seconds until every client's save has arrived before it runs
 * again. When ServerCharacters has stored a received save, the server confirms it to that client,
 * which completes the callbacks SaveBeforeAction queued; an unconfirmed save fails after 30
 * seconds. The server's private journals live beside the character saves, and PrivatePeerIdentity
 * names the account and saved character behind a connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class CharacterCheckpoints
{
    private const string SaveRpc = "valheim.epiclootprogressionfix.checkpoint";
    private const string SavedRpc = "valheim.epiclootprogressionfix.checkpoint-saved";
    private static Func<string, string> accountId;
    private static Func<string> characterDirectory;
    private static Func<PlayerProfile, byte[], bool> loadProfile;
    private static ManualLogSource logger;
    private static Plugin plugin;
    private static float nextCheckpoint;
    private static bool shuttingDown;
    // Connections whose save the server still awaits before it shuts down.
    private static readonly HashSet<ZRpc> Awaited = [];
    // Client callbacks waiting for the server to confirm a save, with their deadlines.
    private static readonly List<(Action<bool> Done, float Until)> Waiting = [];

    internal static bool Available => characterDirectory != null && OptionalIntegrations.Enabled(typeof(CharacterCheckpoints));

    /// <summary>
    /// Returns quietly without ServerCharacters; a missing member of it throws before anything is
    /// patched.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log, Plugin owner)
    {
        if (!PluginIds.TryGet(PluginIds.ServerCharacters, out PluginInfo info)) return;
        Assembly assembly = info.Instance.GetType().Assembly;
        Type utils = assembly.GetType("ServerCharacters.Utils", true);
        MethodInfo received = AccessTools.Method(assembly.GetType("ServerCharacters.ServerSide+PatchZNetOnNewConnection", true), "onReceivedProfile");
        accountId = AccessTools.MethodDelegate<Func<string, string>>(AccessTools.Method(utils, "GetPlayerID"));
        characterDirectory = AccessTools.MethodDelegate<Func<string>>(AccessTools.PropertyGetter(utils, "CharacterSavePath"));
        loadProfile = AccessTools.MethodDelegate<Func<PlayerProfile, byte[], bool>>(AccessTools.Method(assembly.GetType("ServerCharacters.Shared", true), "LoadPlayerProfileFromBytes"));
        logger = log;
        plugin = owner;
        harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)), postfix: new HarmonyMethod(typeof(CharacterCheckpoints), nameof(Register)));
        harmony.Patch(received, postfix: new HarmonyMethod(typeof(CharacterCheckpoints), nameof(Received)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), prefix: new HarmonyMethod(typeof(CharacterCheckpoints), nameof(VerifyShutdown)));
        log.LogInfo("Character checkpoints save every connected character through ServerCharacters, and again before the server shuts down.");
    }

    internal static string PrivateSaveDirectory() => characterDirectory();

    /// <summary>
    /// The character as ServerCharacters last saved it for this connection, or null when there is
    /// no readable save.
    /// </summary>
    internal static PlayerProfile ReadSavedCharacter(ZNetPeer peer)
    {
        string path = Path.Combine(characterDirectory(), accountId(peer.m_socket.GetHostName()) + "_" + peer.m_playerName + ".fch");
        if (!File.Exists(path)) return null;
        PlayerProfile profile = new PlayerProfile(null, FileHelpers.FileSource.Legacy);
        return loadProfile(profile, File.ReadAllBytes(path)) ? profile : null;
    }

    /// <summary>
    /// False unless the connection belongs to a peer with a saved character; authenticated is that
    /// character's player ID.
    /// </summary>
    internal static bool PrivatePeerIdentity(ZRpc rpc, out string account, out string player, out long authenticated)
    {
        ZNetPeer peer = Available && ZNet.instance ? ZNet.instance.GetPeers().Find(candidate => candidate.m_rpc == rpc) : null;
        PlayerProfile saved = peer == null ? null : ReadSavedCharacter(peer);
        account = saved == null ? null : accountId(peer.m_socket.GetHostName());
        player = saved == null ? null : peer.m_playerName;
        authenticated = saved?.GetPlayerID() ?? 0L;
        return saved != null;
    }

    /// <summary>
    /// Saves the local character and calls done with true once it is stored: at once where the
    /// character is kept in the local save (without ServerCharacters, or on the server itself),
    /// else when the server confirms it. False when that cannot happen or takes too long.
    /// </summary>
    internal static void SaveBeforeAction(Action<bool> done)
    {
        if (!Game.instance || !ZNet.instance) { done(false); return; }
        if (!Available || ZNet.instance.IsServer()) { Game.instance.SavePlayerProfile(false, false); done(true); return; }
        Waiting.Add((done, Time.realtimeSinceStartup + 30f));
        Game.instance.SavePlayerProfile(false, false);
    }

    internal static void Tick()
    {
        float now = Time.realtimeSinceStartup;
        for (int index = Waiting.Count - 1; index >= 0; index--)
            if (now >= Waiting[index].Until) { Action<bool> done = Waiting[index].Done; Waiting.RemoveAt(index); done(false); }
        int minutes = Plugin.CharacterCheckpointMinutes.Value;
        if (!ZNet.instance || !ZNet.instance.IsDedicated() || minutes <= 0) { nextCheckpoint = 0f; return; }
        if (nextCheckpoint == 0f) nextCheckpoint = now + minutes * 60f;
        if (now < nextCheckpoint) return;
        nextCheckpoint = now + minutes * 60f;
        foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(peer => peer.IsReady())) peer.m_rpc.Invoke(SaveRpc);
    }

    // A client saves when the server asks, and completes its waiting callbacks on confirmation.
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer() || !peer.m_server) return;
        peer.m_rpc.Register(SaveRpc, _ => { if (Game.instance && Player.m_localPlayer) Game.instance.SavePlayerProfile(false, false); });
        peer.m_rpc.Register(SavedRpc, _ => Complete());
    }

    private static void Complete()
    {
        List<(Action<bool> Done, float Until)> done = [.. Waiting];
        Waiting.Clear();
        foreach (var entry in done) entry.Done(true);
    }

    // Runs after ServerCharacters handled a received save; a save it skipped is not confirmed.
    private static void Received(ZRpc peerRpc, bool __runOriginal)
    {
        if (!__runOriginal) return;
        Awaited.Remove(peerRpc);
        if (peerRpc.IsConnected()) peerRpc.Invoke(SavedRpc);
    }

    private static bool VerifyShutdown(ZNet __instance)
    {
        if (shuttingDown || !__instance.IsDedicated() || !plugin) return true;
        List<ZNetPeer> peers = __instance.GetPeers().Where(peer => peer.IsReady()).ToList();
        if (peers.Count == 0) return true;
        shuttingDown = true;
        foreach (ZNetPeer peer in peers) { Awaited.Add(peer.m_rpc); peer.m_rpc.Invoke(SaveRpc); }
        plugin.StartCoroutine(FinishShutdown(__instance));
        return false;
    }

    private static IEnumerator FinishShutdown(ZNet network)
    {
        float until = Time.realtimeSinceStartup + 10f;
        while (Awaited.Any(rpc => rpc.IsConnected()) && Time.realtimeSinceStartup < until) yield return null;
        if (Awaited.Any(rpc => rpc.IsConnected())) logger.LogWarning("Shutting down before " + Awaited.Count + " character save(s) arrived.");
        Awaited.Clear();
        network.Shutdown();
        shuttingDown = false;
    }
}
