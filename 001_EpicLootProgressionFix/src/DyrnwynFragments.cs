/*
 * Makes each Dyrnwyn fragment something every account can get once, with the server deciding.
 * Clients catch fragment pickup clicks, champion deaths and location spawns, and send routed calls
 * to the server. The server checks distance and identity, reserves tip and blade fragments per
 * account in per-world records on disk, and sends back an offer. It later confirms the delivery
 * against the saved character. Hilt fragments skip reservation: they are dropped once per account,
 * guarded by a hashed global key. The lookup tables filled when the scene wakes are shared by
 * every handler.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using SoftReferenceableAssets;
using UnityEngine;

namespace EpicLootProgressionFix
{
  [HarmonyPatch]
  static partial class DyrnwynFragments
  {
    static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Dyrnwyn fragments");
    /// <summary>
    /// Maps a pickup prefab name to the item it yields. Several pickup prefabs may map to the same
    /// tip or blade item.
    /// </summary>
    static readonly Dictionary<string, string> PickupFragment = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Names of creature prefabs whose drop table contains the hilt fragment.
    /// </summary>
    static readonly HashSet<string> Champions = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Maps a champion spawner's prefab name to its trigger distance; the largest of these is the
    /// reach for hilt drops.
    /// </summary>
    static readonly Dictionary<string, float> ChampionSpawners = new Dictionary<string, float>(StringComparer.Ordinal);
    /// <summary>
    /// Champion ZDO ids already rewarded, so a repeated death report drops nothing more.
    /// </summary>
    static readonly HashSet<ZDOID> HandledKills = new HashSet<ZDOID>();
    /// <summary>
    /// Client-side time of the last take request for each pickup ZDO, used to throttle clicks.
    /// </summary>
    static readonly Dictionary<ZDOID, float> LastRequest = new Dictionary<ZDOID, float>();
    /// <summary>
    /// Records are cached for the world in recordsWorld; setting this to null forces a reload from
    /// disk.
    /// </summary>
    static DyrnwynFragmentRecords records;
    static long recordsWorld;

    /// <summary>
    /// Every peer registers these route names, so they must match on server and clients.
    /// </summary>
    const string TakeRpc = "EpicLootProgressionFix_DyrnwynTake";
    const string GrantRpc = "EpicLootProgressionFix_DyrnwynGrant";
    const string OfferRpc = "EpicLootProgressionFix_DyrnwynOffer";
    const string SavedRpc = "EpicLootProgressionFix_DyrnwynSaved";
    const string OverflowRpc = "EpicLootProgressionFix_DyrnwynOverflow";
    const string ResumeRpc = "EpicLootProgressionFix_DyrnwynResume";
    const string ChampionDiedRpc = "EpicLootProgressionFix_DyrnwynChampionDied";
    const string RestoreRpc = "EpicLootProgressionFix_DyrnwynRestorePickup";
    /// <summary>
    /// PickupReach is a straight-line distance from player to pickup; RestoreReach is a horizontal
    /// distance from player to location proxy.
    /// </summary>
    const float PickupReach = 10f;
    const float RestoreReach = 300f;
    internal const string AlreadyTaken = "You already took this fragment.";

    /// <summary>
    /// Runs after every ZRoutedRpc constructor, so the handlers exist on the server and on clients
    /// alike.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
    static class Registration
    {
      static void Postfix(ZRoutedRpc __instance)
      {
        __instance.Register<ZDOID>(TakeRpc, ReceiveTake);
        __instance.Register<ZDOID>(GrantRpc, ReceiveGrant);
        __instance.Register<string, string, long>(OfferRpc, ReceiveOffer);
        __instance.Register<string>(SavedRpc, ReceiveSaved);
        __instance.Register<string>(OverflowRpc, ReceiveOverflow);
        __instance.Register(ResumeRpc, Resume);
        __instance.Register<ZDOID, Vector3>(ChampionDiedRpc, ReceiveChampionDied);
        __instance.Register<ZDOID>(RestoreRpc, ReceiveRestore);
      }
    }

    /// <summary>
    /// Runs last among postfixes, so prefabs added or changed by earlier patches are seen. It
    /// throws when a source is absent, so a missing piece fails loudly at startup.
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void FindSources(ZNetScene __instance)
    {
      PickupFragment.Clear();
      Champions.Clear();
      ChampionSpawners.Clear();
      foreach (GameObject prefab in __instance.m_prefabs)
      {
        if (prefab == null) continue;
        Pickable pickable = prefab.GetComponent<Pickable>();
        string item = pickable != null && pickable.m_itemPrefab != null ? pickable.m_itemPrefab.name : null;
        // The key is the pickup's prefab name and the value is the item name.
        if (item == "DyrnwynTipFragment" || item == "DyrnwynBladeFragment") PickupFragment[prefab.name] = item;
        CharacterDrop characterDrop = prefab.GetComponent<CharacterDrop>();
        if (characterDrop != null && characterDrop.m_drops.Any(drop => drop.m_prefab != null && drop.m_prefab.name == "DyrnwynHiltFragment"))
          Champions.Add(prefab.name);
      }
      // A second pass is needed because spawners are matched against the champion names found in
      // the first pass.
      foreach (GameObject prefab in __instance.m_prefabs)
      {
        CreatureSpawner spawner = prefab != null ? prefab.GetComponent<CreatureSpawner>() : null;
        if (spawner != null && spawner.m_creaturePrefab != null && Champions.Contains(spawner.m_creaturePrefab.name))
          ChampionSpawners[prefab.name] = spawner.m_triggerDistance;
      }
      // For example, if only the tip pickup exists, ContainsValue for the blade is false and the
      // scene wake throws.
      if (!PickupFragment.ContainsValue("DyrnwynTipFragment") || !PickupFragment.ContainsValue("DyrnwynBladeFragment") || Champions.Count == 0 || ChampionSpawners.Count == 0)
        throw new InvalidOperationException("The Dyrnwyn fragment pickups, champion or champion spawner are missing.");
    }
    static string Name(GameObject gameObject) => Utils.GetPrefabName(gameObject);
    static bool IsFragmentPickup(Pickable pickable) => pickable.m_itemPrefab != null &&
      (pickable.m_itemPrefab.name == "DyrnwynTipFragment" || pickable.m_itemPrefab.name == "DyrnwynBladeFragment");
    /// <summary>
    /// On a host, the call is routed to its own session, so the same server handler runs locally. A
    /// client with no server peer sends nothing.
    /// </summary>
    static void ToServer(string method, params object[] parameters)
    {
      if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
      if (ZNet.instance.IsServer()) ZRoutedRpc.instance.InvokeRoutedRPC(ZDOMan.GetSessionID(), method, parameters);
      else { ZNetPeer server = ZNet.instance.GetServerPeer(); if (server != null) ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, method, parameters); }
    }
    /// <summary>
    /// True only when the sender is the server, or this host itself.
    /// </summary>
    static bool FromServer(long sender) => ZNet.instance != null &&
      (ZNet.instance.IsServer() ? sender == ZDOMan.GetSessionID() : ZNet.instance.GetServerPeer()?.m_uid == sender);
    /// <summary>
    /// Loads records once per world. With no file, it rebuilds them from the item-activity journal
    /// in ordinal file order and saves them at once, so the journal is read only the first time.
    /// </summary>
    static DyrnwynFragmentRecords Records()
    {
      long world = ZNet.instance.GetWorldUID();
      if (records != null && recordsWorld == world) return records;
      // Cleared before loading, so a failing parse leaves no other world's records cached.
      records = null;
      string path = RecordsPath(world);
      if (File.Exists(path)) records = DyrnwynFragmentRecords.Parse(File.ReadAllText(path));
      else
      {
        string directory = Path.Combine(SaveDirectory, "item-activity", world.ToString(CultureInfo.InvariantCulture));
        records = DyrnwynFragmentRecords.FromJournal(Directory.Exists(directory)
          ? Directory.EnumerateFiles(directory, "*.jsonl", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal)
              .SelectMany(File.ReadLines)
          : Enumerable.Empty<string>(), out int unreadable);
        Save(path, records);
        Log.LogInfo("Dyrnwyn fragment records started from the item journal: " +
          $"{records.Count("DyrnwynTipFragment")} tip, {records.Count("DyrnwynBladeFragment")} blade and " +
          $"{records.Count("DyrnwynHiltFragment")} hilt" +
          (unreadable > 0 ? $"; {unreadable} unreadable journal lines skipped." : "."));
      }
      recordsWorld = world;
      return records;
    }
    static string SaveDirectory => CharacterCheckpoints.Available ? CharacterCheckpoints.PrivateSaveDirectory() : Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy);
    static string RecordsPath(long world) => Path.Combine(SaveDirectory, "dyrnwyn-fragments", world.ToString(CultureInfo.InvariantCulture) + ".json");
    static void Save(string path, DyrnwynFragmentRecords saved)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      WholeFile.Replace(path, Encoding.UTF8.GetBytes(saved.Serialize()), dataDurable: true);
    }
    /// <summary>
    /// Deterministic key from world, fragment and account: "dyrnwyn_" plus 64 lowercase hex
    /// characters. The same key serves as a global key and as the value name in character saves.
    /// </summary>
    static string GrantKey(string fragment, string account)
    {
      using SHA256 sha = SHA256.Create();
      byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(
        ZNet.instance.GetWorldUID() + "|" + fragment + "|" + account));
      return "dyrnwyn_" + BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Returns ZDOID.None when the fragment is recorded or its global key is already set. Otherwise
    /// it spawns the item, stores its data in the ZDO and sets the key before returning, so a
    /// second call for the same pair drops nothing.
    /// </summary>
    static ZDOID DropOnce(string fragment, string account, Vector3 position)
    {
      string key = GrantKey(fragment, account);
      if (Records().Has(fragment, account) || ZoneSystem.instance.GetGlobalKey(key)) return ZDOID.None;
      ItemDrop item = UnityEngine.Object.Instantiate(ObjectDB.instance.GetItemPrefab(fragment), position, Quaternion.identity).GetComponent<ItemDrop>();
      ItemDrop.OnCreateNew(item, false);
      ZNetView stored = item.GetComponent<ZNetView>();
      ItemDrop.SaveToZDO(item.m_itemData, stored.GetZDO(), -1);
      ZoneSystem.instance.SetGlobalKey(key);
      return stored.GetZDO().m_uid;
    }
    /// <summary>
    /// Runs only on a ready server with a scene. Exceptions are logged by base message and not
    /// rethrown out of the RPC handler.
    /// </summary>
    static void Server(string action, Action run)
    {
      if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNetScene.instance == null || !Plugin.Ready) return;
      try { run(); } catch (Exception exception) { Log.LogError(action + " failed: " + exception.GetBaseException().Message); }
    }
    static void ReceiveTake(long sender, ZDOID pickupId) => Server("A Dyrnwyn fragment pickup", () =>
    {
      ZDO pickup = ZDOMan.instance.GetZDO(pickupId);
      GameObject prefab = pickup != null ? ZNetScene.instance.GetPrefab(pickup.GetPrefab()) : null;
      // Rejects an unknown prefab, a failed Collector lookup, or a player more than 10 units from
      // the pickup.
      if (prefab == null || !PickupFragment.TryGetValue(prefab.name, out string fragment) ||
          !Collector(sender, out string account, out Vector3 place) || Vector3.Distance(place, pickup.GetPosition()) > PickupReach) return;
      long actor = Actor(sender);
      // An unknown character id of 0 is never given a reservation.
      if (actor == 0) return;
      DyrnwynFragmentRecords saved = Records();
      string key = GrantKey(fragment, account);
      // Already delivered: a None grant makes the client show the already-taken message.
      if (saved.Has(fragment, account) || ZoneSystem.instance.GetGlobalKey(key))
      { ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantRpc, ZDOID.None); return; }
      // The first take on an account reserves the fragment for this character id, and the
      // reservation is saved before any offer goes out.
      if (saved.Recipient(fragment, account) == 0) Persist(saved, () => saved.Reserve(fragment, account, actor));
      // Only the reserved character receives the key. For example, with actor 5 reserved and a
      // take from actor 7 on the same account, the offer carries an empty key.
      if (saved.Recipient(fragment, account) == actor) ZRoutedRpc.instance.InvokeRoutedRPC(sender, OfferRpc, fragment, key, actor);
      else ZRoutedRpc.instance.InvokeRoutedRPC(sender, OfferRpc, fragment, "", actor);
    });
    /// <summary>
    /// Returns the player id of the sender's character, using the local player for the host's own
    /// session. It returns 0 when the peer or its character ZDO is unknown.
    /// </summary>
    static long Actor(long sender)
    {
      if (sender == ZDOMan.GetSessionID())
        return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
      ZNetPeer peer = ZNet.instance.GetPeer(sender);
      return peer != null ? ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID) ?? 0L : 0L;
    }
    /// <summary>
    /// If the change or the save fails, the cache is dropped so the next Records call reloads from
    /// disk instead of keeping an unsaved change. The exception is rethrown to Server's log.
    /// </summary>
    static void Persist(DyrnwynFragmentRecords state, Action change)
    {
      try { change(); Save(RecordsPath(recordsWorld), state); }
      catch { records = null; throw; }
    }
    /// <summary>
    /// Only tip and blade fragments go through reservation and confirmation; the hilt does not.
    /// </summary>
    static bool Personal(string fragment) => fragment == "DyrnwynTipFragment" || fragment == "DyrnwynBladeFragment";
    [HarmonyPatch(typeof(Player), "OnSpawned"), HarmonyPostfix] static void Rejoin(Player __instance)
    { if (__instance == Player.m_localPlayer) ToServer(ResumeRpc); }
    static void Resume(long sender) => Server("Resuming Dyrnwyn deliveries", () =>
    {
      // Skipped while no records file exists, since Records would otherwise build one from the
      // journal on every join.
      if (!File.Exists(RecordsPath(ZNet.instance.GetWorldUID())) || !Collector(sender, out string account, out Vector3 place)) return;
      DyrnwynFragmentRecords saved = Records();
      if (saved.Recipient("DyrnwynTipFragment", account) != 0 || saved.Recipient("DyrnwynBladeFragment", account) != 0)
        ZNet.instance.StartCoroutine(ResumeWhenReady(sender, account));
    });
    /// <summary>
    /// Polls every 0.25 s for up to 15 s until the sender's character id is known. It gives up if
    /// the sender leaves or now maps to another account, then offers again each reserved fragment
    /// whose global key is not yet set.
    /// </summary>
    static IEnumerator ResumeWhenReady(long sender, string account)
    {
      float deadline = Time.realtimeSinceStartup + 15f;
      long actor;
      while ((actor = Actor(sender)) == 0)
      {
        if (Time.realtimeSinceStartup >= deadline || !Collector(sender, out string live, out Vector3 place) || live != account) yield break;
        yield return new WaitForSecondsRealtime(0.25f);
      }
      foreach (string fragment in new[] { "DyrnwynTipFragment", "DyrnwynBladeFragment" })
      {
        string key = GrantKey(fragment, account);
        if (Records().Recipient(fragment, account) == actor && !ZoneSystem.instance.GetGlobalKey(key))
          ZRoutedRpc.instance.InvokeRoutedRPC(sender, OfferRpc, fragment, key, actor);
      }
    }
    /// <summary>
    /// Used when the reserved character's inventory is full: the fragment is dropped one unit above
    /// the player. DropOnce's global key makes repeats return None.
    /// </summary>
    static void ReceiveOverflow(long sender, string fragment) => Server("Delivering a full bag's fragment", () =>
    {
      if (!Personal(fragment) || !Collector(sender, out string account, out Vector3 place)) return;
      long actor = Actor(sender);
      if (actor == 0 || Records().Recipient(fragment, account) != actor) return;
      ZRoutedRpc.instance.InvokeRoutedRPC(sender, GrantRpc, DropOnce(fragment, account, place + Vector3.up));
    });
    static void ReceiveSaved(long sender, string fragment) => Server("Confirming Dyrnwyn delivery", () =>
    {
      if (!Personal(fragment) || !Collector(sender, out string account, out Vector3 place)) return;
      long actor = Actor(sender);
      if (actor == 0 || Records().Recipient(fragment, account) != actor) return;
      // The host's own delivery, or one without readable saved characters, is finished at once;
      // other peers are checked against their saved character.
      if (sender == ZDOMan.GetSessionID() || !CharacterCheckpoints.Available) Finish(fragment, account, actor);
      else ZNet.instance.StartCoroutine(ConfirmSaved(ZNet.instance.GetPeer(sender), fragment, account, actor));
    });
    /// <summary>
    /// Every 0.5 s for up to 15 s, while the peer is connected and the reservation is unchanged,
    /// reads the peer's saved character. It finishes only when the player id matches and the value
    /// stored under the key equals the fragment. On timeout the reservation stays, so Resume can
    /// offer it again.
    /// </summary>
    static IEnumerator ConfirmSaved(ZNetPeer peer, string fragment, string account, long actor)
    {
      string key = GrantKey(fragment, account);
      float until = Time.realtimeSinceStartup + 15f;
      while (peer.m_rpc.IsConnected() && Time.realtimeSinceStartup < until && Records().Recipient(fragment, account) == actor)
      {
        PlayerProfile profile = CharacterCheckpoints.ReadSavedCharacter(peer);
        if (profile != null && profile.GetPlayerID() == actor && EnchantmentMigration.SavedCharacterValue(profile, key) == fragment)
        { Finish(fragment, account, actor); yield break; }
        yield return new WaitForSecondsRealtime(0.5f);
      }
    }
    /// <summary>
    /// Rechecks the recipient, because a coroutine may run after the reservation has already
    /// changed.
    /// </summary>
    static void Finish(string fragment, string account, long actor)
    {
      DyrnwynFragmentRecords state = Records();
      if (state.Recipient(fragment, account) == actor) Persist(state, () => state.Finish(fragment, account, actor));
    }

    /// <summary>
    /// Replaces interaction for fragment pickups: it always returns false with a false result, so
    /// the pickup is never taken locally. Held-key repeats and disabled pickups send nothing.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "Interact"), HarmonyPrefix]
    static bool TakeFragment(Pickable __instance, ZNetView ___m_nview, bool repeat, ref bool __result)
    {
      if (!IsFragmentPickup(__instance)) return true;
      __result = false;
      if (repeat || !___m_nview.IsValid() || __instance.GetEnabled == 0) return false;
      ZDOID id = ___m_nview.GetZDO().m_uid;
      // For example, a second click 0.4 s after the last request for the same pickup is ignored.
      if (LastRequest.TryGetValue(id, out float lastTime) && Time.time - lastTime < 1f) return false;
      LastRequest[id] = Time.time;
      ToServer(TakeRpc, id);
      return false;
    }

    /// <summary>
    /// Skipping RPC_Pick for fragment pickups leaves the world pickup in place for other players.
    /// </summary>
    [HarmonyPatch(typeof(Pickable), "RPC_Pick"), HarmonyPrefix]
    static bool KeepPickup(Pickable __instance) => !IsFragmentPickup(__instance);

    /// <summary>
    /// Runs only where a local player exists, and only for locations whose spawned instance
    /// contains a fragment pickup.
    /// </summary>
    [HarmonyPatch(typeof(LocationProxy), "SpawnLocation"), HarmonyPostfix]
    static void FindMissingPickups(LocationProxy __instance, bool __result, GameObject ___m_instance)
    {
      if (__result && ___m_instance && Plugin.Ready && ZNet.instance && !ZNet.instance.IsDedicated() &&
          ___m_instance.GetComponentsInChildren<Pickable>(true).Any(IsFragmentPickup))
        ToServer(RestoreRpc, __instance.GetComponent<ZNetView>().GetZDO().m_uid);
    }

    static void ReceiveRestore(long sender, ZDOID proxyId) => Server("Putting back a Dyrnwyn fragment pickup", () =>
    {
      ZDO proxy = ZDOMan.instance.GetZDO(proxyId);
      // The ZDO must be a location proxy, and the requesting player must be within 300 horizontal
      // units.
      if (proxy == null || proxy.GetPrefab() != StringExtensionMethods.GetStableHashCode(ZoneSystem.instance.m_locationProxyPrefab.name) ||
          !Collector(sender, out string account, out Vector3 player)) return;
      Vector3 position = proxy.GetPosition();
      // The zone must hold a placed location with the proxy's hash, within one unit of the proxy.
      if (Utils.DistanceXZ(player, position) > RestoreReach ||
          !DungeonInteriors.Locations(ZoneSystem.instance).TryGetValue(ZoneSystem.GetZone(position), out ZoneSystem.LocationInstance placed) ||
          !placed.m_placed || placed.m_location.Hash != proxy.GetInt(ZDOVars.s_location) ||
          Utils.DistanceXZ(placed.m_position, position) > 1f) return;
      List<ZDO> present = new List<ZDO>();
      ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(1, 0, false), present);
      // Exactly one matching proxy must be in the zone's sector; none or duplicates stop the
      // restore.
      if (present.Count(data => data.GetPrefab() == proxy.GetPrefab() && data.GetInt(ZDOVars.s_location) == placed.m_location.Hash &&
          Utils.DistanceXZ(data.GetPosition(), placed.m_position) <= 1f) != 1) return;
      SoftReference<GameObject> locationReference = placed.m_location.m_prefab;
      // The location prefab is loaded for its pickup layout and always released in finally.
      locationReference.Load();
      try
      {
        GameObject location = locationReference.Asset;
        foreach (Pickable source in location.GetComponentsInChildren<Pickable>(true).Where(IsFragmentPickup))
        {
          string prefabName = Name(source.gameObject);
          // A nested pickup may carry a different prefab name; it falls back to the first known
          // pickup prefab that yields the same item.
          if (!PickupFragment.ContainsKey(prefabName))
            prefabName = PickupFragment.First(pair => pair.Value == source.m_itemPrefab.name).Key;
          Quaternion rotation;
          // Places the pickup's local transform inside the location at the proxy's position and
          // rotation, giving its world position and rotation.
          Matrix4x4 matrix = SummonDungeonTravel.LocationMatrix(source.transform, location.transform, location.GetComponent<Location>(), position, proxy.GetRotation(), out rotation);
          Vector3 destination = matrix.GetColumn(3);
          List<ZDO> destinationZdos = new List<ZDO>();
          ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(destination), new SimulationDistance(1, 0, false), destinationZdos);
          int destinationHash = StringExtensionMethods.GetStableHashCode(prefabName);
          // A pickup of that prefab within 2 units means it is still present, so nothing is
          // created.
          if (destinationZdos.Any(data => data.GetPrefab() == destinationHash && Vector3.Distance(data.GetPosition(), destination) < 2f)) continue;
          ZNetView prefab = ZNetScene.instance.GetPrefab(destinationHash).GetComponent<ZNetView>();
          // Creates a bare ZDO with the prefab's persistence, type and distance flags, so peers
          // build it like any spawned object.
          ZDO data = ZDOMan.instance.CreateNewZDO(destination, destinationHash);
          data.SetPrefab(destinationHash);
          data.Persistent = prefab.m_persistent;
          data.Type = prefab.m_type;
          data.Distant = prefab.m_distant;
          data.SetRotation(rotation);
        }
      }
      finally { locationReference.Release(); }
    });

    /// <summary>
    /// Removes the native hilt drop so that hilt fragments come only from the server's per-account
    /// grants.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void RemoveNativeHilt(List<KeyValuePair<GameObject, int>> __result) =>
      __result?.RemoveAll(drop => drop.Key != null && drop.Key.name == "DyrnwynHiltFragment");

    /// <summary>
    /// Runs on the peer that simulates the champion, before drops are made, and reports its center
    /// point to the server.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "OnDeath"), HarmonyPrefix]
    static void ReportChampionDeath(CharacterDrop __instance, bool ___m_dropsEnabled)
    {
      ZNetView view = __instance.GetComponent<ZNetView>();
      if (!___m_dropsEnabled || view == null || !view.IsValid() || !Champions.Contains(Name(__instance.gameObject))) return;
      Character character = __instance.GetComponent<Character>();
      ToServer(ChampionDiedRpc, view.GetZDO().m_uid,
        character != null ? character.GetCenterPoint() : __instance.transform.position + Vector3.up);
    }
    static void ReceiveChampionDied(long sender, ZDOID championId, Vector3 center) => Server("The Dyrnwyn champion's death", () =>
    {
      ZDO champion = ZDOMan.instance.GetZDO(championId);
      GameObject prefab = champion != null ? ZNetScene.instance.GetPrefab(champion.GetPrefab()) : null;
      // The sender must own the champion's ZDO, and HandledKills lets each kill pay out once.
      if (prefab == null || !Champions.Contains(prefab.name) || champion.GetOwner() != sender || !HandledKills.Add(championId)) return;
      // For example, with a reach of 20, a player 25 units away gets no hilt.
      float reach = ChampionSpawners.Values.Max();
      Vector3 place = champion.GetPosition();
      IEnumerable<long> peers = ZNet.instance.GetPeers().Where(peer => peer.IsReady()).Select(peer => peer.m_uid);
      // Every ready peer plus the server's own session is checked; each one in reach gets one hilt
      // through DropOnce at the champion's position.
      foreach (long account in peers.Concat(new[] { ZDOMan.GetSessionID() }))
        if (Collector(account, out string name, out Vector3 position) && Vector3.Distance(position, place) <= reach)
          DropOnce("DyrnwynHiltFragment", name, place + Vector3.up);
    });

    /// <summary>
    /// The account and position of a peer, or of the host's own player for its own session (its
    /// player id stands for the account). False for an unknown or not yet ready peer.
    /// </summary>
    static bool Collector(long sender, out string account, out Vector3 place)
    {
      account = null;
      place = default;
      if (sender == ZDOMan.GetSessionID())
      {
        if (!Player.m_localPlayer) return false;
        account = Player.m_localPlayer.GetPlayerID().ToString(CultureInfo.InvariantCulture);
        place = Player.m_localPlayer.transform.position;
        return true;
      }
      ZNetPeer peer = ZNet.instance.GetPeer(sender);
      if (peer == null || !peer.IsReady()) return false;
      // The account is the one ServerCharacters saves under, when it is installed.
      account = CharacterCheckpoints.PrivatePeerIdentity(peer.m_rpc, out string saved, out _, out _) ? saved : peer.m_socket.GetHostName();
      place = peer.m_refPos;
      return true;
    }

    /// <summary>
    /// Client side: an offer for this character puts the fragment in the bag and records its key in
    /// the character, saves and reports it; a full bag asks the server to drop it instead. An offer
    /// with no key means another character of the account holds the reservation.
    /// </summary>
    static void ReceiveOffer(long sender, string fragment, string key, long actor)
    {
      Player player = Player.m_localPlayer;
      if (!FromServer(sender) || !player || player.GetPlayerID() != actor || !Personal(fragment)) return;
      if (key.Length == 0) { player.Message(MessageHud.MessageType.Center, "Another of your characters holds this fragment."); return; }
      // A repeated offer after an unconfirmed delivery only saves and reports again.
      if (!player.m_customData.ContainsKey(key))
      {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(fragment);
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_worldLevel = Game.m_worldLevel;
        if (!player.GetInventory().AddItem(item)) { ToServer(OverflowRpc, fragment); return; }
        player.m_customData[key] = fragment;
        player.ShowPickupMessage(item, 1);
      }
      CharacterCheckpoints.SaveBeforeAction(_ => ToServer(SavedRpc, fragment));
    }

    /// <summary>
    /// Client side: messages not from the server are ignored. A None drop shows the already-taken
    /// text; otherwise the dropped item is picked up.
    /// </summary>
    static void ReceiveGrant(long sender, ZDOID drop)
    {
      Player player = Player.m_localPlayer;
      if (!FromServer(sender) || !player) return;
      if (drop.IsNone()) player.Message(MessageHud.MessageType.Center, AlreadyTaken);
      else player.StartCoroutine(HarvestOutputPickup.Pickup(player, new List<ZDOID> { drop }));
    }

    /// <summary>
    /// Sets the respawn time to one in-game day in minutes; for example, an 1800 s day gives 30.
    /// </summary>
    [HarmonyPatch(typeof(CreatureSpawner), "Awake"), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    static void ReturnDaily(CreatureSpawner __instance)
    {
      if (ChampionSpawners.ContainsKey(Name(__instance.gameObject)))
        __instance.m_respawnTimeMinuts = EnvMan.instance.m_dayLengthSec / 60f;
    }
    /// <summary>
    /// True for champion spawner prefab names collected in FindSources.
    /// </summary>
    internal static bool ReturnsDaily(string spawner) => ChampionSpawners.ContainsKey(spawner);
  }
}
