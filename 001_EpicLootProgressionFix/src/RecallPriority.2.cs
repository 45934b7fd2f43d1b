/*
 * Keeps a thrown recall weapon reserved for its thrower and brings it back to that player. Reserve
 * writes the thrower's player id, owning peer and a deadline into the item's ZDO. Reservation
 * reads them back, and each pickup and ownership prefix consults it to refuse anyone else. The
 * replacement "el-wr" RPC handler and the Load postfix both lead to ReturnToThrower, which runs
 * one Return coroutine per ZDOID tracked in Returning. A pickup by the thrower then starts
 * EquipReturnedWeapon.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
  internal static class RecallPriority
  {
    /// <summary>
    /// Network-time length of both the re-equip window after pickup and Return's wait for a drop
    /// whose ZDO is missing.
    /// </summary>
    internal const float ReservationSeconds = 5f;

    /// <summary>
    /// ZDO keys on the dropped item: the thrower's player id, the peer id owning the thrower's ZDO,
    /// and the reservation end in ticks of network time.
    /// </summary>
    private const string PlayerKey = "elpf_recall_player";
    private const string PeerKey = "elpf_recall_peer";
    private const string DeadlineKey = "elpf_recall_until";

    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
      AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
      AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
    /// <summary>
    /// Patches are applied by hand; the prefixes returning false skip the original method when a
    /// reservation forbids the action.
    /// </summary>
    internal static void Initialize(Harmony harmony)
    {
      harmony.Patch(AccessTools.Method(typeof(RecallWeapon_Projectile_SpawnOnHit_Patch), "IssueItemRecall"),
        prefix: new HarmonyMethod(typeof(RecallPriority), nameof(Reserve)));
      harmony.Patch(AccessTools.Method(typeof(RPC_WeaponRecall_Player_Awake_Patch), "Postfix"),
        prefix: new HarmonyMethod(typeof(RecallPriority), nameof(RegisterRecall)));

      harmony.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.CanPickup)),
        prefix: new HarmonyMethod(typeof(RecallPriority), nameof(CanPickup)));
      harmony.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Pickup)),
        prefix: new HarmonyMethod(typeof(RecallPriority), nameof(AllowItemPickup)));
      harmony.Patch(AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Pickup)),
        prefix: new HarmonyMethod(typeof(RecallPriority), nameof(AllowHumanoidPickup)),
        postfix: new HarmonyMethod(typeof(RecallPriority), nameof(EquipAfterPickup)));
      harmony.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.RequestOwn)),
        prefix: new HarmonyMethod(typeof(RecallPriority), nameof(AllowOwnershipRequest)));
      harmony.Patch(AccessTools.Method(typeof(ItemDrop), "RPC_RequestOwn"),
        prefix: new HarmonyMethod(typeof(RecallPriority), nameof(AllowOwnershipTransfer)));
      harmony.Patch(AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Load)),
        postfix: new HarmonyMethod(typeof(RecallPriority), nameof(ResumeLoadedDrop)));
      harmony.Patch(AccessTools.Constructor(typeof(ZDOMan), new[] { typeof(int) }),
        postfix: new HarmonyMethod(typeof(RecallPriority), nameof(ForgetReturns)));
    }

    /// <summary>
    /// Runs after each ZDOMan construction so ZDOID-keyed return tracking and recovery state don't
    /// carry over into the new object database.
    /// </summary>
    private static void ForgetReturns()
    {
      Returning.Clear();
      RecallRecovery.Forget();
    }

    /// <summary>
    /// Only items with the RecallWeapon effect thrown by a Player are reserved; other owners and
    /// destroyed items leave the ZDO untouched.
    /// </summary>
    private static void Reserve(ItemDrop item, Projectile projectile)
    {
      if (!item || !item.m_itemData.HasMagicEffect(MagicEffectType.RecallWeapon) ||
          GameFields.ProjectileOwner.Invoke(projectile) is not Player player)
        return;
      var zdo = item.GetComponent<ZNetView>().GetZDO();
      zdo.Set(PlayerKey, player.GetPlayerID());
      zdo.Set(PeerKey, player.GetComponent<ZNetView>().GetZDO().GetOwner());
      zdo.Set(DeadlineKey, long.MaxValue);
      RecallRecovery.Landed(item, projectile, player);
    }

    /// <summary>
    /// Returns the ZDO only while a reservation is active: nonzero player id and a deadline later
    /// than now; a null item, view or ZDO yields null. Reserve's long.MaxValue deadline passes this
    /// check until the key is rewritten.
    /// </summary>
    private static ZDO? Reservation(ItemDrop? item)
    {
      var view = item ? item.GetComponent<ZNetView>() : null;
      var zdo = view ? view.GetZDO() : null;
      return zdo == null || zdo.GetLong(PlayerKey) == 0 || zdo.GetLong(DeadlineKey) <= ZNet.instance.GetTime().Ticks
        ? null
        : zdo;
    }

    private static bool IsThrower(ZDO data, Humanoid character) =>
      character is Player player && player.GetPlayerID() == data.GetLong(PlayerKey);

    private static bool CanPickup(ItemDrop __instance, ref bool __result)
    {
      if (Reservation(__instance) is not { } data)
        return true;
      // The local player may pick up only as the thrower and only once it already owns the drop;
      // otherwise Return must first gain ownership.
      __result = IsThrower(data, Player.m_localPlayer) && __instance.GetComponent<ZNetView>().IsOwner();
      return false;
    }

    private static bool AllowItemPickup(ItemDrop __instance, Humanoid character) =>
      Reservation(__instance) is not { } data || IsThrower(data, character);

    /// <summary>
    /// Hands the thrower's item data to EquipAfterPickup through __state; anyone else gets false
    /// and the original pickup is skipped.
    /// </summary>
    private static bool AllowHumanoidPickup(Humanoid __instance, GameObject go, ref bool __result, out ItemDrop.ItemData? __state)
    {
      __state = null;
      var item = go.GetComponent<ItemDrop>();
      if (Reservation(item) is not { } data)
        return true;
      if (IsThrower(data, __instance))
      {
        __state = item.m_itemData;
        return true;
      }
      __result = false;
      return false;
    }

    private static void EquipAfterPickup(Humanoid __instance, bool __result, ItemDrop.ItemData? __state)
    {
      if (__result && __state != null && __instance is Player player && player == Player.m_localPlayer)
        player.StartCoroutine(EquipReturnedWeapon(player, __state));
    }

    /// <summary>
    /// Retries EquipItem every 0.1 s; stops once equipping succeeds, the item is equipped or gone,
    /// the player is invalid or dead, a right-hand item (shown or hidden) or two-handed left item
    /// is present, or 5 s pass.
    /// </summary>
    internal static IEnumerator EquipReturnedWeapon(Player player, ItemDrop.ItemData item)
    {
      var deadline = (ZNet.instance.GetTime() + System.TimeSpan.FromSeconds(ReservationSeconds)).Ticks;
      var wait = new WaitForSeconds(0.1f);
      while (true)
      {
        if (!player || player != Player.m_localPlayer || player.IsDead() || !player.GetInventory().ContainsItem(item) ||
            player.IsItemEquiped(item) || GameFields.RightItem.Invoke(player) != null || HiddenRightItem.Invoke(player) != null)
          break;
        if (GameFields.LeftItem.Invoke(player)?.IsTwoHanded() == true || HiddenLeftItem.Invoke(player)?.IsTwoHanded() == true ||
            ZNet.instance == null || ZNet.instance.GetTime().Ticks >= deadline)
          break;
        if (player.EquipItem(item))
          break;
        yield return wait;
      }
    }

    private static bool AllowOwnershipRequest(ItemDrop __instance) =>
      Reservation(__instance) is not { } data || IsThrower(data, Player.m_localPlayer);

    /// <summary>
    /// On the owner's side only the recorded peer id may take ownership, which is why Return's
    /// RequestOwn can succeed for the thrower alone.
    /// </summary>
    private static bool AllowOwnershipTransfer(ItemDrop __instance, long uid) =>
      Reservation(__instance) is not { } data || uid == data.GetLong(PeerKey);

    /// <summary>
    /// Prefix on the base Postfix that registers the "el-wr" recall RPC; it registers a handler
    /// routing the received ZDOID to ReturnToThrower instead.
    /// </summary>
    private static bool RegisterRecall(Player __0)
    {
      __0.GetComponent<ZNetView>().Register<ZDOID>("el-wr", (_, item) => ReturnToThrower(__0, item));
      return false; // replace base callback registration
    }

    /// <summary>
    /// When a reserved drop loads and the local player is its thrower, it is tracked for recovery
    /// and a return starts with the drop's own ZDOID.
    /// </summary>
    private static void ResumeLoadedDrop(ItemDrop __instance)
    {
      var player = Player.m_localPlayer;
      if (!player || Reservation(__instance) is not { } data || !IsThrower(data, player) || Game.instance == null)
        return;
      RecallRecovery.TrackDrop(__instance, player);
      ReturnToThrower(player, data.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ReturnToThrower(Player player, ZDOID item)
    {
      // Returning.Add fails for a ZDOID already being returned, so repeated RPCs or loads start no
      // second coroutine.
      if (!player || player != Player.m_localPlayer || !Returning.Add(item))
        return;
      Game.instance.StartCoroutine(Return(player, item));
    }

    private static readonly HashSet<ZDOID> Returning = new();

    /// <summary>
    /// Polls every 0.1 s until the item reaches the thrower; the finally block frees the ZDOID for
    /// a later return.
    /// </summary>
    private static IEnumerator Return(Player player, ZDOID item)
    {
      var playerId = player.GetPlayerID();
      var deadline = (ZNet.instance.GetTime() + System.TimeSpan.FromSeconds(ReservationSeconds)).Ticks;
      try
      {
        var wait = new WaitForSeconds(0.1f);
        while (Game.instance != null && ZNet.instance != null)
        {
          var actor = Player.m_localPlayer;
          // With no local player the loop ends only if the captured player still exists and is
          // alive; a dead or destroyed one keeps it waiting.
          if (!actor && player != null && !player.IsDead())
            break;
          if (actor && actor.GetPlayerID() != playerId)
            break;
          var instance = ZNetScene.instance.FindInstance(item);
          var drop = instance ? instance.GetComponent<ItemDrop>() : null;
          // A present drop reserved for this player is acted on; one with no ZDO, or a player id
          // that isn't an active reservation for us, ends the loop; an unreserved one is retried.
          // A missing drop ends it only once its ZDO is gone and 5 s have passed.
          if (drop)
          {
            var reservation = Reservation(drop);
            if (reservation != null && reservation.GetLong(PlayerKey) == playerId)
            {
              if (!drop.GetComponent<ZNetView>().IsOwner())
                drop.RequestOwn(); // the reservation vetoes every non-thrower transfer
              else if (actor)
              {
                drop.Load();
                // A dead thrower, a copy already carried or a full inventory sends the item to
                // RecallRecovery.Take instead of a normal pickup; success either way ends the
                // loop.
                if (actor.IsDead() || RecallRecovery.AlreadyCarried(actor, drop.m_itemData) ||
                    !actor.GetInventory().CanAddItem(drop.m_itemData))
                {
                  if (RecallRecovery.Take(drop.gameObject, drop.m_itemData, actor, true))
                    break;
                }
                else if (actor.Pickup(drop.gameObject, true, false))
                  break;
              }
            }
            else if (drop.GetComponent<ZNetView>().GetZDO() is not { } zdo || zdo.GetLong(PlayerKey) != 0)
              break;
          }
          else if (ZDOMan.instance.GetZDO(item) == null && ZNet.instance.GetTime().Ticks >= deadline)
            break;
          yield return wait;
        }
      }
      finally
      {
        Returning.Remove(item);
      }
    }
  }
}
