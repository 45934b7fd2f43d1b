/*
 * Lets the local player dismiss a summon they own. An attack-input prefix aims from the camera,
 * checks that the creature is eligible, and then either handles the request directly on the host
 * or sends it to the server over the request RPC. The server checks the sender's own character,
 * the staff it holds and the ownership record. If the server owns the creature's object it removes
 * it; otherwise it relays the request to the owning peer, which repeats the aim and ownership
 * checks before removing it. A per-player gesture flag swallows the secondary attack until the
 * button is released, and a crosshair postfix adds a key hint. Nothing takes effect until
 * Initialize applies the four patches.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class SummonDismissal
{
    /// <summary>
    /// Both the ray origin and the hit contact must lie within this distance of the eye point, so a
    /// client cannot send a ray from far away.
    /// </summary>
    internal const float Range = 60f;
    /// <summary>
    /// The request name is used from client to server and the owner name from server to the
    /// creature's owner, so both ends must use identical strings.
    /// </summary>
    private const string RequestRpc = "valheim.epiclootprogressionfix.dismiss-summon-request";
    private const string OwnerRpc = "valheim.epiclootprogressionfix.dismiss-summon-owner";

    internal static void Initialize(IntegrationPatches harmony)
    {
        // The SetControls postfix re-arms the gesture, the attack-input prefix consumes the press,
        // OnNewConnection registers handlers per peer, and UpdateCrosshair draws the hint.
        harmony.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)),
            postfix: new HarmonyMethod(typeof(SummonDismissal), nameof(Controls)));
        harmony.Patch(AccessTools.Method(typeof(Player), "PlayerAttackInput"),
            prefix: new HarmonyMethod(typeof(SummonDismissal), nameof(Press)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"),
            postfix: new HarmonyMethod(typeof(SummonDismissal), nameof(Register)));
        harmony.Patch(AccessTools.Method(typeof(Hud), "UpdateCrosshair"),
            postfix: new HarmonyMethod(typeof(SummonDismissal), nameof(HoverHint)));
    }

    private static string EquippedStaff(Player player)
    {
        var prefab = player.GetCurrentWeapon()?.m_dropPrefab;
        // Yields null when no weapon or drop prefab is equipped; otherwise GameFields supplies the
        // prefab name that is compared with recorded staff names.
        return !prefab ? prefab?.name : GameFields.PrefabName(prefab);
    }
    /// <summary>
    /// Reads equipped items from the networked ZDO, so the server can check a remote player without
    /// a Player component, and returns an item prefab hash to compare with the staff's stable hash.
    /// </summary>
    private static int EquippedWeapon(ZDO actor)
    {
        var right = actor.GetInt(ZDOVars.s_rightItem);
        var rightData = right == 0
            ? null
            : ObjectDB.instance.GetItemPrefab(right)?.GetComponent<ItemDrop>()?.m_itemData;
        // The right hand wins whenever it holds something that is a weapon or cannot be resolved,
        // because a null rightData makes the comparison true; an unknown right prefab hash is
        // therefore returned as is.
        if (right != 0 && rightData?.IsWeapon() != false)
        {
            return right;
        }

        var left = actor.GetInt(ZDOVars.s_leftItem);
        var leftData = left == 0
            ? null
            : ObjectDB.instance.GetItemPrefab(left)?.GetComponent<ItemDrop>()?.m_itemData;
        // The left hand counts only for a resolved non-torch weapon; anything else gives 0, which
        // never matches a staff hash.
        return leftData?.IsWeapon() == true && leftData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch
            ? left
            : 0;
    }

    private static bool Eligible(Player player, Character creature)
    {
        // The owner must be this player's ID, and the staff stored on the creature must equal the
        // one derived from its ZDO, before the held weapon is compared.
        if (!CreatureHover.Available(creature) || !SummonOwnership.TryGet(creature, out var owner, out var staff, null) ||
            owner != player.GetPlayerID() || staff != SummonOwnership.StaffFor(GameFields.CharacterView(creature).GetZDO()))
            return false;
        return EquippedStaff(player) == staff;
    }

    private static bool Finite(Vector3 value) =>
        !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
        !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
        !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    private static CreatureHover.CreatureRay Aim(Player player, Vector3 origin, Vector3 direction)
    {
        // The server rebuilds the ray from client data, so NaN or infinite vectors, directions
        // whose squared length falls outside 0.9 to 1.1, and origins farther than Range from the
        // eye are rejected.
        if (!Finite(origin) || !Finite(direction) ||
            direction.sqrMagnitude is < .9f or > 1.1f ||
            Vector3.Distance(origin, player.GetEyePoint()) > Range)
        {
            return default;
        }
        // The trace length adds the origin's distance from the player, so a camera pulled back
        // behind the player still reaches Range in front of them.
        var hit = CreatureHover.Trace(player, origin, direction.normalized,
            Range + Vector3.Distance(origin, player.transform.position), false, true);
        // A default result has no Creature, and every caller treats that as nothing aimed at.
        return hit.Creature && Vector3.Distance(player.GetEyePoint(), hit.Contact) <= Range &&
               CreatureHover.ClearBodyPath(player, hit.Contact) &&
               !ParticleMist.IsMistBlocked(player.GetCenterPoint(), hit.Creature.GetCenterPoint())
            ? hit
            : default;
    }

    /// <summary>
    /// Set once a dismissal is sent and kept until both secondary inputs are released, so a single
    /// press dismisses at most once and never turns into an attack.
    /// </summary>
    private sealed class Gesture { internal bool Consumed; }
    /// <summary>
    /// Weak tables let entries disappear together with their Player or Character.
    /// </summary>
    private static readonly ConditionalWeakTable<Player, Gesture> Gestures = new();
    /// <summary>
    /// Marks creatures already being removed, so a duplicated relay cannot unsummon twice; Removal
    /// is the shared value.
    /// </summary>
    private static readonly ConditionalWeakTable<Character, object> Removed = new();
    private static readonly object Removal = new();
    private static readonly Func<Player, bool> TakeInput =
        AccessTools.MethodDelegate<Func<Player, bool>>(AccessTools.Method(typeof(Player), "TakeInput"));
    private static readonly Func<Character, bool> CanMove =
        AccessTools.MethodDelegate<Func<Character, bool>>(AccessTools.Method(typeof(Character), "CanMove"));

    private static readonly AccessTools.FieldRef<Player, bool> Pressed =
        AccessTools.FieldRefAccess<Player, bool>("m_secondaryAttack");
    private static readonly AccessTools.FieldRef<Player, bool> Held =
        AccessTools.FieldRefAccess<Player, bool>("m_secondaryAttackHold");
    private static readonly AccessTools.FieldRef<Player, float> Queued =
        AccessTools.FieldRefAccess<Player, float>("m_queuedSecondAttackTimer");
    private static readonly Action<Tameable> Unsummon =
        AccessTools.MethodDelegate<Action<Tameable>>(AccessTools.Method(typeof(Tameable), "UnSummon"));

    private static void Controls(Player __instance, bool secondaryAttack, bool secondaryAttackHold)
    {
        // The flag is re-armed only when neither the press nor the hold is active.
        if (__instance == Player.m_localPlayer && !secondaryAttack && !secondaryAttackHold &&
            Gestures.TryGetValue(__instance, out var gesture))
            gesture.Consumed = false;
    }

    private static void Press(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
            return;
        var gesture = Gestures.GetValue(__instance, _ => new());
        // These checks mirror the states in which the game itself would accept an attack, so no
        // dismissal is sent mid-action.
        if (!gesture.Consumed && Pressed(__instance) && TakeInput(__instance) && !__instance.InPlaceMode() && !__instance.InAttack() && !__instance.InDodge() && CanMove(__instance) &&
            !__instance.IsKnockedBack() && !__instance.IsStaggering() && !__instance.InMinorAction() &&
            SummonOwnership.IsStaff(EquippedStaff(__instance)) &&
            Utils.GetMainCamera() is {} camera && camera)
        {
            var origin = camera.transform.position;
            var direction = camera.transform.forward;
            var creature = Aim(__instance, origin, direction).Creature;
            if (Eligible(__instance, creature))
            {
                // The write order, ZDOID then origin then direction, must match the reads in
                // Dispatch.
                var package = new ZPackage();
                package.Write(creature.GetZDOID()); package.Write(origin); package.Write(direction);
                // Writing advanced the read position, so the host rewinds it before reading its
                // own package.
                if (ZNet.instance.IsServer())
                {
                    package.SetPos(0);
                    Dispatch(GameFields.CharacterView(__instance).GetZDO(), package);
                    gesture.Consumed = true;
                }
                else if (ZNet.instance.GetServerPeer()?.m_rpc is { } rpc && rpc.IsConnected())
                {
                    // Consumed is set only when the request actually went out; if the server
                    // connection is down, the press falls through as a normal attack.
                    rpc.Invoke(RequestRpc, package);
                    gesture.Consumed = true;
                }
            }
        }
        if (gesture.Consumed)
        {
            // Clearing the press, the hold and the queued timer every frame while consumed keeps
            // the game from starting or queuing a secondary attack.
            Pressed(__instance) = false;
            Held(__instance) = false;
            Queued(__instance) = 0;
        }
    }

    private static void Register(ZNet __instance, ZNetPeer peer)
    {
        if (__instance.IsServer())
            peer.m_rpc.Register<ZPackage>(RequestRpc, (rpc, package) =>
            {
                // The handler is bound to this one peer, and a sender that is not ready or not
                // connected is ignored.
                if (rpc != peer.m_rpc || !peer.IsReady() || !rpc.IsConnected())
                    return;
                // The actor is always the sender's own live character, owned by the sender's uid,
                // so no one can dismiss on behalf of another player.
                var character = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (character != null && character.GetOwner() == peer.m_uid && !character.GetBool(ZDOVars.s_dead))
                    Dispatch(character, package);
            });
        else if (peer.m_server)
            peer.m_rpc.Register<ZPackage>(OwnerRpc, (rpc, package) =>
            {
                // Only the server peer is accepted. A package larger than 128 bytes is ignored,
                // and a truncated one throws EndOfStreamException and is dropped.
                if (ZNet.instance && ZNet.instance.GetServerPeer()?.m_rpc == rpc && package.Size() <= 128)
                    try { Remove(package.ReadZDOID(), package.ReadZDOID(), package.ReadVector3(), package.ReadVector3()); }
                    catch (EndOfStreamException) { }
            });
    }

    private static void Dispatch(ZDO actor, ZPackage package)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer() || actor == null || actor.GetBool(ZDOVars.s_dead) ||
            package.Size() > 128)
            return;
        ZDOID creature;
        Vector3 origin, direction;
        try
        {
            creature = package.ReadZDOID();
            origin = package.ReadVector3();
            direction = package.ReadVector3();
        }
        catch (EndOfStreamException)
        {
            return;
        }
        // The finite check runs here because the host path reaches Dispatch without going through
        // Aim.
        if (!Finite(origin) || !Finite(direction))
            return;
        var summon = ZDOMan.instance.GetZDO(creature);
        var staff = SummonOwnership.StaffFor(summon);
        var player = actor.GetLong(ZDOVars.s_playerID);
        // A null staff means the creature is not a summon, and a player ID of 0 means the actor is
        // not a player.
        if (staff == null || player == 0 || EquippedWeapon(actor) != staff.GetStableHashCode())
            return;
        // Without a matching record, only an unrecorded summon can qualify. Its followed name must
        // match exactly one ready peer, or the host's local player, and that character must be the
        // actor. For example, two peers with the same name give a count of 2, and the request is
        // rejected.
        if (!SummonOwnership.Recorded(summon, player, staff))
        {
            if (!SummonOwnership.Unrecorded(summon))
                return;
            var following = summon.GetString(ZDOVars.s_follow);
            var peers = ZNet.instance.GetPeers().Where(peer =>
                peer.IsReady() && peer.m_playerName == following).Select(peer => peer.m_characterID).ToList();
            if (Player.m_localPlayer && Player.m_localPlayer.GetPlayerName() == following)
                peers.Add(Player.m_localPlayer.GetZDOID());
            if (string.IsNullOrEmpty(following) || peers.Count != 1 || peers[0] != actor.m_uid)
                return;
        }
        // If the server owns the creature's object, it removes it here; otherwise the request is
        // relayed to the owning peer.
        if (summon.GetOwner() == ZDOMan.GetSessionID())
        {
            Remove(actor.m_uid, creature, origin, direction);
            return;
        }
        var owner = ZNet.instance.GetPeer(summon.GetOwner());
        if (owner == null || !owner.IsReady() || !owner.m_rpc.IsConnected())
            return;
        var relay = new ZPackage();
        relay.Write(actor.m_uid); relay.Write(creature); relay.Write(origin); relay.Write(direction);
        owner.m_rpc.Invoke(OwnerRpc, relay);
    }

    /// <summary>
    /// Runs where the creature's object is owned and repeats every check against local instances,
    /// including a fresh Aim from the actor, because the relayed values come from a client.
    /// </summary>
    private static void Remove(ZDOID actorId, ZDOID targetId, Vector3 origin, Vector3 direction)
    {
        if (!ZNetScene.instance || ZDOMan.instance == null)
            return;
        var actor = ZNetScene.instance.FindInstance(actorId)?.GetComponent<Player>();
        var target = ZNetScene.instance.FindInstance(targetId)?.GetComponent<Character>();
        var targetView = target ? GameFields.CharacterView(target) : null;
        var playerView = actor ? GameFields.CharacterView(actor) : null;
        if (!actor || actor.IsDead() || !playerView || !playerView.IsValid() ||
            !targetView || !targetView.IsValid() || !targetView.IsOwner() ||
            !CreatureHover.Available(target) || Removed.TryGetValue(target, out _))
            return;
        if (!SummonOwnership.TryGet(target, out var owner, out var staff, null) ||
            owner != actor.GetPlayerID() || staff != SummonOwnership.StaffFor(targetView.GetZDO()) ||
            EquippedWeapon(playerView.GetZDO()) != staff.GetStableHashCode() ||
            Aim(actor, origin, direction).Creature != target)
            return;
        // The creature is marked before it is removed, so a second request arriving in the
        // meantime stops at the Removed check.
        Removed.Add(target, Removal);
        // A Tameable goes through its own unsummon path; any other creature is destroyed as a
        // network object.
        var tameable = target.GetComponent<Tameable>(); if (tameable)
            Unsummon(tameable);
        else
            ZNetScene.instance.Destroy(target.gameObject);
    }

    private static string Binding()
    {
        // The binding name depends on whether a gamepad is active, and a fixed label is shown when
        // no key is bound.
        string key = ZInput.instance?.GetBoundKeyString(
            ZInput.IsGamepadActive() ? "JoySecondaryAttack" : "SecondaryAttack", true);
        return string.IsNullOrEmpty(key) ? "Secondary attack"
            : Localization.instance.Localize(key);
    }

    private static void HoverHint(Hud __instance, Player player)
    {
        if (player != Player.m_localPlayer || !TakeInput(player) ||
            !SummonOwnership.IsStaff(EquippedStaff(player)) ||
            Utils.GetMainCamera() is not {} camera || !camera)
            return;
        var creature = Aim(player, camera.transform.position, camera.transform.forward).Creature;
        if (!Eligible(player, creature))
            return;
        var text = __instance.m_hoverName.text;
        // The existing hover text is kept only when it belongs to this same creature; otherwise
        // the creature's own name is used.
        if (string.IsNullOrWhiteSpace(text) || player.GetHoverCreature() != creature)
            text = creature.GetHoverName();
        __instance.m_hoverName.text = $"{text}\n[<color=yellow><b>{Binding()}</b></color>] Dismiss summon";
    }
}
