/*
 * Hooks into ServerCharacters through delegates and patches found by name. On the server, the
 * empty profile send for an enrolled account without a save is replaced by an enrollment
 * coroutine. The server invokes the request RPC with the world UID. The client checks its selected
 * character and uploads the bytes through the compressed sender. AcceptProfile checks eligibility
 * again, writes the initial copy and the account save, and sets Data. The waiting coroutine then
 * forwards those bytes as the profile. Pending, keyed by connection, ties these steps together;
 * Reject marks an entry failed and disconnects the peer.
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

// Lets an enrolled account bring its existing character into a ServerCharacters server once. When the server would send the empty first-join profile, it asks the client for its selected character, checks that the character has played this world, keeps an initial copy and saves it as the account's character.
internal static partial class FirstJoinEnrollment
{
  private const string
    EnrollmentRequestRpc = "valheim.epiclootprogressionfix.enroll-request", // Server asks the client for its character, passing the world UID.
    EnrollmentUploadRpc = "valheim.epiclootprogressionfix.enroll-profile", // Client uploads its character's profile data.
    ProfileMessage = "ServerCharacters PlayerProfile";
  private static Func<ZNetPeer, string, byte[], IEnumerable<bool>> // ServerCharacters' compressed sender.
    send;
  private static Func<Action<ZRpc, byte[]>, Action<ZRpc, ZPackage>> // ServerCharacters' compressed receiver around a byte handler.
    receive;
  private static Func<PlayerProfile, byte[], bool> // ServerCharacters' profile loader from bytes.
    loadProfile;
  private static Func<string, bool> forbiddenName; // ServerCharacters' character name rule.
  private static Func<string, string> accountId; // ServerCharacters' account id for a host name.
  private static Func<string> characterDirectory; // ServerCharacters' character save directory.
  private static ManualLogSource logger;
  /// <summary>
  /// Returns without doing anything when ServerCharacters is absent. Otherwise GetType with
  /// throwOnError throws if either type is missing.
  /// </summary>
  internal static void Initialize(IntegrationPatches harmony, ManualLogSource log)
  {
    if (!PluginIds.TryGet("org.bepinex.plugins.servercharacters", out PluginInfo info)) return;
    logger = log;
    Assembly assembly = info.Instance.GetType().Assembly;
    Type shared = assembly.GetType("ServerCharacters.Shared", throwOnError: true), utils = assembly.GetType("ServerCharacters.Utils", throwOnError: true);
    // Kept as a MethodInfo as well, because BeforeSend patches this sender further down.
    MethodInfo send = AccessTools.Method(shared, "sendCompressedDataToPeer");
    FirstJoinEnrollment.send = AccessTools.MethodDelegate<Func<ZNetPeer, string, byte[], IEnumerable<bool>>>(send);
    FirstJoinEnrollment.receive = AccessTools.MethodDelegate<Func<Action<ZRpc, byte[]>, Action<ZRpc, ZPackage>>>(AccessTools.Method(shared, "receiveCompressedFromPeer"));
    FirstJoinEnrollment.loadProfile = AccessTools.MethodDelegate<Func<PlayerProfile, byte[], bool>>(AccessTools.Method(shared, "LoadPlayerProfileFromBytes"));
    FirstJoinEnrollment.forbiddenName = AccessTools.MethodDelegate<Func<string, bool>>(AccessTools.Method(shared, "CharacterNameIsForbidden"));
    FirstJoinEnrollment.accountId = AccessTools.MethodDelegate<Func<string, string>>(AccessTools.Method(utils, "GetPlayerID"));
    FirstJoinEnrollment.characterDirectory = AccessTools.MethodDelegate<Func<string>>(AccessTools.PropertyGetter(utils, "CharacterSavePath"));
    // Checked before any patch is applied, so a missing world-history field stops setup with
    // nothing patched.
    if (FirstJoinEnrollment.WorldData is null) throw new MissingFieldException("Player world history is unavailable.");
    harmony.Patch(
      AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
      postfix: new(typeof(FirstJoinEnrollment), nameof(FirstJoinEnrollment.Register)) { after = ["org.bepinex.plugins.servercharacters"] } // Runs after ServerCharacters' own connection setup.
    );
    harmony.Patch(send, prefix: new(typeof(FirstJoinEnrollment), nameof(FirstJoinEnrollment.BeforeSend)));
    // The '+' addresses a type nested inside ServerSide.
    MethodInfo save = AccessTools.Method(assembly.GetType("ServerCharacters.ServerSide+PatchZNetOnNewConnection", throwOnError: true), "onReceivedProfile");
    harmony.Patch(save, prefix: new(typeof(FirstJoinEnrollment), nameof(FirstJoinEnrollment.BlockEarlySave))); // Keeps ServerCharacters from saving a received profile while that connection is enrolling.
    harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)), prefix: new(typeof(FirstJoinEnrollment), nameof(FirstJoinEnrollment.ClearPending))); // Prevents an old upload from satisfying a later world.
  }
  private static readonly Dictionary<ZRpc, PendingEnrollment> Pending = []; // Enrollments in progress, by connection.
  private sealed class PendingEnrollment
  {
    /// <summary>
    /// Every field is filled in by the server only.
    /// </summary>
    internal ZNetPeer Peer;
    internal string Account;
    internal long World;
    /// <summary>
    /// Data set means the upload succeeded and Failed means the entry was rejected; the shown code
    /// never clears either one.
    /// </summary>
    internal byte[] Data;
    internal bool Failed;
  }
  private static readonly FieldInfo
    // Worlds the character has played.
    WorldData = AccessTools.Field(typeof(PlayerProfile), "m_worldData");
  private static readonly Func<PlayerProfile, ZPackage>
    // Reads the profile's saved data from disk.
    ReadProfile = AccessTools.MethodDelegate<Func<PlayerProfile, ZPackage>>(AccessTools.Method(typeof(PlayerProfile), "LoadPlayerDataFromDisk"));
  /// <summary>
  /// A world UID of 0 never counts as history.
  /// </summary>
  private static bool HasHistory(PlayerProfile profile, long world) => world is not 0L && ((IDictionary)FirstJoinEnrollment.WorldData!.GetValue(profile)).Contains(world);
  /// <summary>
  /// Matches any save with the account prefix, whatever character name follows it.
  /// </summary>
  private static bool HasAccountSave(string account) => Directory.Exists(FirstJoinEnrollment.characterDirectory!()) && Directory.EnumerateFiles(FirstJoinEnrollment.characterDirectory!(), account + "_*.fch").Any();
  /// <summary>
  /// One initial copy per account; while it exists, that account cannot enroll again.
  /// </summary>
  private static string InitialCopy(string account) => Path.Combine(FirstJoinEnrollment.characterDirectory!(), "initial-imports", account + ".fch");
  /// <summary>
  /// The owner enrolls an account by listing its id, one per line, in enrollments.txt beside the character saves.
  /// </summary>
  private static bool IsEnrolled(string account)
  {
    string list = Path.Combine(FirstJoinEnrollment.characterDirectory!(), "enrollments.txt");
    return File.Exists(list) && File.ReadLines(list).Any(line => line.Trim() == account);
  }
  /// <summary>
  /// Runs for every new connection. The server registers the upload handler, and a client registers
  /// the request handler only on its connection to the server.
  /// </summary>
  private static void Register(ZNet __instance, ZNetPeer peer)
  {
    if (__instance.IsServer())
    {
      // Built once per connection; the compressed receiver hands the received bytes to
      // AcceptProfile.
      Action<ZRpc, ZPackage> handler = FirstJoinEnrollment.receive!(FirstJoinEnrollment.AcceptProfile);
      peer.m_rpc.Register<ZPackage>(FirstJoinEnrollment.EnrollmentUploadRpc, (rpc, package) =>
      {
        // Uploads are dropped before decoding when there is no pending entry for the connection,
        // or when that entry has already failed or finished.
        if (!FirstJoinEnrollment.Pending.TryGetValue(rpc, out PendingEnrollment pending) || pending.Failed || pending.Data is not null) return;
        // A malformed package rejects the peer and disconnects it, and the exception does not
        // escape the RPC.
        try { handler(rpc, package); }
        catch (Exception exception) { FirstJoinEnrollment.Reject(pending, "Invalid enrollment upload: " + exception.GetBaseException().Message); }
      });
    }
    else if (peer.m_server)
      peer.m_rpc.Register<long>(FirstJoinEnrollment.EnrollmentRequestRpc, (rpc, world) => FirstJoinEnrollment.SendLocalProfile(__instance, peer, rpc, world));
  }
  /// <summary>
  /// A prefix on the sender. Returning true lets ServerCharacters send as usual; returning false
  /// makes __result the enumerable the sender returns.
  /// </summary>
  private static bool BeforeSend(ZNetPeer peer, string eventname, byte[] packageArray, ref IEnumerable<bool> __result)
  {
    // Only the server's empty first-join profile send is taken over, and only for an enrolled account without a save.
    if (!Plugin.Ready || !ZNet.instance.IsServer() || eventname != FirstJoinEnrollment.ProfileMessage || packageArray.Length != 0 || peer.m_uid is 0L)
      return true;
    string account = FirstJoinEnrollment.accountId!(peer.m_rpc.GetSocket().GetHostName());
    try
    {
      if (!FirstJoinEnrollment.IsEnrolled(account) || FirstJoinEnrollment.HasAccountSave(account))
        return true;
    }
    catch (Exception exception)
    {
      FirstJoinEnrollment.logger!.LogError("Enrollment check failed for " + account + ": " + exception.GetBaseException().Message);
      // A temporary entry, never added to Pending, carries the peer so that Reject can kick it.
      FirstJoinEnrollment.Reject(new() { Peer = peer, Account = account }, "The server could not check character enrollment. Nothing was changed; try again shortly.");
      // An empty sequence means nothing is sent.
      __result = [];
      return false;
    }
    // Enroll is an iterator, so its checks and its request run only when the caller starts
    // enumerating.
    __result = FirstJoinEnrollment.Enroll(peer, account);
    return false;
  }
  private static IEnumerable<bool> Enroll(ZNetPeer peer, string account)
  {
    PendingEnrollment pending = new() { Peer = peer, Account = account, World = ZNet.instance.GetWorldUID() };
    // One enrollment per account at a time, and none once an initial copy exists.
    if (FirstJoinEnrollment.Pending.Values.Any(item => item.Account == account) || File.Exists(FirstJoinEnrollment.InitialCopy(account)))
    {
      // Rejected before anything is added, so any existing entry for the account is left as it
      // was.
      FirstJoinEnrollment.Reject(pending, "An enrollment already exists or is in progress; reconnect or ask the owner to restore its initial backup.");
      yield break;
    }
    // Added before the request goes out, so the upload handler always finds the entry.
    FirstJoinEnrollment.Pending.Add(peer.m_rpc, pending);
    // The finally removes the entry when waiting ends, on any yield break, and when the enumerator
    // is disposed early.
    try
    {
      peer.m_rpc.Invoke(FirstJoinEnrollment.EnrollmentRequestRpc, pending.World);
      float deadline = Time.realtimeSinceStartup + 45f; // Waits up to 45 seconds for the client's upload.
      while (!pending.Failed && pending.Data is null && peer.m_socket.IsConnected() && Time.realtimeSinceStartup < deadline) yield return false;
      // Reject has already kicked the peer.
      if (pending.Failed) yield break;
      // Reached on timeout or disconnect.
      if (pending.Data is null)
      {
        FirstJoinEnrollment.Reject(pending, "Character enrollment did not complete. The local character has not been replaced.");
        yield break;
      }
      // Sends the uploaded bytes where the client would have received an empty profile.
      foreach (bool sent in FirstJoinEnrollment.send(peer, FirstJoinEnrollment.ProfileMessage, pending.Data)) yield return sent;
    }
    finally { FirstJoinEnrollment.Pending.Remove(peer.m_rpc); }
  }
  /// <summary>
  /// Runs on the client. Any failure uploads an empty array instead, which AcceptProfile rejects at
  /// once, so the server does not wait out its 45 seconds.
  /// </summary>
  private static void SendLocalProfile(ZNet network, ZNetPeer peer, ZRpc rpc, long world)
  {
    // Only answers the connected server that asked.
    if (network != ZNet.instance || network.IsServer() || !peer.m_server || !ReferenceEquals(peer.m_rpc, rpc) || !network.GetPeers().Contains(peer) || !peer.m_socket.IsConnected())
      return;
    try
    {
      FirstJoinEnrollment.logger!.LogInfo("Received first-join enrollment request; reading the selected campaign character.");
      PlayerProfile selected = Game.instance.GetPlayerProfile();
      // Reads the saved file, not the profile held in memory, so the upload matches what is on
      // disk.
      ZPackage profile = FirstJoinEnrollment.ReadProfile!(selected);
      byte[] bytes = profile?.GetArray();
      // A fresh profile with no file name, used only to parse the bytes.
      PlayerProfile validated = new(null, FileHelpers.FileSource.Legacy);
      // Parsing into a fresh profile checks that the bytes load, that they hold player data, that
      // the player id and name match the selected character, and that this world is in its
      // history.
      if (bytes is null || !FirstJoinEnrollment.loadProfile!(validated, bytes) || GameFields.ProfileData(validated) is null || validated.GetPlayerID() != selected.GetPlayerID() || validated.GetName() != selected.GetName() || !FirstJoinEnrollment.HasHistory(validated, world))
        throw new InvalidDataException("Select the existing character that has already played in this campaign.");
      // UploadProfile waits one frame each time the sender reports false.
      network.StartCoroutine(FirstJoinEnrollment.UploadProfile(peer, bytes));
    }
    catch (Exception exception)
    {
      FirstJoinEnrollment.logger!.LogError("Character enrollment cancelled: " + exception.GetBaseException().Message);
      network.StartCoroutine(FirstJoinEnrollment.UploadProfile(peer, Array.Empty<byte>()));
    }
  }
  private static IEnumerator UploadProfile(ZNetPeer peer, byte[] data)
  {
    foreach (bool sent in FirstJoinEnrollment.send!(peer, FirstJoinEnrollment.EnrollmentUploadRpc, data))
      if (!sent) yield return null;
  }
  private static void AcceptProfile(ZRpc rpc, byte[] data)
  {
    if (!FirstJoinEnrollment.Pending.TryGetValue(rpc, out PendingEnrollment pending) || pending.Failed || pending.Data is not null) return;
    try
    {
      // Eligibility is checked again on arrival, because the upload can come up to 45 seconds
      // after BeforeSend's checks; the account from the socket must also still match the entry.
      if (!Plugin.Ready || !pending.Peer.m_socket.IsConnected() || pending.Peer.m_uid is 0L || FirstJoinEnrollment.accountId!(rpc.GetSocket().GetHostName()) != pending.Account || !FirstJoinEnrollment.IsEnrolled(pending.Account) || FirstJoinEnrollment.HasAccountSave(pending.Account) || File.Exists(FirstJoinEnrollment.InitialCopy(pending.Account))) throw new InvalidOperationException("This account is no longer eligible for a first enrollment.");
      PlayerProfile profile = new(null, FileHelpers.FileSource.Legacy);
      // The profile's name must equal the name the peer announced, and its history must list the
      // world captured when enrollment started.
      if (data.Length is 0 || !FirstJoinEnrollment.loadProfile!(profile, data) || GameFields.ProfileData(profile) is null || GameFields.ProfileData(profile)!.Length is 0 || FirstJoinEnrollment.forbiddenName!(profile.GetName()) || profile.GetName() != pending.Peer.m_playerName || profile.GetPlayerID() is 0L || !FirstJoinEnrollment.HasHistory(profile, pending.World)) throw new InvalidDataException("Select your existing campaign character; no saved data was replaced.");
      string importCopy = FirstJoinEnrollment.InitialCopy(pending.Account);
      // Account, underscore, lower-cased name: account 123 with name Astrid gives 123_astrid.fch,
      // which HasAccountSave then finds.
      string path = Path.Combine(FirstJoinEnrollment.characterDirectory!(), pending.Account + "_" + profile.GetName().ToLower() + ".fch");
      Directory.CreateDirectory(Path.GetDirectoryName(importCopy)!);
      // The initial copy is written first; if that write throws, no account save is created.
      FirstJoinEnrollment.WriteNewProfile(importCopy, data);
      FirstJoinEnrollment.WriteNewProfile(path, data);
      pending.Data = data; // Set only after both copies are written.
      FirstJoinEnrollment.logger!.LogInfo("Enrolled existing campaign character for " + pending.Account + "; original retained in initial-imports.");
    }
    catch (Exception exception) { FirstJoinEnrollment.Reject(pending, "Character enrollment failed: " + exception.GetBaseException().Message); }
  }
  private static void WriteNewProfile(string path, byte[] data)
  {
    // Writing to a temporary file and then moving it means a partial write never appears under the
    // final name.
    string temp = path + ".tmp";
    // FileMode.Create overwrites a temporary file left over from an earlier attempt.
    using (FileStream file = new(temp, FileMode.Create, FileAccess.Write))
    using (BinaryWriter writer = new(file))
    {
      byte[] hash = new ZPackage(data).GenerateHash(); // Saved profile layout: length, data, hash length, hash.
      writer.Write(data.Length);
      writer.Write(data);
      writer.Write(hash.Length);
      writer.Write(hash);
      writer.Flush();
      // Flush(true) also asks the OS to write its buffers to disk.
      file.Flush(true);
    }
    // File.Move throws if the target exists, so an existing file is never overwritten.
    File.Move(temp, path);
  }
  /// <summary>
  /// Returning false skips ServerCharacters' save while the connection has a pending entry.
  /// </summary>
  private static bool BlockEarlySave(ZRpc peerRpc) => !FirstJoinEnrollment.Pending.ContainsKey(peerRpc);
  private static void ClearPending() => FirstJoinEnrollment.Pending.Clear();
  private static void Reject(PendingEnrollment pending, string reason)
  {
    // Set first, so the upload handler and the waiting coroutine stop acting on this entry.
    pending.Failed = true;
    FirstJoinEnrollment.logger!.LogError("Enrollment for " + pending.Account + ": " + reason);
    // ServerCharacters shows the kick message on the client; error 5 then reports a failed connection.
    pending.Peer.m_rpc.Invoke("ServerCharacters KickMessage", reason);
    pending.Peer.m_rpc.Invoke("Error", 5);
    ZNet.instance.Disconnect(pending.Peer);
  }
}
