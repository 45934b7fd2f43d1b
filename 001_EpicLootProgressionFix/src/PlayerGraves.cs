/*
 * Sends a client's player-grave objects straight to the server when a grave is set up and at
 * logout, without waiting for the regular sync. Send packs valid objects into one or more ZDOData
 * packages, records their revisions on the server peer, and removes them from the client change
 * queue. At logout, every change still waiting in that queue is sent along with the graves.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class PlayerGraves
{
  /// <summary>
  /// Stable hash of the grave prefab name, compared with a ZDO's prefab hash.
  /// </summary>
  internal static readonly int Prefab = StringExtensionMethods.GetStableHashCode("Player_tombstone");
  internal static bool IsPlayerGrave(ZDO data) => data.GetPrefab() == Prefab;
}

internal static class GraveDelivery
{
  /// <summary>
  /// A package is sent once it reaches this many bytes; the check runs after each write, so a
  /// package can exceed the limit by one object.
  /// </summary>
  private const int PackageSize = 65536;
  private static readonly AccessTools.FieldRef<ZDOMan, List<ZDOMan.ZDOPeer>> Peers = AccessTools.FieldRefAccess<ZDOMan, List<ZDOMan.ZDOPeer>>("m_peers");
  private static readonly AccessTools.FieldRef<ZDOMan, HashSet<ZDOID>> ClientChanges = AccessTools.FieldRefAccess<ZDOMan, HashSet<ZDOID>>("m_clientChangeQueue");

  [HarmonyPatch(typeof(TombStone), nameof(TombStone.Setup))]
  private static class Made
  {
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(TombStone __instance)
    {
      // Runs last among the Setup postfixes, and only the grave's owner sends it.
      if (__instance.GetComponent<ZNetView>()?.GetZDO() is { } data && data.IsOwner()) Send([data]);
    }
  }

  [HarmonyPatch(typeof(Game), nameof(Game.Shutdown))]
  private static class Logout
  {
    /// <summary>
    /// First priority, so the objects go out before other shutdown handling runs.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix()
    {
      ZDOMan? manager = ZDOMan.instance;
      if (manager is null || !ZNet.instance || ZNet.instance.IsServer()) return;
      // Owned graves plus all queued changes; null lookups are skipped in Send.
      Send([.. OwnGraves().Concat(ClientChanges(manager).Select(manager.GetZDO))]);
    }
  }

  private static void Send(List<ZDO> objects)
  {
    ZDOMan manager = ZDOMan.instance;
    if (!ZNet.instance || ZNet.instance.IsServer() || manager is null) return;
    // Treats the first ZDO peer as the server connection and stops if its socket is closed.
    ZDOMan.ZDOPeer? server = Peers(manager).FirstOrDefault();
    if (server?.m_peer?.m_socket is not { } socket || !socket.IsConnected()) return;

    ZPackage? package = null;
    var writer = new ZPackage();
    int sent = 0;
    foreach (ZDO data in objects)
    {
      // Skips null or invalid objects and those ShouldSend reports the server peer already has.
      if (data == null || !data.IsValid() || !server.ShouldSend(data)) continue;
      if (package is null)
      {
        package = new ZPackage();
        package.Write(0);
      }
      package.Write(data.m_uid);
      package.Write(data.OwnerRevision);
      package.Write(data.DataRevision);
      package.Write(data.GetOwner());
      package.Write(data.GetPosition());
      writer.Clear();
      data.Serialize(writer);
      package.Write(writer);
      // Records the sent revisions on the server peer so later ShouldSend checks treat the object
      // as sent.
      server.m_zdos[data.m_uid] = new ZDOMan.ZDOPeer.PeerZDOInfo(data.DataRevision, data.OwnerRevision, Time.time);
      ClientChanges(manager).Remove(data.m_uid);
      sent++;
      if (package.Size() >= PackageSize)
      {
        Finish(server, package);
        package = null;
      }
    }
    if (package is not null) Finish(server, package);
    if (sent == 0) return;
    // Flushes so the packages leave before shutdown can close the socket; nothing is flushed or
    // logged when no object was sent.
    socket.Flush();
    ZLog.Log($"Sent {sent} waiting object{(sent == 1 ? "" : "s")} to the server directly.");
  }

  /// <summary>
  /// Ends the package with ZDOID.None after its last object, then sends it through the server's
  /// ZDOData RPC.
  /// </summary>
  private static void Finish(ZDOMan.ZDOPeer server, ZPackage package)
  {
    package.Write(ZDOID.None);
    server.m_peer.m_rpc.Invoke("ZDOData", package);
  }

  private static IEnumerable<ZDO> OwnGraves()
  {
    // Only graves loaded in the scene whose ZDO this client owns.
    return Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
      .Select(static grave => grave.GetComponent<ZNetView>()?.GetZDO())
      .Where(static grave => grave != null && grave.IsOwner());
  }
}
