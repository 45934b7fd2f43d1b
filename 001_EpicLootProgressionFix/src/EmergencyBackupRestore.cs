/*
 * Lets the server accept a player's emergency backup when it was signed with the key of that
 * player's most recently ended connection, by patching the server-side character plugin. Issuing a
 * key is bracketed by StartIssuing and RecordIssued, with RecordKey capturing the derived time
 * while issuing is set. The key is tied to the peer, moved to endedKeys by account on disconnect,
 * and dropped once a normal profile arrives. When a signature arrives, ReadSignature extracts the
 * account and key, SavedBefore stands in for the file's write time when they match, and
 * FinishRestore consumes the ended key and clears the shared restore state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace EpicLootProgressionFix {
  internal static class EmergencyBackupRestore {
    /// <summary>
    /// Keyed by live peer; each value pairs the peer's account with the key time issued to it.
    /// </summary>
    private static readonly Dictionary<ZNetPeer, KeyValuePair<string, long>> sessionKeys =
        new Dictionary<ZNetPeer, KeyValuePair<string, long>>();
    /// <summary>
    /// One entry per account, so a newer disconnect overwrites an older key.
    /// </summary>
    private static readonly Dictionary<string, long> endedKeys = new Dictionary<string, long>();
    private static Func<string, string> accountId;
    private static ManualLogSource logger;
    /// <summary>
    /// issuing and issued carry state between the prefix, the key derivation and the postfix of a
    /// single key issue.
    /// </summary>
    private static bool issuing;
    private static long issued;
    private static Restore restore;

    internal static void Initialize(IntegrationPatches harmony, ManualLogSource log) {
      // Without that plugin nothing is patched, and the fields stay null.
      if (!PluginIds.TryGet("org.bepinex.plugins.servercharacters", out PluginInfo plugin)) {
        return;
      }
      logger = log;
      Assembly assembly = plugin.Instance.GetType().Assembly;
      Type server = assembly.GetType("ServerCharacters.ServerSide+PatchZNetOnNewConnection", true);
      Type utils = assembly.GetType("ServerCharacters.Utils", true);
      accountId = AccessTools.MethodDelegate<Func<string, string>>(
          AccessTools.Method(utils, "GetPlayerID"));

      harmony.Patch(AccessTools.Method(server, "Postfix"),
          prefix: new HarmonyMethod(typeof(EmergencyBackupRestore), nameof(StartIssuing)),
          postfix: new HarmonyMethod(typeof(EmergencyBackupRestore), nameof(RecordIssued)));
      harmony.Patch(AccessTools.Method(server, "deriveKey"),
          postfix: new HarmonyMethod(typeof(EmergencyBackupRestore), nameof(RecordKey)));
      harmony.Patch(AccessTools.Method(server, "onReceivedSignature"),
          prefix: new HarmonyMethod(typeof(EmergencyBackupRestore), nameof(ReadSignature)),
          transpiler: new HarmonyMethod(typeof(EmergencyBackupRestore), nameof(CompareWithSession)),
          finalizer: new HarmonyMethod(typeof(EmergencyBackupRestore), nameof(FinishRestore)));
      harmony.Patch(AccessTools.Method(server, "onReceivedProfile"),
          prefix: new HarmonyMethod(typeof(EmergencyBackupRestore), nameof(ForgetEndedSession)));
      harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Disconnect)),
          prefix: new HarmonyMethod(typeof(EmergencyBackupRestore), nameof(EndSession)));
      logger.LogInfo("Emergency backup restore enabled for ServerCharacters " +
          plugin.Metadata.Version + ".");
    }

    private static string Account(ISocket socket) {
      return socket == null ? null : accountId(socket.GetHostName());
    }

    private static void StartIssuing() {
      issuing = true;
      issued = 0;
    }

    private static void RecordKey(long time) {
      if (issuing) {
        issued = time;
      }
    }

    private static void RecordIssued(object[] __args) {
      issuing = false;
      ZNetPeer peer = __args[1] as ZNetPeer;
      if (peer == null || ZNet.instance == null || !ZNet.instance.IsServer()) {
        return;
      }
      // Zero means no key was derived during this issue, so the feature is switched off instead of
      // recording a key that could never match.
      if (issued == 0) {
        DisabledFeatures.Set("Emergency backup restore",
            "ServerCharacters issued a connection key without deriving it.");
        return;
      }
      string account = Account(peer.m_socket);
      if (account != null) {
        sessionKeys[peer] = new KeyValuePair<string, long>(account, issued);
      }
    }

    /// <summary>
    /// Runs before the original disconnect and moves the peer's key into endedKeys under its
    /// account.
    /// </summary>
    private static void EndSession(ZNet __instance, ZNetPeer peer) {
      if (!__instance.IsServer() || peer == null ||
          !sessionKeys.TryGetValue(peer, out KeyValuePair<string, long> session)) {
        return;
      }
      sessionKeys.Remove(peer);
      endedKeys[session.Key] = session.Value;
    }

    private static void ForgetEndedSession(ZRpc peerRpc) {
      string account = Account(peerRpc?.GetSocket());
      if (account != null) {
        endedKeys.Remove(account);
      }
    }

    /// <summary>
    /// Skips the first array of the signed package, opens the second as the signature content,
    /// skips two arrays and reads the key; a malformed package leaves restore null, so no backup is
    /// admitted.
    /// </summary>
    private static void ReadSignature(ZRpc peerRpc, byte[] signedProfile) {
      restore = null;
      try {
        ZPackage signed = new ZPackage(signedProfile);
        signed.ReadByteArray();
        ZPackage signatureContent = new ZPackage(signed.ReadByteArray());
        signatureContent.ReadByteArray();
        signatureContent.ReadByteArray();
        restore = new Restore {
          Account = Account(peerRpc?.GetSocket()),
          Key = signatureContent.ReadLong(),
        };
      } catch (Exception) {
      }
    }

    private static System.Collections.Generic.IEnumerable<CodeInstruction> CompareWithSession(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions) {
      return Transpilers.CallInstead(instructions,
          x => x.Calls(AccessTools.PropertyGetter(typeof(FileSystemInfo), nameof(FileSystemInfo.LastWriteTime))),
          AccessTools.Method(typeof(EmergencyBackupRestore), nameof(SavedBefore)), 1,
          "ServerCharacters' emergency backup age check changed.");
    }

    /// <summary>
    /// Stands in for the LastWriteTime read in the signature handler: a matching account and ended
    /// key marks the restore admitted and returns DateTime.MinValue, and any other case returns the
    /// file's real write time.
    /// </summary>
    private static DateTime SavedBefore(FileSystemInfo file) {
      Restore current = restore;
      if (current != null && current.Account != null &&
          endedKeys.TryGetValue(current.Account, out long key) && key == current.Key) {
        current.Admitted = true;
        logger.LogInfo("Restoring " + current.Account + "'s emergency backup from the connection that ended last.");
        return DateTime.MinValue;
      }
      return file.LastWriteTime;
    }

    /// <summary>
    /// The finalizer runs even when the handler throws; returning the exception unchanged keeps the
    /// handler's own failure behaviour.
    /// </summary>
    private static Exception FinishRestore(Exception __exception) {
      if (restore != null && restore.Admitted) {
        endedKeys.Remove(restore.Account);
      }
      restore = null;
      return __exception;
    }

    private sealed class Restore {
      internal string Account;
      internal long Key;
      internal bool Admitted;
    }
  }
}
