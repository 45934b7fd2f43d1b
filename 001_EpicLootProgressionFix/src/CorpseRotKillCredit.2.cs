/*
 * Replaces EpicLoot's own Corpse Rot death handler with one that credits each creature kill to a
 * player and plays the burst on that player's client. Damage patches record on the creature's ZDO
 * which player applied poison, fire or spirit damage and until when, so periodic ticks and the
 * killing blow can be credited. When the owning client sees a credited creature die, it sends a
 * death event to the server. The server checks that the sender owns the creature, or owned it
 * within the last 15 seconds, and forwards the event to the credited player's peer, whose client
 * runs the burst once per creature.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EpicLoot;
using EpicLoot.MagicItemEffects.Shards;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix;

internal static class CorpseRotKillCredit
{
    /// <summary>
    /// RPC names and ZDO keys; the death event travels from the creature's owner to the server
    /// (request) and then from the server to the credited player (delivery).
    /// </summary>
    private const string DeathRequest = "valheim.epiclootprogressionfix.corpse-rot-death";
    private const string DeathDelivery = "valheim.epiclootprogressionfix.corpse-rot-delivery";
    private const string PoisonPlayer = "valheim.epiclootprogressionfix.corpse-rot-poison-player";
    private const string PoisonExpiry = "valheim.epiclootprogressionfix.corpse-rot-poison-expiry";
    private const string BurningPlayer = "valheim.epiclootprogressionfix.corpse-rot-burning-player";
    private const string BurningExpiry = "valheim.epiclootprogressionfix.corpse-rot-burning-expiry";
    private const string SpiritPlayer = "valheim.epiclootprogressionfix.corpse-rot-spirit-player";
    private const string SpiritExpiry = "valheim.epiclootprogressionfix.corpse-rot-spirit-expiry";
    private const string LethalPlayer = "valheim.epiclootprogressionfix.corpse-rot-lethal-player";
    private const float DestructionLifetime = 15f;
    /// <summary>
    /// Hash of EpicLoot's Corpse Rot cooldown effect; Burst skips while the player has it.
    /// </summary>
    private static readonly int Cooldown = "EL_BonemassPoisonCooldown".GetStableHashCode();
    /// <summary>
    /// Client side: creatures that already had a chance to burst. Each creature is added once, even
    /// when Burst then stops on a later check.
    /// </summary>
    private static readonly HashSet<ZDOID> Consumed = new();
    /// <summary>
    /// Server side: creatures whose death was already forwarded, so a repeated report is dropped.
    /// </summary>
    private static readonly HashSet<ZDOID> Forwarded = new();
    /// <summary>
    /// Server side: owner and real time of destroyed creature ZDOs, so a report arriving after
    /// destruction can still be checked against the owner.
    /// </summary>
    private static readonly Dictionary<ZDOID, (long Player, float Time)> Destroyed = new();
    /// <summary>
    /// Set around RPC_Damage and the damage-over-time updates, then restored, so nested calls see
    /// their own values.
    /// </summary>
    [ThreadStatic] private static Character ReceivingCharacter;
    [ThreadStatic] private static Character TickCharacter;
    [ThreadStatic] private static HitData ReceivingHit;
    [ThreadStatic] private static long TickingPlayer;
    /// <summary>
    /// Lets other code read who is credited for the poison or burn tick now running on this
    /// character; returns 0 outside a tick.
    /// </summary>
    internal static long PeriodicDamagePlayer(Character character)
    { return character == TickCharacter ? TickingPlayer : 0L; }
    private static readonly AccessTools.FieldRef<SE_Poison, float> PoisonRemaining =
        AccessTools.FieldRefAccess<SE_Poison, float>("m_damageLeft");
    private static readonly AccessTools.FieldRef<StatusEffect, Character> EffectCharacter =
        AccessTools.FieldRefAccess<StatusEffect, Character>("m_character");
    private static readonly Action<Vector3> Explosion = AccessTools.MethodDelegate<Action<Vector3>>(
        AccessTools.Method(typeof(BonemassCorpseRot), "SpawnExplosionFx"));
    private static readonly Action<Player> ShowCooldown = AccessTools.MethodDelegate<Action<Player>>(
        AccessTools.Method(typeof(BonemassCorpseRot), "ShowCooldown"));

    /// <summary>
    /// Throws if EpicLoot's handler can't be found, so its burst and this class's burst never both
    /// run unnoticed.
    /// </summary>
    internal static void Initialize(Harmony harmony)
    {
        MethodInfo entry = AccessTools.Method(typeof(BonemassCorpseRot).GetNestedType(
            "OnDeath_Patch", BindingFlags.NonPublic), "Postfix")
            ?? throw new InvalidOperationException("EpicLoot's Corpse Rot death handler moved.");
        harmony.Unpatch(AccessTools.Method(typeof(Character), nameof(Character.OnDeath)), entry);
    }

    /// <summary>
    /// Returns 0 for a missing or destroyed attacker; non-player attackers are resolved through
    /// SummonedBats.SummonerId.
    /// </summary>
    private static long Credit(Character attacker)
    {
        if (!(bool)attacker) return 0L;
        return attacker is Player player ? player.GetPlayerID() : SummonedBats.SummonerId(attacker);
    }

    /// <summary>
    /// Spirit damage shares SE_Burning with fire, so the effect's name hash picks the spirit keys;
    /// every other non-poison effect uses the burning keys.
    /// </summary>
    private static (string Player, string Expiry) Keys(StatusEffect effect)
    {
        return effect is SE_Poison ? (PoisonPlayer, PoisonExpiry)
            : effect.NameHash() == SEMan.s_statusEffectSpirit ? (SpiritPlayer, SpiritExpiry)
            : (BurningPlayer, BurningExpiry);
    }

    /// <summary>
    /// Called in place of the Stormcaller strike's radius damage; a null or destroyed attacker
    /// becomes the local player, so the struck creatures have an attacker to credit.
    /// </summary>
    private static void Stormcaller(Player attacker, Vector3 center, float radius, HitData.DamageTypes damage)
    { DamageInRadius.DamageEnemiesInRadius(attacker ? attacker : Player.m_localPlayer, center, radius, damage); }

    /// <summary>
    /// Write order must match ReadEvent: creature, player, center, position.
    /// </summary>
    private static ZPackage Event(ZDOID creature, long player, Vector3 center, Vector3 position)
    {
        ZPackage package = new();
        package.Write(creature);
        package.Write(player);
        package.Write(center);
        package.Write(position);
        return package;
    }

    private static void ReportDeath(ZDOID creature, long player, Vector3 center, Vector3 position)
    {
        // When the owner of the creature is also the credited player, the burst runs here without
        // a round trip.
        Player target = Player.m_localPlayer;
        if (target && target.GetPlayerID() == player)
        { Burst(creature, player, center, position); return; }
        ZPackage package = Event(creature, player, center, position);
        // A host reports to itself with a null sender; the package is rebuilt from its bytes so
        // reading starts at the beginning.
        if (ZNet.instance.IsServer()) ReceiveDeath(null, new ZPackage(package.GetArray()));
        else ZNet.instance.GetServerPeer()?.m_rpc.Invoke(DeathRequest, new object[] { package });
    }

    /// <summary>
    /// Returns false for truncated or malformed data, an empty creature id, player 0 or non-finite
    /// vectors; the out values are reset first so a false result leaves no partial data.
    /// </summary>
    private static bool ReadEvent(ZPackage package, out ZDOID creature, out long player, out Vector3 center, out Vector3 position)
    {
        creature = ZDOID.None;
        player = 0L;
        center = position = Vector3.zero;
        try
        {
            creature = package.ReadZDOID();
            player = package.ReadLong();
            center = package.ReadVector3();
            position = package.ReadVector3();
            return creature != ZDOID.None && player != 0L && Finite(center) && Finite(position);
        }
        catch (Exception error) when (error is System.IO.EndOfStreamException or System.IO.IOException or ArgumentException)
        { return false; }
    }

    /// <summary>
    /// A very large but finite component also fails: x = 1e20 gives a squared length of 1e40, which
    /// overflows float to infinity.
    /// </summary>
    private static bool Finite(Vector3 value) => !float.IsNaN(value.sqrMagnitude) && !float.IsInfinity(value.sqrMagnitude);
    private static void ReceiveDeath(ZNetPeer sender, ZPackage package)
    {
        if (!ZNet.instance.IsServer() || !ReadEvent(package, out ZDOID creature, out long player, out Vector3 center, out Vector3 position))
            return;
        // A remote sender must be a ready, connected client and not the server itself.
        if (sender != null && (!sender.IsReady() || !sender.m_rpc.IsConnected() || sender.m_server || sender.m_uid == ZDOMan.GetSessionID()))
            return;
        // The expected owner is the sender, or the server's own session when it reports to itself.
        long expected = sender?.m_uid ?? ZDOMan.GetSessionID();
        ZDO data = ZDOMan.instance.GetZDO(creature);
        if (data != null)
        {
            // A live creature must be owned by the reporter and must not be a player.
            if (data.GetOwner() != expected || !IsCreature(data)) return;
        }
        else if (!Destroyed.TryGetValue(creature, out (long Player, float Time) destroyed) || destroyed.Player != expected
            || Time.realtimeSinceStartup - destroyed.Time > DestructionLifetime)
            return;
        // Checked only after validation, so a rejected report doesn't block a valid one for the
        // same creature.
        if (!Forwarded.Add(creature)) return;
        Player target = Player.m_localPlayer;
        if (target && target.GetPlayerID() == player)
        { Burst(creature, player, center, position); return; }
        // The event goes to the first peer whose character ZDO carries the credited player ID; if
        // none matches, it is dropped.
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            if (peer.IsReady() && peer.m_rpc.IsConnected() && !peer.m_server
                && ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) == player)
            { peer.m_rpc.Invoke(DeathDelivery, new object[] { Event(creature, player, center, position) }); return; }
    }

    private static bool IsCreature(ZDO data)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
        Character character = prefab ? prefab.GetComponent<Character>() : null;
        return character && !character.IsPlayer();
    }

    private static void ReceiveDelivery(ZPackage package)
    { if (ReadEvent(package, out ZDOID creature, out long player, out Vector3 center, out Vector3 position)) Burst(creature, player, center, position); }
    /// <summary>
    /// center is the area-damage origin and position is where the explosion effect plays.
    /// </summary>
    private static void Burst(ZDOID creature, long playerId, Vector3 center, Vector3 position)
    {
        Player player = Player.m_localPlayer;
        if (!player || player.GetPlayerID() != playerId || !Consumed.Add(creature)
            || player.IsDead() || !player.HasActiveMagicEffect(MagicEffectType.CorpseRot,
            out float tier) || tier <= 0f || player.GetSEMan().HaveStatusEffect(Cooldown)) return;
        // For example, tier 2 with a PoisonPerTier of 20 deals 40 poison to enemies within the
        // configured radius around center.
        ShowCooldown(player);
        Explosion(position);
        DamageInRadius.DamageEnemiesInRadius(player, center, EffectConfig.Get(MagicEffectType.CorpseRot, "Radius", 2f),
            new HitData.DamageTypes { m_poison = tier * EffectConfig.Get(MagicEffectType.CorpseRot, "PoisonPerTier", 20f) });
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    private static class ReceivingDamage
    {
        /// <summary>
        /// Saves the outer values in __state so the Finalizer can restore them even if RPC_Damage
        /// throws.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit, out (Character, HitData) __state)
        {
            __state = (ReceivingCharacter, ReceivingHit);
            ReceivingCharacter = __instance;
            ReceivingHit = hit;
        }

        private static void Finalizer((Character, HitData) __state)
        {
            ReceivingCharacter = __state.Item1;
            ReceivingHit = __state.Item2;
        }
    }

    [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
    private static class AcceptedPoison
    {
        /// <summary>
        /// True when the incoming damage is at least what the current poison has left; only then
        /// does the postfix rewrite the credit.
        /// </summary>
        private static void Prefix(SE_Poison __instance, float damage, out bool __state)
        { __state = damage >= PoisonRemaining(__instance); }

        private static void Postfix(SE_Poison __instance, bool __state)
        {
            Character character = EffectCharacter(__instance);
            ZNetView view = character ? GameFields.CharacterView(character) : null;
            // Only the creature's owner writes its ZDO; players are never tracked.
            if (!__state || !view || !view.IsValid() || !view.IsOwner() || character.IsPlayer()) return;
            // Damage applied outside this creature's RPC_Damage gets player 0, which clears the
            // credit and sets the expiry to 0.
            long player = character == ReceivingCharacter ? Credit(ReceivingHit?.GetAttacker()) : 0L;
            ZDO data = view.GetZDO();
            data.Set(PoisonPlayer, player);
            data.Set(PoisonExpiry, player != 0L ? ZNet.instance.GetTime().AddSeconds(__instance.m_ttl).Ticks : 0L);
        }
    }

    [HarmonyPatch]
    private static class AcceptedBurn
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage));
            yield return AccessTools.Method(typeof(SE_Burning), nameof(SE_Burning.AddSpiritDamage));
        }

        /// <summary>
        /// __result is the value returned by AddFireDamage or AddSpiritDamage; a false result
        /// changes nothing.
        /// </summary>
        private static void Postfix(SE_Burning __instance, bool __result)
        {
            Character character = EffectCharacter(__instance);
            ZNetView view = character ? GameFields.CharacterView(character) : null;
            if (!__result || !view || !view.IsValid() || !view.IsOwner() || character.IsPlayer()) return;
            (string player, string expiry) = Keys(__instance);
            long source = character == ReceivingCharacter ? Credit(ReceivingHit?.GetAttacker()) : 0L;
            ZDO data = view.GetZDO();
            DateTime expiration = ZNet.instance.GetTime();
            // Uncredited damage keeps the stored player and only extends a credit that hasn't
            // expired; once expired, it is left alone.
            if (source != 0L) data.Set(player, source);
            else if (data.GetLong(expiry, 0L) < expiration.Ticks) return;
            data.Set(expiry, expiration.AddSeconds(__instance.m_ttl).Ticks);
        }
    }

    [HarmonyPatch]
    private static class DamageOverTimeTick
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(SE_Poison), nameof(SE_Poison.UpdateStatusEffect));
            yield return AccessTools.Method(typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect));
        }

        private static void Prefix(StatusEffect __instance, out (Character, long) __state)
        {
            __state = (TickCharacter, TickingPlayer);
            TickCharacter = EffectCharacter(__instance);
            ZDO data = TickCharacter ? GameFields.CharacterView(TickCharacter)?.GetZDO() : null;
            (string player, string expiry) = Keys(__instance);
            // An expired or missing credit yields 0, so a tick after the timer ends credits
            // nobody.
            TickingPlayer = data != null && data.GetLong(expiry, 0L) >= ZNet.instance.GetTime().Ticks ? data.GetLong(player, 0L) : 0L;
        }

        private static void Finalizer((Character, long) __state)
        {
            TickCharacter = __state.Item1;
            TickingPlayer = __state.Item2;
        }
    }

    [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Stop))]
    private static class EndDamageOverTime
    {
        private static void Prefix(StatusEffect __instance)
        {
            // Clears the credit when the poison or burn stops, so a later effect doesn't inherit
            // it.
            if (__instance is not (SE_Poison or SE_Burning)) return;
            Character character = EffectCharacter(__instance);
            ZNetView view = character ? GameFields.CharacterView(character) : null;
            if (!view || !view.IsValid() || !view.IsOwner() || character.IsPlayer()) return;
            (string player, string expiry) = Keys(__instance);
            view.GetZDO().Set(player, 0L);
            view.GetZDO().Set(expiry, 0L);
        }
    }

    [HarmonyPatch(typeof(StrikeCausesLightning), nameof(StrikeCausesLightning.OnDamageDealt))]
    private static class StormcallerStrike
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Swaps the Stormcaller strike's DamageEnemiesInRadius call for Stormcaller.
            return Transpilers.CallInstead(instructions,
                instruction => instruction.Calls(AccessTools.Method(typeof(DamageInRadius), nameof(DamageInRadius.DamageEnemiesInRadius))),
                AccessTools.Method(typeof(CorpseRotKillCredit), nameof(Stormcaller)), 1,
                "EpicLoot's Stormcaller strike changed; expected one radius damage.");
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    private static class LethalDamage
    {
        /// <summary>
        /// Health before damage, so the postfix can tell when this call is the one that killed the
        /// creature.
        /// </summary>
        private static void Prefix(Character __instance, out float __state)
        { __state = __instance.GetHealth(); }

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Character __instance, HitData hit, float __state)
        {
            ZNetView view = GameFields.CharacterView(__instance);
            // Runs only on the hit that takes health from above 0 to 0 or less.
            if (__state <= 0f || __instance.GetHealth() > 0f || __instance.IsPlayer()
                || !view || !view.IsValid() || !view.IsOwner()) return;
            long player = Credit(hit?.GetAttacker());
            // A poison or burn tick has no attacker, so its credit comes from the tick running on
            // this same creature.
            if (player == 0L && ((hit != null && hit.m_hitType == HitData.HitType.Poisoned)
                || (hit != null && hit.m_hitType == HitData.HitType.Burning))
                && TickCharacter == __instance) player = TickingPlayer;
            (__instance.GetComponent<CorpseRotDeathCredit>() ?? __instance.gameObject.AddComponent<CorpseRotDeathCredit>()).Player = player;
            // Also stored on the ZDO, where CreatureDeath reads it when the component is absent.
            view.GetZDO().Set(LethalPlayer, player);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    private static class CreatureDeath
    {
        /// <summary>
        /// Runs first so the report is sent before other OnDeath handlers.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(Character __instance)
        {
            ZNetView view = GameFields.CharacterView(__instance);
            CorpseRotDeathCredit credit = __instance.GetComponent<CorpseRotDeathCredit>();
            if (__instance.IsPlayer() || !view || !view.IsValid() || !view.IsOwner()
                || (credit && credit.Reported)) return;
            long player = credit ? credit.Player : view.GetZDO().GetLong(LethalPlayer, 0L);
            // An uncredited death sends nothing.
            if (player == 0L) return;
            if (!credit) credit = __instance.gameObject.AddComponent<CorpseRotDeathCredit>();
            credit.Reported = true;
            ReportDeath(view.GetZDO().m_uid, player, __instance.GetCenterPoint(), __instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
    private static class RegisterTransport
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            // Each connection registers only the handler for its direction: the server accepts
            // requests from clients, and a client accepts deliveries from the server.
            if (__instance.IsServer())
                peer.m_rpc.Register<ZPackage>(DeathRequest, (rpc, package) =>
                {
                    // The packet must arrive on this same peer's connection, so ReceiveDeath
                    // checks ownership against the right peer.
                    if (ReferenceEquals(rpc, peer.m_rpc) && peer.IsReady()) ReceiveDeath(peer, package);
                });
            else if (peer.m_server)
                peer.m_rpc.Register<ZPackage>(DeathDelivery, (rpc, package) =>
                {
                    // Deliveries are accepted only from the current server connection.
                    if (ReferenceEquals(rpc, ZNet.instance.GetServerPeer()?.m_rpc))
                        ReceiveDelivery(package);
                });
        }
    }

    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.HandleDestroyedZDO))]
    private static class RememberDestruction
    {
        private static void Prefix(ZDOID uid)
        {
            // Removes entries older than 15 seconds before adding, which keeps Destroyed small.
            if (!ZNet.instance.IsServer()) return;
            foreach (ZDOID expired in Destroyed.Where(pair => Time.realtimeSinceStartup - pair.Value.Time > DestructionLifetime).Select(pair => pair.Key).ToArray())
                Destroyed.Remove(expired);
            ZDO data = ZDOMan.instance.GetZDO(uid);
            // Runs as a prefix because the ZDO, and its owner, are still readable before
            // destruction.
            if (data != null && IsCreature(data))
                Destroyed[uid] = (data.GetOwner(), Time.realtimeSinceStartup);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class EndSession
    {
        private static void Postfix()
        {
            // Clears per-session state so creature ids from the last world aren't treated as
            // already handled; the thread-static fields are reset only on the thread that runs
            // Shutdown.
            Consumed.Clear();
            Forwarded.Clear();
            Destroyed.Clear();
            TickCharacter = null;
            ReceivingCharacter = null;
            ReceivingHit = null;
            TickingPlayer = 0L;
        }
    }
}
