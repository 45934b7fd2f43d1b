/*
 * Reserves a thrown weapon with the recall effect for the player who threw it, then brings it back
 * to that player. When the upstream recall is issued, Reserve stamps the drop's ZDO with the
 * thrower's player ID, owner peer and an open deadline. The pickup and ownership prefixes consult
 * Reservation so that only the thrower can collect the drop and only the thrower's peer can own
 * it. The recall RPC and ItemDrop.Load both lead to ReturnToThrower, whose Return coroutine takes
 * ownership and collects the weapon; EquipReturnedWeapon then re-equips it. Returning and
 * Equipping are shared static state, cleared whenever a new ZDOMan is built, and SkipUnarmedKick
 * reads them to block the unarmed kick while a return or re-equip is pending.
 */
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using EpicLoot;
using EpicLoot.MagicItemEffects;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class RecallPriority
{
    /// <summary>
    /// Length of the re-equip window and of the grace period for a drop missing from the ZDO
    /// manager. The reservation itself is stamped with long.MaxValue instead.
    /// </summary>
    internal const float ReservationSeconds = 5f;

    /// <summary>
    /// ZDO keys on the drop: the thrower's player ID, the network owner of the thrower's own ZDO at
    /// throw time, and the tick count after which the reservation lapses. A zero player ID means no
    /// reservation.
    /// </summary>
    private static readonly int PlayerKey = "elpf_recall_player".GetStableHashCode();
    private static readonly int PeerKey = "elpf_recall_peer".GetStableHashCode();
    private static readonly int DeadlineKey = "elpf_recall_until".GetStableHashCode();

    /// <summary>
    /// Direct accessors to the private hidden hand slots, so HandsFree counts an item hidden from
    /// the hands as still occupying them.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenRightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> HiddenLeftItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

    // A second recall that beats the first trip must not contend with itself.
    private static readonly HashSet<ZDOID> Returning = new();

    // Weapons being auto equipped after collection must not be kick cancelled.
    private static readonly Dictionary<ItemDrop.ItemData, long> Equipping = new();

    /// <summary>
    /// A HarmonyMethod in the second argument is a prefix and one in the third is a postfix. A bool
    /// prefix that returns false skips the original.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony)
    {
        harmony.Patch(
            AccessTools.Method(typeof(RecallWeapon_Projectile_SpawnOnHit_Patch), "IssueItemRecall"),
            new HarmonyMethod(typeof(RecallPriority), nameof(Reserve)));

        harmony.Patch(
            AccessTools.Method(typeof(RPC_WeaponRecall_Player_Awake_Patch), nameof(RPC_WeaponRecall_Player_Awake_Patch.Postfix)),
            new HarmonyMethod(typeof(RecallPriority), nameof(RegisterRecall)));

        harmony.Patch(
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.CanPickup)),
            new HarmonyMethod(typeof(RecallPriority), nameof(CanPickup)));
        harmony.Patch(
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Pickup)),
            new HarmonyMethod(typeof(RecallPriority), nameof(AllowItemPickup)));
        harmony.Patch(
            AccessTools.Method(typeof(Humanoid), nameof(Humanoid.Pickup)),
            new HarmonyMethod(typeof(RecallPriority), nameof(AllowHumanoidPickup)),
            new HarmonyMethod(typeof(RecallPriority), nameof(EquipAfterPickup)));

        harmony.Patch(
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.RequestOwn)),
            new HarmonyMethod(typeof(RecallPriority), nameof(AllowOwnershipRequest)));
        harmony.Patch(
            AccessTools.Method(typeof(ItemDrop), "RPC_RequestOwn"),
            new HarmonyMethod(typeof(RecallPriority), nameof(AllowOwnershipTransfer)));

        // ItemDrop.Load initializes a deserialized drop before a freshly spawned
        // server copy is fully owned by the recall sender.
        harmony.Patch(
            AccessTools.Method(typeof(ItemDrop), nameof(ItemDrop.Load)),
            postfix: new HarmonyMethod(typeof(RecallPriority), nameof(ResumeLoadedDrop)));

        // A postfix on the ZDOMan constructor drops all per-session state whenever a new network
        // manager is created.
        harmony.Patch(
            AccessTools.Constructor(typeof(ZDOMan), new[] { typeof(int) }),
            postfix: new HarmonyMethod(typeof(RecallPriority), nameof(ForgetReturns)));

        // Priority 800 runs this prefix ahead of prefixes at Harmony's normal priority of 400.
        harmony.Patch(
            AccessTools.Method(typeof(Humanoid), nameof(Humanoid.StartAttack)),
            new HarmonyMethod(typeof(RecallPriority), nameof(SkipUnarmedKick)) { priority = 800 });
    }

    private static void ForgetReturns()
    {
        Returning.Clear();
        Equipping.Clear();
        RecallRecovery.Forget();
    }

    /// <summary>
    /// Vetoes the attack with a false result only when all of these hold: a secondary attack by the
    /// local, living player whose current weapon is the unarmed one, whose hands are free, and who
    /// has a recall outstanding or a returned weapon waiting to be equipped.
    /// </summary>
    private static bool SkipUnarmedKick(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        if (secondaryAttack
            && __instance is Player player
            && player == Player.m_localPlayer
            && !player.IsDead()
            && player.m_unarmedWeapon != null
            && player.GetCurrentWeapon() == player.m_unarmedWeapon.m_itemData
            && HandsFree(player)
            && (RecallRecovery.Outstanding(player) || EquipPending(player)))
        {
            __result = false;
            return false;
        }
        return true;
    }

    /// <summary>
    /// True while a returned weapon is inside its re-equip window, is in the player's inventory and
    /// is not yet equipped. Expired entries are ignored here and are removed by the coroutine's
    /// finally block.
    /// </summary>
    private static bool EquipPending(Player player)
    {
        if (Equipping.Count == 0 || ZNet.instance == null)
        {
            return false;
        }
        long now = ZNet.instance.GetTime().Ticks;
        foreach (var armed in Equipping)
        {
            if (armed.Value > now && player.GetInventory().ContainsItem(armed.Key) && !player.IsItemEquiped(armed.Key))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Hands count as free when there is no right item, visible or hidden, and no two-handed item
    /// in either left slot. A one-handed left item still counts as free.
    /// </summary>
    private static bool HandsFree(Player player) =>
        (GameFields.RightItem(player) ?? HiddenRightItem(player)) == null
        && (GameFields.LeftItem(player)?.IsTwoHanded() != true)
        && (HiddenLeftItem(player)?.IsTwoHanded() != true);

    // The auth peer may not be the local thrower. The holder keeps the local
    // identity so its original prefix and transfer Postfix still use the thrower.
    private static void Reserve(ItemDrop item, Projectile projectile)
    {
        // Only drops with the RecallWeapon effect that were thrown by a Player are reserved.
        // Reserve returns void, so the upstream IssueItemRecall always runs afterwards.
        if (item
            && item.m_itemData.HasMagicEffect(MagicEffectType.RecallWeapon, true)
            && GameFields.ProjectileOwner(projectile) is Player thrower)
        {
            ZDO data = item.GetComponent<ZNetView>().GetZDO();
            data.Set(PlayerKey, thrower.GetPlayerID());
            data.Set(PeerKey, thrower.GetComponent<ZNetView>().GetZDO().GetOwner());
            // MaxValue keeps the reservation open until something rewrites the deadline.
            data.Set(DeadlineKey, long.MaxValue);
            RecallRecovery.Landed(item, projectile, thrower);
        }
    }

    /// <summary>
    /// Returns the ZDO only while a player ID is stored and the deadline is ahead of network time.
    /// A missing drop, view or ZDO yields null, meaning no restriction.
    /// </summary>
    private static ZDO Reservation(ItemDrop item)
    {
        ZNetView view = item ? item.GetComponent<ZNetView>() : null;
        ZDO data = view ? view.GetZDO() : null;
        if (data == null || data.GetLong(PlayerKey) == 0L || data.GetLong(DeadlineKey) <= ZNet.instance.GetTime().Ticks)
        {
            return null;
        }
        return data;
    }

    /// <summary>
    /// A null or non-Player character never matches, so with no local player a reserved drop is
    /// never the local thrower's.
    /// </summary>
    private static bool IsThrower(ZDO data, Humanoid character) =>
        character is Player player && player.GetPlayerID() == data.GetLong(PlayerKey);

    /// <summary>
    /// For a reserved drop, only the local thrower who already owns its ZDO may pick it up.
    /// Unreserved drops fall through to the original check.
    /// </summary>
    private static bool CanPickup(ItemDrop __instance, ref bool __result)
    {
        ZDO data = Reservation(__instance);
        if (data == null)
        {
            return true;
        }
        // Ownership follows desired inventory, as RequestOwn does. Do not make
        // a spawned holder wait for the server copy's physics body to settle.
        __result = IsThrower(data, Player.m_localPlayer) && __instance.GetComponent<ZNetView>().IsOwner();
        return false;
    }

    /// <summary>
    /// Skipping ItemDrop.Pickup for anyone but the thrower leaves a reserved drop where it lies.
    /// </summary>
    private static bool AllowItemPickup(ItemDrop __instance, Humanoid character)
    {
        ZDO data = Reservation(__instance);
        return data == null || IsThrower(data, character);
    }

    /// <summary>
    /// When the thrower picks up a reserved drop, its item data is passed to the EquipAfterPickup
    /// postfix through __state. Other pickers get false and the original is skipped, while
    /// unreserved pickups leave __state null.
    /// </summary>
    private static bool AllowHumanoidPickup(Humanoid __instance, GameObject go, ref bool __result, out ItemDrop.ItemData __state)
    {
        __state = null;
        ItemDrop item = go.GetComponent<ItemDrop>();
        ZDO data = Reservation(item);
        if (data == null)
        {
            return true;
        }
        if (IsThrower(data, __instance))
        {
            __state = item.m_itemData;
            return true;
        }
        __result = false;
        return false;
    }

    // The upstream event may execute while the hands are still frozen by the
    // collection pose. Keep it armed and give the base game a short opening.
    private static void EquipAfterPickup(Humanoid __instance, bool __result, ItemDrop.ItemData __state)
    {
        // Only a successful local pickup of a reserved drop starts the re-equip coroutine.
        if (__result && __state != null && __instance is Player player && player == Player.m_localPlayer)
        {
            player.StartCoroutine(EquipReturnedWeapon(player, __state));
        }
    }

    /// <summary>
    /// Retries EquipItem every 0.1 s for up to ReservationSeconds of network time. It stops early
    /// if the player changes, dies, loses the item, has it equipped, or fills a hand.
    /// </summary>
    internal static IEnumerator EquipReturnedWeapon(Player player, ItemDrop.ItemData item)
    {
        long deadline = ZNet.instance.GetTime().AddSeconds(ReservationSeconds).Ticks;
        WaitForSeconds pause = new(0.1f);
        // A newer run for the same item overwrites this entry. For example, runs started at t and
        // t+1 s store t+5 s and t+6 s, so the first run's finally block sees t+6 s and leaves the
        // entry alone.
        Equipping[item] = deadline;
        try
        {
            while (player && player == Player.m_localPlayer && !player.IsDead()
                && player.GetInventory().ContainsItem(item) && !player.IsItemEquiped(item)
                && HandsFree(player) && ZNet.instance != null && ZNet.instance.GetTime().Ticks < deadline)
            {
                if (player.EquipItem(item))
                {
                    yield break;
                }
                yield return pause;
            }
        }
        finally
        {
            if (Equipping.TryGetValue(item, out long current) && current == deadline)
            {
                Equipping.Remove(item);
            }
        }
    }

    // Asking the old owner invokes upstream PlaceHolderItem/DropItem, deleting
    // its inventory stack before the new owner can commit ownership.
    private static bool AllowOwnershipRequest(ItemDrop __instance) =>
        Reservation(__instance) is not { } data || IsThrower(data, Player.m_localPlayer);

    /// <summary>
    /// Transfers ownership of a reserved drop only to the stored peer, or to the peer that
    /// currently owns the thrower's player ZDO. If the thrower's Player cannot be found, every
    /// other peer is refused.
    /// </summary>
    private static bool AllowOwnershipTransfer(ItemDrop __instance, long uid)
    {
        ZDO data = Reservation(__instance);
        if (data == null || uid == data.GetLong(PeerKey))
        {
            return true;
        }
        Player player = Player.GetPlayer(data.GetLong(PlayerKey));
        ZNetView holder = player ? player.GetComponent<ZNetView>() : null;
        return holder && holder.GetZDO()?.GetOwner() == uid;
    }

    /// <summary>
    /// Returning false skips the upstream Postfix. The "el-wr" handler registered in its place
    /// routes every recall request for this player into ReturnToThrower and ignores the sender.
    /// </summary>
    private static bool RegisterRecall(Player __0)
    {
        __0.GetComponent<ZNetView>().Register<ZDOID>("el-wr", (long sender, ZDOID item) => ReturnToThrower(__0, item));
        return false;
    }

    // ZDOMan.SetOwner pushes an OBJECT_INFO snapshot before the manager generating
    // the mutation has stored the updated owner revision. Resume the same
    // ownership request once the drop has actually been deserialized locally.
    private static void ResumeLoadedDrop(ItemDrop __instance)
    {
        Player player = Player.m_localPlayer;
        ZDO data = Reservation(__instance);
        // Only the local thrower resumes, and only while a game is running. Returning stops a
        // second coroutine if one is already active.
        if (!player || data == null || !IsThrower(data, player) || Game.instance == null)
        {
            return;
        }
        RecallRecovery.TrackDrop(__instance, player);
        ReturnToThrower(player, data.m_uid);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ReturnToThrower(Player player, ZDOID item)
    {
        // Returning.Add dedupes by ZDOID, so at most one Return runs per drop. The coroutine runs
        // on Game.instance so it keeps going if the Player object is destroyed.
        if (player && player == Player.m_localPlayer && Returning.Add(item))
        {
            Game.instance.StartCoroutine(Return(player, item));
        }
    }

    // Reserved bookkeeping writes must not join the holder's ownership lease.
    // Give the authority a brief chance to observe the independent revision
    // before taking it back over according to the unchanged inventory state.
    private static IEnumerator Return(Player player, ZDOID item)
    {
        // Each 0.1 s pass either asks for ownership or, once this client is owner, collects the
        // drop; the coroutine ends on success.
        long playerId = player.GetPlayerID();
        long deadline = ZNet.instance.GetTime().AddSeconds(ReservationSeconds).Ticks;
        WaitForSeconds pause = new(0.1f);
        try
        {
            while (Game.instance != null && ZNet.instance != null)
            {
                Player local = Player.m_localPlayer;
                // && binds tighter than ||. The loop stops if there is no local player while the
                // captured player still lives, or if a different player is now local; with no
                // local player and the captured one dead or gone, it keeps waiting.
                if (!local && player && !player.IsDead() || local && local.GetPlayerID() != playerId)
                {
                    break;
                }
                GameObject target = ZNetScene.instance.FindInstance(item);
                ItemDrop drop = target ? target.GetComponent<ItemDrop>() : null;
                if (drop)
                {
                    ZDO data = Reservation(drop);
                    if (data != null && data.GetLong(PlayerKey) == playerId)
                    {
                        // Ownership is requested on every pass until it is granted, through the
                        // prefixes that admit only the thrower's peer.
                        if (!drop.GetComponent<ZNetView>().IsOwner())
                        {
                            drop.RequestOwn();
                        }
                        else if (local)
                        {
                            // Reloads the item data from the now-owned ZDO before choosing how to
                            // collect it.
                            drop.Load();
                            // A dead player, an item already carried, or a full inventory sends
                            // the drop through RecallRecovery.Take. Otherwise a normal Pickup
                            // runs, which starts the re-equip through the Humanoid.Pickup postfix,
                            // and failures retry on the next pass.
                            if (local.IsDead() || RecallRecovery.AlreadyCarried(local, drop.m_itemData) || !local.GetInventory().CanAddItem(drop.m_itemData))
                            {
                                if (RecallRecovery.Take(drop.gameObject, drop.m_itemData, local, true))
                                {
                                    yield break;
                                }
                            }
                            else if (local.Pickup(drop.gameObject, true, false))
                            {
                                yield break;
                            }
                        }
                    }
                    else if (drop.GetComponent<ZNetView>().GetZDO()?.GetLong(PlayerKey) != 0L)
                    {
                        // The wait ends when the drop still carries a player key but has no live
                        // reservation for this player. A null ZDO also ends it, since null
                        // compares unequal to 0.
                        break;
                    }
                }
                else if (ZDOMan.instance.GetZDO(item) == null && ZNet.instance.GetTime().Ticks >= deadline)
                {
                    // With no instance, polling continues while the ZDO still exists or the
                    // ReservationSeconds grace has not passed.
                    break;
                }
                yield return pause;
            }
        }
        finally
        {
            // Releasing the ZDOID lets a later recall start a fresh Return.
            Returning.Remove(item);
        }
    }
}
