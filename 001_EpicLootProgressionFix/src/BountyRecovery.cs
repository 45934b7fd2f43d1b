/*
 * Brings back the local player's open bounties that have nothing left in the world. When the
 * player spawns, a coroutine gathers their active, unslain bounties and asks the server which of
 * them have no matching spawner or creature. A host answers this directly, and a client asks over
 * a request/reply RPC pair. The server answers by scanning every known world object for spawners
 * and creatures that carry a bounty identity or sit at a bounty's position. The client creates a
 * new spawner for each reported ID, and after a conclusive answer it records the world UID in the
 * player's custom data so the check is not repeated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using EpicLoot.Adventure;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  // Looks for the local player's open bounties that have nothing left in the world, once per world,
  // and creates a new spawner for each of them at its stored position.
  internal static class BountyRecovery
  {
    private const string RequestRpc = "valheim.epiclootprogressionfix.bounty-recovery";
    private const string ReplyRpc = "valheim.epiclootprogressionfix.bounty-recovery-reply";
    private const string CheckedKey = "valheim.epiclootprogressionfix.bounty-recovery";
    private const float ReplySeconds = 30f;
    /// <summary>
    /// Upper bound on a bounty count read from a package on either side; a larger or negative count
    /// is rejected before any list is allocated.
    /// </summary>
    private const int MaxBounties = 10000;
    /// <summary>
    /// Request ID counter; each client query takes the next value, so a late reply to an earlier
    /// query never fills a newer query's slot.
    /// </summary>
    private static int lastRequest;
    /// <summary>
    /// Player whose recovery coroutine is running; Spawned ignores another spawn of that player
    /// until the coroutine clears it.
    /// </summary>
    private static Player? recovering;
    /// <summary>
    /// Stable hashes of every scene prefab with a Character component, built on the first
    /// server-side scan and reused afterwards.
    /// </summary>
    private static HashSet<int>? creatures;
    private static Action<BountyInfo, Vector3> createSpawner = null!;
    private static ManualLogSource log = null!;
    /// <summary>
    /// ZDO key under which RememberIdentity stores the bounty ID on spawners, so Missing can match
    /// a spawner without comparing positions.
    /// </summary>
    private static readonly int SpawnerIdentity =
      "valheim.epiclootprogressionfix.bounty-id".GetStableHashCode();
    private static readonly int SpawnerPrefab = "EL_SpawnController".GetStableHashCode();
    /// <summary>
    /// Key whose byte array marks a spawner holding bounty data, used to position-match spawners
    /// that lack the stored identity.
    /// </summary>
    private static readonly int SpawnerBountyKey = "bount_spawn".GetStableHashCode();
    /// <summary>
    /// Reflected access to ZDOMan's private map of all known world objects, which Missing iterates.
    /// </summary>
    private static readonly AccessTools.FieldRef<ZDOMan, Dictionary<ZDOID, ZDO>> Objects =
      AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZDOID, ZDO>>("m_objectsByID");
    /// <summary>
    /// Pending client queries by request ID: default (null Ids) means waiting, and Receive fills in
    /// the IDs and the conclusive flag.
    /// </summary>
    private static readonly
      Dictionary<int, (List<string>? Ids, bool Conclusive)> replies = new Dictionary<int, (List<string>? Ids, bool Conclusive)>();

    /// <summary>
    /// Resolves EpicLoot's spawn controller by name, throwing at startup if it is absent. It binds
    /// CreateForBounty as a delegate and installs postfixes for identity tagging, the recovery
    /// trigger and RPC registration.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony, ManualLogSource logger)
    {
      log = logger;
      var spawning = typeof(BountyInfo).Assembly.GetType(
        "EpicLoot.Adventure.AdventureSpawnController", throwOnError: true)!;
      createSpawner = AccessTools.MethodDelegate<Action<BountyInfo, Vector3>>(
        AccessTools.Method(spawning, "CreateForBounty"));
      harmony.Patch(AccessTools.Method(spawning, "SetBounty"),
        postfix: new(typeof(BountyRecovery), nameof(RememberIdentity)));

      harmony.Patch(AccessTools.Method(typeof(Game), nameof(Game.SpawnPlayer)),
        postfix: new(typeof(BountyRecovery), nameof(Spawned)));
      harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
        postfix: new(typeof(BountyRecovery), nameof(Register)));
    }

    /// <summary>
    /// Runs after SetBounty; only the ZDO owner writes, so the peer controlling the spawner tags
    /// it.
    /// </summary>
    private static void RememberIdentity(Component __instance, BountyInfo __0)
    {
      var view = __instance.GetComponent<ZNetView>();
      if (view && view.IsValid() && view.IsOwner()) view.GetZDO().Set(SpawnerIdentity, __0.ID);
    }

    private static void Spawned()
    {
      var player = Player.m_localPlayer;
      // Skipped on a dedicated server, which has no local player, and when this world is already
      // listed as checked for the player.
      if (player == null || player == recovering || ZNet.instance == null
        || ZNet.instance.IsDedicated() || Checked(player)) return;
      player.StartCoroutine(Recover(player));
    }

    private static string World => ZNet.instance.GetWorldUID().ToString();

    /// <summary>
    /// The stored value is a comma-separated list of world UIDs; the world counts as checked only
    /// when its exact UID is an entry.
    /// </summary>
    private static bool Checked(Player player) =>
      player.m_customData.TryGetValue(CheckedKey, out var checkedWorlds)
      && checkedWorlds.Split(',').Contains(World);

    private static IEnumerator Recover(Player player)
    {
      recovering = player;
      var owner = player.GetPlayerID();
      var bounties = PlayerExtensions_Adventure.GetAdventureSaveData(player).Bounties
        .Where(bounty => bounty.PlayerID == owner
          && bounty.State == BountyState.Active && !bounty.Slain)
        .ToList();
      var missing = new List<string>();
      var conclusive = true;
      // With no open bounties the query is skipped, and the empty missing list leads straight to
      // marking the world as checked.
      if (bounties.Count > 0)
      {
        List<string>? reply = null;
        yield return Query(owner, bounties,
          (ids, complete) => { reply = ids; conclusive = complete; });
        // A null reply means no server peer, a timeout, or a server without a loaded ledger; the
        // world stays unmarked so the next spawn retries.
        if (reply == null)
        {
          log.LogWarning("The server did not report which open bounties have " +
            "nothing left in the world; they are checked again on the next join.");
          recovering = null;
          yield break;
        }
        missing = reply;
      }
      // Save data is fetched again and each ID re-validated, since a bounty may have been finished
      // or slain during the wait of up to thirty seconds.
      var data = PlayerExtensions_Adventure.GetAdventureSaveData(player);
      foreach (var id in missing)
      {
        var bounty = data.GetBountyInfoByID(id);
        if (bounty == null || bounty.PlayerID != owner || bounty.State != BountyState.Active
          || bounty.Slain) continue;
        var position = bounty.Position;
        createSpawner(bounty, position);
        log.LogInfo($"Restored lost bounty {bounty.ID}, {bounty.TargetName}, at " +
          $"({position.x:0}, {position.z:0}); its target appears when someone comes near.");
      }
      // A conclusive answer marks this world as checked for the player.
      if (conclusive)
      {
        // Appends this world's UID; with "111" stored and world 222, the value becomes "111,222".
        player.m_customData.TryGetValue(CheckedKey, out var done);
        player.m_customData[CheckedKey] =
          string.IsNullOrEmpty(done) ? World : done + "," + World;
      }
      recovering = null;
    }
    /// <summary>
    /// Reports the missing IDs and the conclusive flag through onReply; when no answer arrives,
    /// onReply is not called and the caller's reply stays null.
    /// </summary>
    private static IEnumerator Query(long owner, List<BountyInfo> bounties,
      Action<List<string>?, bool> onReply)
    {
      // Bounty IDs must be unique here, since ToDictionary throws on a duplicate key.
      var positions = bounties.ToDictionary(
        bounty => bounty.ID, bounty => bounty.Position);
      // A host answers its own query in place, without any RPC.
      if (ZNet.instance.IsServer())
      {
        var ids = Missing(owner, positions, out var complete);
        onReply(ids, complete);
        yield break;
      }

      var server = ZNet.instance.GetServerPeer();
      if (server == null) yield break;
      var id = ++lastRequest;
      // The slot exists before sending, so Receive accepts only replies to IDs still waiting.
      replies[id] = default;
      var package = new ZPackage();
      package.Write(owner);
      package.Write(positions.Count);
      foreach (var entry in positions)
      {
        package.Write(entry.Key);
        package.Write(entry.Value);
      }
      server.m_rpc.Invoke(RequestRpc, id, package);
      var deadline = Time.realtimeSinceStartup + ReplySeconds;
      // Polls once per frame until the slot is filled, removed by a failure reply, or thirty
      // seconds of real time pass.
      while (replies.TryGetValue(id, out var pending) && pending.Ids == null
        && Time.realtimeSinceStartup < deadline) yield return null;
      replies.TryGetValue(id, out var reply);
      replies.Remove(id);
      if (reply.Ids != null) onReply(reply.Ids, reply.Conclusive);
    }
    /// <summary>
    /// Runs for each new connection: the server registers the request handler on the client's peer,
    /// and a client registers the reply handler on its server peer.
    /// </summary>
    private static void Register(ZNet __instance, ZNetPeer peer)
    {
      if (__instance.IsServer())
      {
        peer.m_rpc.Register<int, ZPackage>(RequestRpc, Answer);
      }
      else
      {
        peer.m_rpc.Register<int, ZPackage>(ReplyRpc,
          Receive);
      }
    }

    /// <summary>
    /// Answers only fully connected peers. It writes back the conclusive flag, the count and the
    /// IDs, and a count of -1 signals that no scan was possible.
    /// </summary>
    private static void Answer(ZRpc rpc, int id, ZPackage request)
    {
      var peer = ZNet.instance.GetPeers().Find(candidate => candidate.m_rpc == rpc);
      if (peer?.IsReady() != true) return;
      var requestPlayer = request.ReadLong();
      var count = request.ReadInt();
      if (count < 0 || count > MaxBounties) return;
      var positions = new Dictionary<string, Vector3>();
      for (var index = 0; index < count; index++)
        positions[request.ReadString()] = request.ReadVector3();
      var ids = Missing(requestPlayer, positions, out var complete);
      var package = new ZPackage();
      package.Write(complete);
      package.Write(ids?.Count ?? -1);
      if (ids != null) foreach (var bounty in ids) package.Write(bounty);
      rpc.Invoke(ReplyRpc, id, package);
    }

    /// <summary>
    /// Accepts a reply only from the server peer and only for a request still waiting.
    /// </summary>
    private static void Receive(ZRpc rpc, int id, ZPackage package)
    {
      if (ZNet.instance?.GetServerPeer()?.m_rpc != rpc
        || !replies.TryGetValue(id, out var pending) || pending.Ids != null) return;
      var complete = package.ReadBool();
      var count = package.ReadInt();
      // Removing the slot ends Query's wait at once without a result.
      if (count < 0)
      {
        replies.Remove(id);
        return;
      }
      // An oversized count leaves the slot waiting, so Query gives up at its deadline.
      if (count > MaxBounties) return;
      var ids = new List<string>(count);
      for (var index = 0; index < count; index++) ids.Add(package.ReadString());
      replies[id] = (ids, complete);
    }
    /// <summary>
    /// Starts with every requested ID unmatched and removes the accounted ones: target kills in the
    /// ledger, spawners by stored identity or position, and non-add creatures by identity or bounty
    /// data. Returns null when EpicLoot's ledger is not loaded.
    /// </summary>
    private static List<string> Missing(
      long owner, Dictionary<string, Vector3> positions, out bool complete)
    {
      complete = false;
      var stopwatch = Stopwatch.StartNew();
      var unmatched = new HashSet<string>(positions.Keys);
      var ledger = BountyManagmentSystem.Instance?.BountyLedger;
      if (ledger == null)
      {
        log.LogWarning("EpicLoot's bounty ledger is not loaded; no lost bounty is restored.");
        return null!;
      }

      // A bounty whose target was killed is not lost.
      foreach (var log in ledger.GetAllKillLogs(owner)
        ?? new List<EpicLoot.Adventure.Feature.BountyKillLog>())
      {
        // Kill entries for adds are ignored; only a kill of the bounty target itself accounts for
        // the bounty.
        if (!log.IsAdd) unmatched.Remove(log.BountyID);
      }

      creatures ??= new HashSet<int>(
        from prefab in ZNetScene.instance.m_prefabs
        where prefab.GetComponent<Character>()
        select prefab.name.GetStableHashCode());
      var anchored = false;
      foreach (var zdo in Objects(ZDOMan.instance).Values)
      {
        // Stops scanning once every bounty is matched.
        if (unmatched.Count == 0) break;
        var prefab = zdo.GetPrefab();
        if (prefab == SpawnerPrefab)
        {
          var identity = zdo.GetString(SpawnerIdentity, "");
          if (identity.Length > 0) unmatched.Remove(identity);
          // A spawner without a stored identity is matched by its position.
          else if (zdo.GetByteArray(SpawnerBountyKey) != null)
          {
            var position = zdo.GetPosition();
            foreach (var bounty in positions)
            {
              // A squared distance below 0.01 means within 0.1 units; every bounty at that spot is
              // cleared, and any such match sets anchored.
              if ((bounty.Value - position).sqrMagnitude < 0.01f && unmatched.Remove(bounty.Key))
                anchored = true;
            }
          }
        }
        else if (creatures.Contains(prefab) && !zdo.GetBool(BountyCreature.IsAddKey))
        {
          var identity = zdo.GetString(BountyCreature.IdKey, "");
          // A creature without a stored identity is matched through its bounty data.
          if (identity.Length == 0 && BountyCreature.TryRead(zdo, out var bounty)) identity = bounty.ID;
          if (identity.Length > 0) unmatched.Remove(identity);
        }
      }

      // Keeps the request's order rather than the set's.
      var missing = positions.Keys.Where(unmatched.Contains).ToList();
      BountyRecovery.log.LogInfo($"Checked {positions.Count} open bounties of player " +
        $"{owner} in {stopwatch.ElapsedMilliseconds} ms; {missing.Count} have " +
        "nothing left in the world.");
      // A positional match leaves the answer inconclusive.
      complete = !anchored;
      return missing;
    }
  }
}
