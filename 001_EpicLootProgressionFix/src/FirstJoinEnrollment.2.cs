/*
 * Lets an account that passes IsEnrolled and has no ServerCharacters save here bring in its local
 * character on first join. On the server, BeforeSend replaces ServerCharacters' empty profile send
 * with Enroll, which records a PendingEnrollment in Pending, asks the client for its character and
 * waits. The client's SendLocalProfile checks its selected character against the world id and
 * uploads it. AcceptProfile validates the upload, writes a reserved and a visible save, and sets
 * Data, so Enroll forwards those bytes as the profile. Every failure goes through Reject, which
 * marks the entry failed and disconnects the peer.
 */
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

internal static partial class FirstJoinEnrollment
{
    /// <summary>
    /// Custom RPC names registered per connection in Register: the server invokes the request RPC
    /// on the client, and the client answers on the upload RPC.
    /// </summary>
    private const string EnrollmentRequestRpc = "valheim.epiclootprogressionfix.enroll-request";
    private const string EnrollmentUploadRpc = "valheim.epiclootprogressionfix.enroll-profile";
    /// <summary>
    /// ServerCharacters event name for profile sends; BeforeSend only intercepts sends under this
    /// name.
    /// </summary>
    private const string ProfileMessage = "ServerCharacters PlayerProfile";
    /// <summary>
    /// One entry per connection being enrolled, keyed by its ZRpc; Enroll adds and removes it,
    /// AcceptProfile fills it, and BlockEarlySave and the upload handler consult it.
    /// </summary>
    private static readonly Dictionary<ZRpc, PendingEnrollment> Pending = new();
    /// <summary>
    /// Reflected private field holding the profile's per-world data, read in HasHistory as an
    /// IDictionary keyed by world id; Initialize throws before patching anything if it is missing.
    /// </summary>
    private static readonly FieldInfo WorldData = AccessTools.Field(typeof(PlayerProfile), "m_worldData");
    /// <summary>
    /// Calls PlayerProfile's private disk reader, giving the selected character's stored bytes so
    /// the client uploads exactly what is saved.
    /// </summary>
    private static readonly System.Func<PlayerProfile, ZPackage> ReadProfile =
        AccessTools.MethodDelegate<System.Func<PlayerProfile, ZPackage>>(
            AccessTools.Method(typeof(PlayerProfile), "LoadPlayerDataFromDisk"));

    /// <summary>
    /// State of one enrollment: Failed stops Enroll's wait loop and makes later uploads ignored,
    /// and Data, once set, both ends the wait and marks the upload as already accepted.
    /// </summary>
    private sealed class PendingEnrollment
    {
        internal ZNetPeer Peer = null!;
        internal string Account = null!;
        internal long World;
        internal byte[]? Data;
        internal bool Failed;
    }

    /// <summary>
    /// Bound to ServerCharacters members in Initialize; without that plugin they stay null, but
    /// then no patch that calls them is installed, so the null-forgiving calls are only reached
    /// after binding.
    /// </summary>
    private static System.Func<ZNetPeer, string, byte[], IEnumerable<bool>>? send;
    private static System.Func<System.Action<ZRpc, byte[]>, System.Action<ZRpc, ZPackage>>? receive;
    private static System.Func<PlayerProfile, byte[], bool>? loadProfile;
    private static System.Func<string, bool>? forbiddenName;
    private static System.Func<string, string>? accountId;
    private static System.Func<string>? characterDirectory;
    private static ManualLogSource? logger;

