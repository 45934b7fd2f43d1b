/*
 * Routes skill experience for a broken protection shield from the client that owns the shielded
 * character to the caster's client. When the shield is applied, that client registers it with the
 * server, giving the caster, the caster's peer and the remaining time. When the shield breaks, it
 * reports the break in place of the game's own skill raise. The server keeps pending records keyed
 * by target and award id and checks target ownership, expiry and that the caster's peer still owns
 * the caster. It then sends a numbered delivery, and the caster's client raises the skill. Harmony
 * patches drive every step, and a quarter-second sweep on the server discards stale records.
 */
namespace EpicLootProgressionFix;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

// Hosted token holds exactly one award. Owned clients submit
// ownership-free registration and duplicate-safe break requests to the
// server.
internal static class ProtectionCasterExperience {
    /// <summary>
    /// Client-side state for one shield instance. Award is a ZDOID built from this session id and a
    /// counter, so the server can require award.UserID to equal the sender's uid.
    /// </summary>
    private sealed class Shield {
        internal ZDOID Award, Target, Caster;
        internal ZNet Network;
        internal ZRpc Server;
        internal long CasterPeer;
        /// <summary>
        /// Consumed makes a shield pay at most once; Registered means the server holds a record
        /// that must later be forgotten.
        /// </summary>
        internal bool Consumed, Registered;
    }
    /// <summary>
    /// Highest registration id accepted from a sender and last delivery id sent to a receiver; both
    /// only grow, so replayed or reordered messages are dropped.
    /// </summary>
    private sealed class Connection { internal long Registration, Delivery; }
    /// <summary>
    /// Server record of one registered shield, from registration through break to payout or
    /// removal.
    /// </summary>
    private sealed class Application {
        internal ZDOID Caster;
        internal long Owner, CasterPeer;
        internal ZRpc Source, Receiver;
        /// <summary>
        /// Negative infinity keeps the grace checks on these times false until an ownership change
        /// or a destroy sets them.
        /// </summary>
        internal float Expires, VerifyUntil, OwnerLeft = float.NegativeInfinity,
            Destroyed = float.NegativeInfinity;
        internal long DestroyedOwner;
        internal bool Verified, Broken, Ended, Consumed;
    }
    private const string Request = "valheim.epiclootprogressionfix.protection-experience";
    private const string Delivery = "valheim.epiclootprogressionfix.protection-experience-delivery";
    /// <summary>
    /// Seconds: TransitGrace pads expiry and tolerates a target changing owner or vanishing just
    /// before a break, and OwnershipWait bounds how long target ownership may still be verified.
    /// </summary>
    private const float TransitGrace = 10f, OwnershipWait = 5f;
    /// <summary>
    /// Action code, written first in every request.
    /// </summary>
    private const int Register = 0, Break = 1, Forget = 2;
    private static readonly int ShieldHash = "Staff_shield".GetStableHashCode();
    private static uint nextShield;
    private static long nextRegistration;
    private static long lastDelivery;
    private static ZRpc receivingConnection;
    private static float nextCleanup;
    /// <summary>
    /// Weak tables let entries vanish with their shield or rpc; they are not readonly because
    /// ClearSession replaces them.
    /// </summary>
    private static ConditionalWeakTable<SE_Shield, Shield> Shields = new();
    private static ConditionalWeakTable<ZRpc, Connection> Connections = new();
    private static readonly Dictionary<ZDOID, Dictionary<ZDOID, Application>> Applications = new();
    /// <summary>
    /// Connection used for messages the host sends to itself, which have no peer.
    /// </summary>
    private static Connection serverConnection = new();

    /// <summary>
    /// The transpiler throws when the IsDone branch doesn't match, so patching fails instead of
    /// silently skipping the break hook. Stop and OnDestroy both route to Ended, so whichever runs
    /// unregisters the shield.
    /// </summary>
    internal static void Initialize(IntegrationPatches harmony) {
        Type type = typeof(ProtectionCasterExperience);
        harmony.Patch(AccessTools.Method(typeof(StatusEffect), nameof(StatusEffect.SetAttacker)),
            postfix: new(type, nameof(Applied)));
        harmony.Patch(AccessTools.Method(typeof(SE_Shield), nameof(SE_Shield.IsDone)),
            transpiler: new(type, nameof(RedirectBreak)));
        foreach (string name in new[] { nameof(StatusEffect.Stop), "OnDestroy" })
            harmony.Patch(AccessTools.Method(typeof(StatusEffect), name), prefix: new(type, nameof(Ended)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.OnNewConnection)),
            postfix: new(type, nameof(Connected)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Disconnect), new[] { typeof(ZNetPeer) }),
            prefix: new(type, nameof(Disconnected)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), nameof(ZNet.Shutdown)),
            prefix: new(type, nameof(ClearSession)));
        harmony.Patch(AccessTools.Method(typeof(ZNet), "Update"),
            postfix: new(type, nameof(Cleanup)));
        harmony.Patch(AccessTools.Method(typeof(ZDO), nameof(ZDO.SetOwnerInternal)),
            prefix: new(type, nameof(OwnerChanging)));
        harmony.Patch(AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO)),
            prefix: new(type, nameof(Destroying)));
    }

    /// <summary>
    /// True only for state made under the current ZNet; on the host always, on a client only when
    /// the recorded server rpc is still the current server peer's rpc and is connected, so state
    /// from an earlier session or server never sends.
    /// </summary>
    private static bool ConnectedNow(Shield state) =>
        state.Network && ReferenceEquals(state.Network, ZNet.instance) && (ZNet.instance.IsServer()
            ? true : state.Server != null && ReferenceEquals(state.Server, ZNet.instance.GetServerPeer()?.m_rpc)
                ? state.Server.IsConnected() : false);

    /// <summary>
    /// Pays a break if absorbed damage already exceeds capacity, then ends the state as if the
    /// shield had stopped; strict greater-than matches the ble.un test in IsDone.
    /// </summary>
    internal static void Reapplying(SE_Shield shield) {
        if (GameFields.ShieldDamage.Invoke(shield) > GameFields.ShieldCapacity.Invoke(shield))
            BreakReward(shield);
        Ended(shield);
    }

    /// <summary>
    /// Postfix on SetAttacker; only the client owning the shielded character acts. A non-player
    /// attacker detaches existing state, and the cleared caster makes BreakReward pay nothing.
    /// </summary>
    private static void Applied(StatusEffect __instance, Character attacker) {
        if (__instance is not SE_Shield shield || shield.NameHash() != ShieldHash || !ZNet.instance) return;
        ZNetView targetView = shield.m_character
            ? GameFields.CharacterView.Invoke(shield.m_character) : null;
        if (!targetView || !targetView.IsValid() || !targetView.IsOwner()) return;
        if (attacker is not Player player) {
            if (Shields.TryGetValue(shield, out Shield detached)) {
                Unregister(detached);
                detached.Caster = ZDOID.None;
            }
            return;
        }
        ZNetView casterView = GameFields.CharacterView.Invoke(player);
        if (!casterView || !casterView.IsValid()) return;
        // The award id is made once per shield instance, so a reapplication updates the same
        // server record.
        Shield state = Shields.GetValue(shield, _ => new()
            { Award = new ZDOID(ZDOMan.GetSessionID(), ++nextShield) });
        // The old record is forgotten when the session changed or the caster is now the local
        // player, whose reward never goes through the server.
        if (state.Registered && (!ReferenceEquals(state.Network, ZNet.instance) ||
            Equals(player, Player.m_localPlayer))) Unregister(state);
        state.Network = ZNet.instance;
        state.Server = ZNet.instance.GetServerPeer()?.m_rpc;
        state.Target = targetView.GetZDO().m_uid;
        state.Caster = player.GetZDOID();
        state.CasterPeer = casterView.GetZDO().GetOwner();
        // Self-casts and spent shields are not registered; BreakReward rewards a local caster
        // directly.
        if (state.Consumed || !ConnectedNow(state) || Equals(player, Player.m_localPlayer)) return;
        // Remaining time is clamped at zero; with m_ttl 60 and 20 seconds elapsed it sends 40, and
        // the server expires the record 50 seconds later.
        ZPackage package = Message(Register, state);
        package.Write(++nextRegistration);
        package.Write(state.Caster);
        package.Write(state.CasterPeer);
        package.Write(Mathf.Max(0f, shield.m_ttl - GameFields.EffectTime.Invoke(shield)));
        Submit(state, package);
        state.Registered = true;
    }

    /// <summary>
    /// Expects IsDone to open by comparing m_damage against m_totalAbsorbDamage with ble.un, and to
    /// have exactly one load of m_levelUpSkillOnBreak before brfalse. That load becomes a call to
    /// BreakReward, which takes the shield already on the stack, so the branch tests the returned
    /// skill instead of the field.
    /// </summary>
    private static IEnumerable<CodeInstruction> RedirectBreak(IEnumerable<CodeInstruction> instructions) {
        List<CodeInstruction> code = instructions.ToList();
        FieldInfo damage = AccessTools.Field(typeof(SE_Shield), "m_damage");
        FieldInfo absorb = AccessTools.Field(typeof(SE_Shield), "m_totalAbsorbDamage");
        FieldInfo skill = AccessTools.Field(typeof(SE_Shield), "m_levelUpSkillOnBreak");
        int[] matches = Enumerable.Range(0, code.Count - 1)
            .Where(index => code[index].LoadsField(skill, false)
                && (code[index + 1].opcode == OpCodes.Brfalse || code[index + 1].opcode == OpCodes.Brfalse_S)).ToArray();
        if (code.Count < 5 || !code[1].LoadsField(damage, false) || !code[3].LoadsField(absorb, false) ||
            (code[4].opcode != OpCodes.Ble_Un && code[4].opcode != OpCodes.Ble_Un_S) || matches.Length != 1)
            throw new InvalidOperationException("Protection's strict damage-break award branch changed.");
        code[matches[0]].opcode = OpCodes.Call;
        code[matches[0]].operand = AccessTools.Method(typeof(ProtectionCasterExperience), nameof(BreakReward));
        return code;
    }

    /// <summary>
    /// Other shields get their own field back, so their behaviour is unchanged. For this shield it
    /// always returns None, so the game's own raise branch never runs and the reward goes to the
    /// caster.
    /// </summary>
    private static Skills.SkillType BreakReward(SE_Shield shield) {
        if (shield.NameHash() != ShieldHash) return shield.m_levelUpSkillOnBreak;
        ZNetView view = shield.m_character
            ? GameFields.CharacterView.Invoke(shield.m_character) : null;
        if (!view || !view.IsValid() || !view.IsOwner() ||
            !Shields.TryGetValue(shield, out Shield state) || state.Consumed ||
            state.Caster.IsNone() || !ConnectedNow(state))
            return Skills.SkillType.None;
        // Set before any send, so repeated IsDone calls after a break report it only once.
        state.Consumed = true;
        Player player = Player.m_localPlayer;
        if (player && player.GetZDOID() == state.Caster)
            player.GetSkills().RaiseSkill(shield.m_levelUpSkillOnBreak,
                shield.m_levelUpSkillFactor);
        else if (state.Registered) Submit(state, Message(Break, state));
        return Skills.SkillType.None;
    }

    /// <summary>
    /// Header shared by all actions; Receive reads action, target and award in this order.
    /// </summary>
    private static ZPackage Message(int action, Shield state) {
        ZPackage package = new();
        package.Write(action);
        package.Write(state.Target);
        package.Write(state.Award);
        return package;
    }

    /// <summary>
    /// On the host the package is looped back through Receive with no sender, copied from its bytes
    /// so reading starts at the beginning.
    /// </summary>
    private static void Submit(Shield state, ZPackage package) {
        if (!ConnectedNow(state)) return;
        if (ZNet.instance.IsServer()) Receive(null, serverConnection,
            new ZPackage(package.GetArray()));
        else state.Server.Invoke(Request, package);
    }

    private static void Unregister(Shield state) {
        if (state.Registered) Submit(state, Message(Forget, state));
        state.Registered = false;
    }

    /// <summary>
    /// Prefix on Stop and OnDestroy; after removal a later break finds no state and pays nothing.
    /// </summary>
    private static void Ended(StatusEffect __instance) {
        if (__instance is SE_Shield shield && Shields.TryGetValue(shield, out Shield state)) {
            Unregister(state);
            Shields.Remove(shield);
        }
    }

    /// <summary>
    /// The server registers a per-peer handler that drops calls arriving on another rpc, before the
    /// peer is ready, or after disconnect.
    /// </summary>
    private static void Connected(ZNet __instance, ZNetPeer peer) {
        if (__instance.IsServer()) {
            Connection state = Connections.GetValue(peer.m_rpc, _ => new());
            peer.m_rpc.Register<ZPackage>(Request, (rpc, package) => {
                if (ReferenceEquals(rpc, peer.m_rpc) && peer.IsReady() && rpc.IsConnected())
                    Receive(peer, state, package);
            });
            return;
        }
        if (peer.m_server) {
            // Delivery ids are counted per server connection, so a new server connection restarts
            // the last seen id at zero.
            if (!ReferenceEquals(receivingConnection, peer.m_rpc)) {
                receivingConnection = peer.m_rpc;
                lastDelivery = 0;
            }
            peer.m_rpc.Register<ZPackage>(Delivery, (rpc, package) => {
                // A delivery holds only a long and a ZDOID, so anything over 64 bytes is rejected;
                // ids must exceed the last one, so a repeat is ignored.
                if (!ReferenceEquals(rpc, receivingConnection)
                    || !ReferenceEquals(rpc, ZNet.instance.GetServerPeer()?.m_rpc)
                    || package.Size() > 64) return;
                try {
                    long identifier = package.ReadLong();
                    ZDOID caster = package.ReadZDOID();
                    if (identifier <= lastDelivery) return;
                    lastDelivery = identifier;
                    RewardLocal(caster);
                } catch (EndOfStreamException) { }
            });
        }
    }

    /// <summary>
    /// Finds where to deliver: true with a null rpc when the caster is the host's own player in its
    /// session, otherwise the peer must be ready, connected, playing the caster and owning the
    /// caster's ZDO.
    /// </summary>
    private static bool Receiver(ZDOID caster, long owner, out ZRpc rpc) {
        rpc = null;
        if (Player.m_localPlayer && Player.m_localPlayer.GetZDOID() == caster && owner == ZDOMan.GetSessionID()) return true;
        ZNetPeer peer = ZNet.instance.GetPeer(owner);
        if (peer == null || !peer.IsReady() || !peer.m_rpc.IsConnected() ||
            peer.m_characterID != caster || ZDOMan.instance.GetZDO(caster)?.GetOwner() != owner) return false;
        rpc = peer.m_rpc;
        return true;
    }

    /// <summary>
    /// True only when the target ZDO exists, is owned by owner and its prefab carries a Character.
    /// </summary>
    private static bool OwnsTarget(ZDOID target, long owner) {
        ZDO zdo = ZDOMan.instance.GetZDO(target);
        GameObject prefab = zdo == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
        return zdo != null && zdo.GetOwner() == owner && prefab && prefab.GetComponent<Character>();
    }

    /// <summary>
    /// Server side of all three actions. The award's UserID must equal the sender's uid, or the
    /// host session for loopback, so a sender can only address its own awards.
    /// </summary>
    private static void Receive(ZNetPeer sender, Connection connection, ZPackage package) {
        if (!ZNet.instance.IsServer() || package.Size() > 128) return;
        long owner = sender == null ? ZDOMan.GetSessionID() : sender.m_uid;
        ZRpc source = sender?.m_rpc;
        try {
            int action = package.ReadInt();
            ZDOID target = package.ReadZDOID();
            ZDOID award = package.ReadZDOID();
            if (target.IsNone() || award.IsNone() || award.UserID != owner) return;
            Applications.TryGetValue(target, out Dictionary<ZDOID, Application> awards);
            if (action == Register) {
                long identifier = package.ReadLong();
                ZDOID caster = package.ReadZDOID();
                long casterPeer = package.ReadLong();
                float remaining = package.ReadSingle();
                // Registration ids from one connection must increase, even when the registration
                // is then rejected.
                if (identifier <= connection.Registration) return;
                connection.Registration = identifier;
                if (float.IsNaN(remaining) || float.IsInfinity(remaining) || remaining <= 0f
                    || !Receiver(caster, casterPeer, out ZRpc receiver)) return;
                ZDO zdo = ZDOMan.instance.GetZDO(target);
                GameObject prefab = zdo == null ? null : ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                if (!prefab || !prefab.GetComponent<Character>()) return;
                if (awards == null) Applications[target] = awards = new();
                // Drops this sender's other records for the target unless they are broken and
                // still awaiting payout, leaving one live shield per target per sender.
                foreach (ZDOID old in awards.Where(pair => pair.Key != award &&
                    ReferenceEquals(pair.Value.Source, source) && (!pair.Value.Broken || pair.Value.Consumed))
                    .Select(pair => pair.Key).ToArray()) awards.Remove(old);
                if (!awards.TryGetValue(award, out Application application)) awards[award] = application = new();
                application.Caster = caster; application.CasterPeer = casterPeer; application.Receiver = receiver;
                application.Owner = owner; application.Source = source;
                application.Expires = Time.realtimeSinceStartup + remaining + TransitGrace;
                application.VerifyUntil = Time.realtimeSinceStartup + OwnershipWait;
                // May be false now; Process retries the check until VerifyUntil.
                application.Verified = OwnsTarget(target, owner);
                Process(target, application);
            } else if (awards != null && awards.TryGetValue(award, out Application state) &&
                ReferenceEquals(state.Source, source)) {
                if (action == Break) state.Broken = true;
                else if (action == Forget) state.Ended = true;
                else return;
                Process(target, state);
                // A record is kept after Forget only while a reported break still awaits payout.
                if (state.Ended && (!state.Broken || state.Consumed)) awards.Remove(award);
                if (awards.Count == 0) Applications.Remove(target);
            }
        } catch (EndOfStreamException) { }
    }

    /// <summary>
    /// Order matters: expiry spends the record first, verification is retried only within its
    /// window, and payout needs a verified, broken, unspent record.
    /// </summary>
    private static void Process(ZDOID target, Application application) {
        if (Time.realtimeSinceStartup > application.Expires) { application.Consumed = true; return; }
        if (!application.Verified && Time.realtimeSinceStartup <= application.VerifyUntil)
            application.Verified = OwnsTarget(target, application.Owner);
        if (!application.Verified || !application.Broken || application.Consumed) return;
        ZDO zdo = ZDOMan.instance.GetZDO(target);
        // The target must still belong to the registering owner, or have changed owner or been
        // destroyed while owned by it within TransitGrace; an owner change at 100 s allows a break
        // processed at 105 s but not at 112 s.
        if (zdo?.GetOwner() != application.Owner &&
            Time.realtimeSinceStartup - application.OwnerLeft > TransitGrace &&
            !(zdo == null && application.DestroyedOwner == application.Owner &&
                Time.realtimeSinceStartup - application.Destroyed <= TransitGrace)) {
            application.Consumed = true;
            return;
        }
        // Spent before delivery, so a failed receiver check is not retried.
        application.Consumed = true;
        // The caster must still be reached through the same rpc recorded at registration.
        if (!Receiver(application.Caster, application.CasterPeer, out ZRpc rpc) ||
            !ReferenceEquals(rpc, application.Receiver)) return;
        if (rpc == null) RewardLocal(application.Caster);
        else {
            // Each receiver connection gets its own increasing delivery id, matching the client's
            // lastDelivery check.
            Connection state = Connections.GetValue(rpc, _ => new());
            ZPackage package = new();
            package.Write(++state.Delivery);
            package.Write(application.Caster);
            rpc.Invoke(Delivery, package);
        }
    }

    /// <summary>
    /// Uses the skill and factor of the shield registered in ObjectDB, not the broken instance, and
    /// only for the owned local player.
    /// </summary>
    private static void RewardLocal(ZDOID caster) {
        Player player = Player.m_localPlayer;
        if (!player || player.GetZDOID() != caster || !player.IsOwner()) return;
        if (ObjectDB.instance.GetStatusEffect(ShieldHash) is SE_Shield shield)
            player.GetSkills().RaiseSkill(shield.m_levelUpSkillOnBreak, shield.m_levelUpSkillFactor);
    }

    /// <summary>
    /// Marks when a verified owner gives up the target, which starts the owner-change grace in
    /// Process.
    /// </summary>
    private static void OwnerChanging(ZDO __instance, long uid) {
        if (!ZNet.instance || !ZNet.instance.IsServer() || __instance.GetOwner() == uid
            || !Applications.TryGetValue(__instance.m_uid, out Dictionary<ZDOID, Application> awards)) return;
        long previous = __instance.GetOwner();
        foreach (Application state in awards.Values.Where(state => state.Verified && state.Owner == previous))
            state.OwnerLeft = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Records who owned the target at destruction, or 0 when its ZDO is already gone.
    /// </summary>
    private static void Destroying(ZDOID uid) {
        if (!ZNet.instance || !ZNet.instance.IsServer() || !Applications.TryGetValue(uid, out var awards)) return;
        long owner = ZDOMan.instance.GetZDO(uid)?.GetOwner() ?? 0;
        foreach (Application state in awards.Values) {
            state.DestroyedOwner = owner; state.Destroyed = Time.realtimeSinceStartup;
        }
    }

    /// <summary>
    /// Every 0.25 s the server processes each record, then drops it once expired, unverified past
    /// its window, destroyed beyond grace, cut off from its sender, or ended and settled. Keys and
    /// entries are copied first so removal during iteration is allowed.
    /// </summary>
    private static void Cleanup(ZNet __instance) {
        if (!__instance.IsServer() || Time.realtimeSinceStartup < nextCleanup) return;
        nextCleanup = Time.realtimeSinceStartup + .25f;
        foreach (ZDOID target in Applications.Keys.ToArray()) {
            if (!Applications.TryGetValue(target, out var awards)) continue;
            foreach (var pair in awards.ToArray()) {
                Application state = pair.Value;
                Process(target, state);
                if (Time.realtimeSinceStartup > state.Expires ||
                    (!state.Verified && Time.realtimeSinceStartup > state.VerifyUntil) ||
                    (Time.realtimeSinceStartup - state.Destroyed > TransitGrace &&
                    !float.IsNegativeInfinity(state.Destroyed)) ||
                    (state.Source != null && !state.Source.IsConnected()) ||
                    (state.Ended && (!state.Broken || state.Consumed))) awards.Remove(pair.Key);
            }
            if (awards.Count == 0) Applications.Remove(target);
        }
    }

    /// <summary>
    /// Drops every record sent by or due to this peer and its connection counters.
    /// </summary>
    private static void Disconnected(ZNetPeer peer) {
        foreach (ZDOID target in Applications.Keys.ToArray()) {
            Dictionary<ZDOID, Application> awards = Applications[target];
            foreach (ZDOID award in awards.Where(pair => ReferenceEquals(pair.Value.Source, peer.m_rpc) ||
                ReferenceEquals(pair.Value.Receiver, peer.m_rpc)).Select(pair => pair.Key).ToArray())
                awards.Remove(award);
            if (awards.Count == 0) Applications.Remove(target);
        }
        Connections.Remove(peer.m_rpc);
    }

    /// <summary>
    /// On shutdown all state and counters restart, so ids in the next session begin again at 1.
    /// </summary>
    private static void ClearSession() {
        Applications.Clear();
        Shields = new();
        Connections = new();
        serverConnection = new();
        receivingConnection = null;
        lastDelivery = nextRegistration = 0;
        nextShield = 0; nextCleanup = 0;
    }
}