    /// <summary>
    /// Binds every delegate before installing any patch, so a missing ServerCharacters type or
    /// member throws early instead of leaving only some hooks active. The connection postfix is
    /// ordered after ServerCharacters' own patch of the same method.
    /// </summary>
    internal static void Initialize(Harmony harmony, ManualLogSource log)
    {
        if (!PluginIds.TryGet("org.bepinex.plugins.servercharacters", out var serverCharacters))
            return;
        logger = log;
        var assembly = serverCharacters.Instance.GetType().Assembly;
        var shared = assembly.GetType("ServerCharacters.Shared", true)!;
        var utils = assembly.GetType("ServerCharacters.Utils", true)!;
        var sender = AccessTools.Method(shared, "sendCompressedDataToPeer")!;
        send = AccessTools.MethodDelegate<System.Func<ZNetPeer, string, byte[], IEnumerable<bool>>>(sender);
        receive = AccessTools.MethodDelegate<System.Func<System.Action<ZRpc, byte[]>, System.Action<ZRpc, ZPackage>>>(
            AccessTools.Method(shared, "receiveCompressedFromPeer")!);
        loadProfile = AccessTools.MethodDelegate<System.Func<PlayerProfile, byte[], bool>>(
            AccessTools.Method(shared, "LoadPlayerProfileFromBytes")!);
        forbiddenName = AccessTools.MethodDelegate<System.Func<string, bool>>(
            AccessTools.Method(shared, "CharacterNameIsForbidden")!);
        accountId = AccessTools.MethodDelegate<System.Func<string, string>>(
            AccessTools.Method(utils, "GetPlayerID")!);
        characterDirectory =
            AccessTools.MethodDelegate<System.Func<string>>(AccessTools.PropertyGetter(utils, "CharacterSavePath")!);
        if (WorldData == null)
            throw new System.MissingFieldException("Player world history is unavailable.");
        harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
            postfix: new HarmonyMethod(typeof(FirstJoinEnrollment), nameof(Register)) {
                after = new[] { "org.bepinex.plugins.servercharacters" }
            });
        // Prefix on ServerCharacters' compressed sender; it sees every compressed send, so
        // BeforeSend filters by event name and payload.
        harmony.Patch(sender, new HarmonyMethod(typeof(FirstJoinEnrollment), nameof(BeforeSend)));

        // Prefix on ServerCharacters' handler for profiles a client uploads, skipped by
        // BlockEarlySave while that connection is being enrolled.
        var receiver = AccessTools.Method(assembly.GetType("ServerCharacters.ServerSide+PatchZNetOnNewConnection", true)!, "onReceivedProfile")!;
        harmony.Patch(receiver, new HarmonyMethod(typeof(FirstJoinEnrollment), nameof(BlockEarlySave)));
        // Empties Pending on shutdown so entries from one session cannot affect the next.
        harmony.Patch(AccessTools.Method(typeof(ZNet), "Shutdown")!, new HarmonyMethod(typeof(FirstJoinEnrollment), nameof(ClearPending)));
    }

    /// <summary>
    /// A world id of 0 never counts as history.
    /// </summary>
    private static bool HasHistory(PlayerProfile profile, long world) =>
        world != 0 && ((IDictionary)WorldData.GetValue(profile)!).Contains(world);
    /// <summary>
    /// True once any file named {account}_*.fch exists; the visible copy AcceptProfile writes
    /// matches this pattern, so after enrollment later profile sends pass through unchanged.
    /// </summary>
    private static bool HasAccountSave(string account) =>
        Directory.Exists(characterDirectory!()) &&
        Directory.EnumerateFiles(characterDirectory!(), $"{account}_*.fch").Any();
    /// <summary>
    /// Reserved copy of the first upload; while it exists, Enroll and AcceptProfile refuse any
    /// further enrollment for the account.
    /// </summary>
    private static string InitialCopy(string account) =>
        Path.Combine(characterDirectory!(), "initial-imports", account + ".fch");

    /// <summary>
    /// Postfix for each new connection. The server wraps AcceptProfile with ServerCharacters'
    /// decompressing receiver; a client registers the request handler only on its connection to the
    /// server.
    /// </summary>
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer())
        {
            var handler = receive!(AcceptProfile);
            peer.m_rpc.Register<ZPackage>(EnrollmentUploadRpc, (rpc, package) =>
            {
                // Upload handlers stay registered; stale uploads are ignored.
                if (!Pending.TryGetValue(rpc, out var pending) || pending.Failed || pending.Data != null)
                    return;
                // Any exception while decompressing or accepting disconnects the peer instead of
                // leaving Enroll waiting until its deadline.
                try { handler(rpc, package); }
                catch (System.Exception exception) { Reject(pending, $"Invalid enrollment upload: {exception.GetBaseException().Message}"); }
            });
        }
        else if (peer.m_server)
        {
            peer.m_rpc.Register<long>(EnrollmentRequestRpc,
                (_, world) => SendLocalProfile(__instance, peer, _, world));
        }
    }
    /// <summary>
    /// Harmony prefix: returning true runs ServerCharacters' send unchanged, returning false
    /// replaces its result with __result. Only an empty profile payload to a peer with a nonzero
    /// uid, while the plugin is ready, is a candidate, and it is taken over only if the account
    /// passes IsEnrolled and has no save yet.
    /// </summary>
    private static bool BeforeSend(ZNetPeer peer, string eventname, byte[] packageArray, ref IEnumerable<bool> __result)
    {
        if (!Plugin.Ready || !ZNet.instance.IsServer() || eventname != ProfileMessage || packageArray.Length != 0 || peer.m_uid == 0)
            return true;
        // Account id that ServerCharacters derives from the socket's host name, the same key used
        // in save file names.
        var account = accountId!(peer.m_rpc.GetSocket().GetHostName());
        try
        {
            if (!IsEnrolled(account) || HasAccountSave(account))
                return true;
        }
        catch (System.Exception exception)
        {
            // If the check throws, the peer gets an empty send and is disconnected instead of
            // receiving an empty profile, so nothing is written.
            logger!.LogError($"Enrollment check failed for {account}: {exception.GetBaseException().Message}");
            Reject(new PendingEnrollment { Peer = peer, Account = account },
                "The server could not check character enrollment. Nothing was changed; try again shortly.");
            __result = System.Linq.Enumerable.Empty<bool>();
            return false;
        }

        // Enroll is an iterator, so none of its body runs until the caller enumerates the returned
        // sequence.
        __result = Enroll(peer, account);
        return false;
    }

    /// <summary>
    /// Yields false each frame while waiting, then passes on the real sender's steps for the
    /// uploaded bytes. The finally block removes the entry whether the sequence completes, stops
    /// early or is disposed.
    /// </summary>
    private static IEnumerable<bool> Enroll(ZNetPeer peer, string account)
    {
        var pending = new PendingEnrollment { Peer = peer, Account = account, World = ZNet.instance.GetWorldUID() };
        // A second connection for the same account, or an existing reserved copy, is refused
        // before any state is recorded.
        if (Pending.Values.Any(item => item.Account == account) || File.Exists(InitialCopy(account)))
        {
            Reject(pending, "An enrollment already exists or is in progress; reconnect or ask the owner to restore its initial backup.");
            yield break;
        }

        // Recorded before the request goes out, so the upload handler and BlockEarlySave already
        // see it when the client answers.
        Pending.Add(peer.m_rpc, pending);
        try
        {
            peer.m_rpc.Invoke(EnrollmentRequestRpc, pending.World);
            // 45 seconds of real time; the loop also ends on Reject, on accepted data or on a
            // dropped socket. Example: no upload within 45 s leaves Data null, which rejects
            // below.
            var deadline = Time.realtimeSinceStartup + 45f;
            while (!pending.Failed && pending.Data == null && peer.m_socket.IsConnected() && Time.realtimeSinceStartup < deadline)
                yield return false;
            // Reject has already disconnected the peer.
            if (pending.Failed)
                yield break;
            if (pending.Data == null)
            {
                Reject(pending, "Character enrollment did not complete. The local character has not been replaced.");
                yield break;
            }
            // Forwards the accepted bytes through ServerCharacters' sender under the profile event
            // name; BeforeSend lets this call through because the payload is not empty.
            foreach (var step in send!(peer, ProfileMessage, pending.Data))
                yield return step;
        }
        finally
        {
            Pending.Remove(peer.m_rpc);
        }
    }

    /// <summary>
    /// Client side. Ignores any request that does not arrive on the current client's live
    /// connection to its server.
    /// </summary>
    private static void SendLocalProfile(ZNet network, ZNetPeer peer, ZRpc rpc, long world)
    {
        if (network != ZNet.instance || network.IsServer() || !peer.m_server || peer.m_rpc != rpc ||
            !network.GetPeers().Contains(peer) || !peer.m_socket.IsConnected())
            return;
        try
        {
            logger!.LogInfo("Received first-join enrollment request; reading the selected campaign character.");
            var source = Game.instance.GetPlayerProfile();
            // The bytes are parsed into a throwaway profile to prove they load and still match the
            // selected character's id and name and this world's history.
            var data = ReadProfile(source)?.GetArray();
            var profile = new PlayerProfile(null!, FileHelpers.FileSource.Legacy);
            if (data == null || !loadProfile!(profile, data) || GameFields.ProfileData(profile) == null ||
                profile.GetPlayerID() != source.GetPlayerID() || profile.GetName() != source.GetName() ||
                !HasHistory(profile, world))
                throw new InvalidDataException("Select the existing character that has already played in this campaign.");
            network.StartCoroutine(UploadProfile(peer, data));
        }
        catch (System.Exception exception)
        {
            logger!.LogError($"Character enrollment cancelled: {exception.GetBaseException().Message}");
            // On any failure an empty array is uploaded, which AcceptProfile rejects at once, so
            // the server disconnects without waiting out the 45 seconds.
            network.StartCoroutine(UploadProfile(peer, System.Array.Empty<byte>()));
        }
    }
    /// <summary>
    /// Coroutine that continues in the same frame after each true step of the sender and waits one
    /// frame after each false step.
    /// </summary>
    private static IEnumerator UploadProfile(ZNetPeer peer, byte[] data)
    {
        foreach (var step in send!(peer, EnrollmentUploadRpc, data))
            if (!step)
                yield return null;
    }

    /// <summary>
    /// Runs after decompression. The eligibility checks are repeated because the account's state
    /// may have changed during the wait.
    /// </summary>
    private static void AcceptProfile(ZRpc rpc, byte[] data)
    {
        if (!Pending.TryGetValue(rpc, out var pending) || pending.Failed || pending.Data != null)
            return;
        try
        {
            if (!Plugin.Ready || !pending.Peer.m_socket.IsConnected() || pending.Peer.m_uid == 0 ||
                accountId!(rpc.GetSocket().GetHostName()) != pending.Account ||
                !IsEnrolled(pending.Account) || HasAccountSave(pending.Account) ||
                File.Exists(InitialCopy(pending.Account)))
                throw new System.InvalidOperationException("This account is no longer eligible for a first enrollment.");
            // The upload must parse, carry non-empty data, use a name ServerCharacters allows that
            // equals the connected player's name, have a nonzero id, and have history in the world
            // recorded when the request was sent.
            var profile = new PlayerProfile(null!, FileHelpers.FileSource.Legacy);
            if (data.Length == 0 || !loadProfile!(profile, data) || GameFields.ProfileData(profile) == null ||
                GameFields.ProfileData(profile).Length == 0 || forbiddenName!(profile.GetName()) ||
                profile.GetName() != pending.Peer.m_playerName || profile.GetPlayerID() == 0 ||
                !HasHistory(profile, pending.World))
                throw new InvalidDataException("Select your existing campaign character; no saved data was replaced.");
            // The reserved copy is written first. The visible name matches HasAccountSave's
            // pattern: account 42 with character Hero gives 42_hero.fch.
            var reserved = InitialCopy(pending.Account);
            var visible = Path.Combine(characterDirectory!(),
                pending.Account + "_" + profile.GetName().ToLower() + ".fch");
            Directory.CreateDirectory(Path.GetDirectoryName(reserved)!);
            WriteNewProfile(reserved, data);
            WriteNewProfile(visible, data);
            // Data is set only after both writes succeed, which releases Enroll; a failed write
            // rejects instead.
            pending.Data = data;
            logger!.LogInfo($"Enrolled existing campaign character for {pending.Account}; original retained in initial-imports.");
        }
        catch (System.Exception exception)
        {
            Reject(pending, "Character enrollment failed: " + exception.GetBaseException().Message);
        }
    }
    /// <summary>
    /// Writes a length-prefixed data block and then a length-prefixed hash to a .tmp file, flushes
    /// it to disk, then moves it into place so the final name never holds a partial file. File.Move
    /// throws if the target exists, so an existing save is not overwritten.
    /// </summary>
    private static void WriteNewProfile(string path, byte[] data)
    {
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
        using (var writer = new BinaryWriter(stream))
        {
            var hash = new ZPackage(data).GenerateHash();
            writer.Write(data.Length);
            writer.Write(data);
            writer.Write(hash.Length);
            writer.Write(hash);
            writer.Flush();
            stream.Flush(flushToDisk: true);
        }
        File.Move(temp, path);
    }

    /// <summary>
    /// Returning false skips ServerCharacters' handling of an uploaded profile while this
    /// connection has a pending enrollment.
    /// </summary>
    private static bool BlockEarlySave(ZRpc peerRpc) => !Pending.ContainsKey(peerRpc);
    private static void ClearPending() => Pending.Clear();
    /// <summary>
    /// Failed is set first so Enroll's loop and later uploads stop; the reason is then sent through
    /// ServerCharacters' kick message, followed by an error RPC and a disconnect.
    /// </summary>
    private static void Reject(PendingEnrollment pending, string reason)
    {
        pending.Failed = true;
        logger!.LogError($"Enrollment for {pending.Account}: {reason}");
        pending.Peer.m_rpc.Invoke("ServerCharacters KickMessage", reason);
        pending.Peer.m_rpc.Invoke("Error", 5);
        ZNet.instance.Disconnect(pending.Peer);
    }
}
