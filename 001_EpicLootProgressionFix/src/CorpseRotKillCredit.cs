/*
 * Credits EpicLoot's Corpse Rot kill effect to the player behind a creature's death and fires the
 * explosion on that player's machine. Harmony patches keep call context in thread-static fields
 * while a hit is received or a poison or burn tick runs. When poison or fire is accepted, they
 * also store the crediting player and an expiry in the creature's ZDO. When damage first drops a
 * creature to zero health, its owner records the lethal player on a CorpseRotDeathCredit component
 * and in the ZDO. OnDeath then reports it once, either bursting locally or sending it to the
 * server, which verifies ownership and relays it to the matching player's peer. Initialize must
 * run so EpicLoot's own death prefix is removed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using EpicLoot;
using EpicLoot.MagicItemEffects.Shards;
using EpicLoot.src.Magic.MagicItemEffects.Helpers;
using UnityEngine;

namespace EpicLootProgressionFix
{
    internal static class CorpseRotKillCredit
    {
        /// <summary>
        /// RPC names: the request goes from the creature's owner to the server, and the delivery
        /// goes from the server to the credited player's client.
        /// </summary>
        private const string DeathRequest = "valheim.epiclootprogressionfix.corpse-rot-death";
        private const string DeathDelivery = "valheim.epiclootprogressionfix.corpse-rot-delivery";
        /// <summary>
        /// ZDO keys holding a player id and an expiry in DateTime ticks, with poison, fire and
        /// spirit burning kept apart so one effect's credit and Stop never touch another's.
        /// </summary>
        private const string PoisonPlayer = "valheim.epiclootprogressionfix.corpse-rot-poison-player";
        private const string PoisonExpiry = "valheim.epiclootprogressionfix.corpse-rot-poison-expiry";
        private const string BurningPlayer = "valheim.epiclootprogressionfix.corpse-rot-burning-player";
        private const string BurningExpiry = "valheim.epiclootprogressionfix.corpse-rot-burning-expiry";
        private const string SpiritPlayer = "valheim.epiclootprogressionfix.corpse-rot-spirit-player";
        private const string SpiritExpiry = "valheim.epiclootprogressionfix.corpse-rot-spirit-expiry";
        private const string LethalPlayer = "valheim.epiclootprogressionfix.corpse-rot-lethal-player";
        /// <summary>
        /// Seconds the server keeps a destroyed creature's owner record for checking late death
        /// reports.
        /// </summary>
        private const float DestructionLifetime = 15f;

        /// <summary>
        /// Set by prefixes and put back by finalizers, so nested calls see their own context and
        /// the outer values return even when the patched method throws.
        /// </summary>
        [ThreadStatic] private static Character ReceivingCharacter;
        [ThreadStatic] private static Character TickCharacter;
        [ThreadStatic] private static HitData ReceivingHit;
        [ThreadStatic] private static long TickingPlayer;

        private static readonly int Cooldown = "EL_BonemassPoisonCooldown".GetStableHashCode();
        /// <summary>
        /// Consumed holds creatures already burst on this machine, Forwarded holds creatures the
        /// server already relayed, and Destroyed maps a destroyed creature to its last owner
        /// session and destruction time.
        /// </summary>
        private static readonly HashSet<ZDOID> Consumed = new HashSet<ZDOID>();
        private static readonly HashSet<ZDOID> Forwarded = new HashSet<ZDOID>();
        private static readonly Dictionary<ZDOID, (long Player, float Time)> Destroyed = new Dictionary<ZDOID, (long, float)>();
        /// <summary>
        /// Delegates bound to EpicLoot's private helpers, reused by Burst for the visual and the
        /// cooldown.
        /// </summary>
        private static readonly Action<Vector3> Explosion = AccessTools.MethodDelegate<Action<Vector3>>(AccessTools.Method(typeof(BonemassCorpseRot), "SpawnExplosionFx"));
        private static readonly Action<Player> ShowCooldown = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(BonemassCorpseRot), "ShowCooldown"));

        /// <summary>
        /// Yields a player only while this character's own poison or burn tick is running; any
        /// other caller gets 0.
        /// </summary>
        internal static long PeriodicDamagePlayer(Character character) { return character == TickCharacter ? TickingPlayer : 0; }
        internal static HitData HitReceivedBy(Character character) { return character != null && character == ReceivingCharacter ? ReceivingHit : null; }

        /// <summary>
        /// Prefers the component written by LethalDamage on this machine and falls back to the ZDO
        /// value; returns 0 when neither holds a player.
        /// </summary>
        internal static long LethalPlayerOf(Character character)
        {
            CorpseRotDeathCredit credit = character.GetComponent<CorpseRotDeathCredit>();
            return credit ? credit.Player : GameFields.CharacterView.Invoke(character).GetZDO().GetLong(LethalPlayer, 0);
        }

        internal static void Initialize(IntegrationPatches harmony)
        {
            // Looks up the private nested OnDeath_Patch.Prefix and unpatches only that method from
            // Character.OnDeath, throwing if it cannot be found.
            System.Reflection.MethodInfo handler = AccessTools.Method(typeof(BonemassCorpseRot).GetNestedType("OnDeath_Patch", System.Reflection.BindingFlags.NonPublic), "Prefix");
            if (handler == null) { throw new InvalidOperationException("EpicLoot's Corpse Rot death handler moved."); }
            harmony.Unpatch(AccessTools.Method(typeof(Character), "OnDeath"), handler);
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class ReceivingDamage
        {
            /// <summary>
            /// Saves the previous pair in __state before overwriting it, so nested RPC_Damage calls
            /// restore correctly.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit, out (Character Character, HitData Hit) __state)
            {
                __state = (ReceivingCharacter, ReceivingHit);
                ReceivingCharacter = __instance;
                ReceivingHit = hit;
            }

            private static void Finalizer((Character Character, HitData Hit) __state)
            {
                ReceivingCharacter = __state.Character;
                ReceivingHit = __state.Hit;
            }
        }

        [HarmonyPatch(typeof(SE_Poison), nameof(SE_Poison.AddDamage))]
        private static class AcceptedPoison
        {
            /// <summary>
            /// Compares before AddDamage changes the remaining poison. With 30 left, adding 20
            /// gives false and the existing credit is kept; adding 40 gives true.
            /// </summary>
            private static void Prefix(SE_Poison __instance, float damage, out bool __state) { __state = damage >= GameFields.PoisonLeft.Invoke(__instance); }
            private static void Postfix(SE_Poison __instance, bool __state)
            {
                Character character = GameFields.EffectCharacter.Invoke(__instance);
                ZNetView view = character ? GameFields.CharacterView.Invoke(character) : null;
                // Only the owner of a non-player creature writes credit, and only when the new
                // poison was large enough.
                if (!__state || !view || !view.IsValid() || !view.IsOwner() || character.IsPlayer()) { return; }
                // Poison applied outside this character's RPC_Damage, or by an attacker Credit
                // cannot resolve, gives 0, which clears the stored credit.
                long player = character == ReceivingCharacter ? Credit(ReceivingHit?.GetAttacker()) : 0;
                ZDO data = view.GetZDO();
                data.Set(PoisonPlayer, player);
                // Expiry is the server time plus the effect's m_ttl; it is 0 when no player is
                // credited, so ticks read nothing.
                data.Set(PoisonExpiry, player == 0 ? 0 : ZNet.instance.GetTime().AddSeconds(__instance.m_ttl).Ticks);
            }
        }

        [HarmonyPatch]
        private static class AcceptedBurn
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(SE_Burning), nameof(SE_Burning.AddFireDamage));
                yield return AccessTools.Method(typeof(SE_Burning), nameof(SE_Burning.AddSpiritDamage));
            }
            /// <summary>
            /// __result is the add method's own return; a rejected fire or spirit hit changes
            /// nothing.
            /// </summary>
            private static void Postfix(SE_Burning __instance, bool __result)
            {
                Character character = GameFields.EffectCharacter.Invoke(__instance);
                ZNetView view = character ? GameFields.CharacterView.Invoke(character) : null;
                if (!__result || !view || !view.IsValid() || !view.IsOwner() || character.IsPlayer()) { return; }
                var keys = Keys(__instance); string playerKey = keys.Item1, expiryKey = keys.Item2;
                long player = character == ReceivingCharacter ? Credit(ReceivingHit?.GetAttacker()) : 0;
                ZDO data = view.GetZDO(); DateTime now = ZNet.instance.GetTime();
                // An uncredited hit only extends an unexpired credit. For example, a player sets
                // fire, then 2 s later fire with no attacker refreshes the burn, and the expiry
                // moves forward still naming that player.
                if (player != 0) { data.Set(playerKey, player); }
                else if (data.GetLong(expiryKey, 0) < now.Ticks) { return; }
                data.Set(expiryKey, now.AddSeconds(__instance.m_ttl).Ticks);
            }
        }

        [HarmonyPatch]
        private static class DamageOverTimeTick
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(SE_Poison), nameof(SE_Poison.UpdateStatusEffect));
                yield return AccessTools.Method(typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect));
            }
            /// <summary>
            /// Resolves the player for this tick from the effect's ZDO keys, using 0 when the ZDO
            /// is missing or the expiry has passed.
            /// </summary>
            private static void Prefix(StatusEffect __instance, out (Character Character, long Player) __state)
            {
                __state = (TickCharacter, TickingPlayer);
                TickCharacter = GameFields.EffectCharacter.Invoke(__instance);
                ZDO data = TickCharacter ? GameFields.CharacterView.Invoke(TickCharacter)?.GetZDO() : null;
                var keys = Keys(__instance); string playerKey = keys.Item1, expiryKey = keys.Item2;
                TickingPlayer = data == null || data.GetLong(expiryKey, 0) < ZNet.instance.GetTime().Ticks ? 0 : data.GetLong(playerKey, 0);
            }
            private static void Finalizer((Character Character, long Player) __state) { TickCharacter = __state.Character; TickingPlayer = __state.Player; }
        }

        [HarmonyPatch(typeof(StatusEffect), nameof(StatusEffect.Stop))]
        private static class EndDamageOverTime
        {
            private static void Prefix(StatusEffect __instance)
            {
                // Clears both keys of the ending effect so a later unrelated tick on the same
                // creature is not credited.
                if (!(__instance is SE_Poison || __instance is SE_Burning)) { return; }
                Character character = GameFields.EffectCharacter.Invoke(__instance);
                ZNetView view = character ? GameFields.CharacterView.Invoke(character) : null;
                if (!view || !view.IsValid() || !view.IsOwner() || character.IsPlayer()) { return; }
                var keys = Keys(__instance);
                view.GetZDO().Set(keys.Item1, 0L);
                view.GetZDO().Set(keys.Item2, 0L);
            }
        }

        [HarmonyPatch(typeof(StrikeCausesLightning), "OnDamageDealt")]
        private static class StormcallerStrike
        {
            private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
            {
                // Swaps the single DamageEnemiesInRadius call for Stormcaller, passing 1 as the
                // expected number of matches and the message for when the call changes.
                return Transpilers.CallInstead(
                    instructions,
                    instruction => instruction.Calls(AccessTools.Method(typeof(DamageInRadius), nameof(DamageInRadius.DamageEnemiesInRadius))),
                    AccessTools.Method(typeof(CorpseRotKillCredit), nameof(Stormcaller)),
                    1,
                    "EpicLoot's Stormcaller strike changed; expected one radius damage.");
            }
        }

        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class LethalDamage
        {
            /// <summary>
            /// Health before the damage, compared in the postfix to detect the killing blow.
            /// </summary>
            private static void Prefix(Character __instance, out float __state) { __state = __instance.GetHealth(); }
            /// <summary>
            /// Runs after other postfixes so it sees the final health.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                ZNetView view = GameFields.CharacterView.Invoke(__instance);
                // Only a transition from alive to dead counts: 12 to -3 records credit, while 0 to
                // -5 on a corpse is ignored.
                if (__state <= 0 || __instance.GetHealth() > 0 || __instance.IsPlayer() || !view || !view.IsValid() || !view.IsOwner()) { return; }
                long player = Credit(hit?.GetAttacker());
                // A poison or burn hit with no creditable attacker falls back to the player whose
                // stored credit drives this character's current tick.
                if (player == 0 && (hit?.m_hitType == HitData.HitType.Poisoned || hit?.m_hitType == HitData.HitType.Burning) && TickCharacter == __instance) { player = TickingPlayer; }
                (__instance.GetComponent<CorpseRotDeathCredit>() ?? __instance.gameObject.AddComponent<CorpseRotDeathCredit>()).Player = player;
                // Also written to the ZDO so LethalPlayerOf can read it when the component is
                // absent.
                view.GetZDO().Set(LethalPlayer, player);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class CreatureDeath
        {
            /// <summary>
            /// Runs before other OnDeath prefixes; Reported makes a second OnDeath call on the same
            /// character do nothing.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance)
            {
                ZNetView view = GameFields.CharacterView.Invoke(__instance);
                CorpseRotDeathCredit credit = __instance.GetComponent<CorpseRotDeathCredit>();
                if (__instance.IsPlayer() || !view || !view.IsValid() || !view.IsOwner() || credit && credit.Reported) { return; }
                long player = LethalPlayerOf(__instance);
                if (player == 0) { return; }
                if (!credit) { credit = __instance.gameObject.AddComponent<CorpseRotDeathCredit>(); }
                credit.Reported = true;
                ReportDeath(view.GetZDO().m_uid, player, __instance.GetCenterPoint(), __instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static class RegisterTransport
        {
            private static void Postfix(ZNet __instance, ZNetPeer peer)
            {
                // The server accepts requests only on each peer's own connection once ready, and
                // clients accept deliveries only from the current server connection.
                if (__instance.IsServer()) { peer.m_rpc.Register<ZPackage>(DeathRequest, (rpc, package) => { if (ReferenceEquals(rpc, peer.m_rpc) && peer.IsReady()) { ReceiveDeath(peer, package); } }); }
                else if (peer.m_server) { peer.m_rpc.Register<ZPackage>(DeathDelivery, (rpc, package) => { if (ReferenceEquals(rpc, ZNet.instance.GetServerPeer()?.m_rpc)) { ReceiveDelivery(package); } }); }
            }
        }

        [HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static class RememberDestruction
        {
            /// <summary>
            /// Scratch list so expired keys are removed after enumerating Destroyed, never during
            /// it.
            /// </summary>
            private static readonly List<ZDOID> Expired = new List<ZDOID>();
            /// <summary>
            /// Records a creature's owner before its ZDO is destroyed and prunes records older than
            /// DestructionLifetime along with their Forwarded entries. Destroyed at 100 s, a report
            /// at 110 s passes and one at 116 s fails.
            /// </summary>
            private static void Prefix(ZDOID uid)
            {
                if (!ZNet.instance || !ZNet.instance.IsServer()) { return; }
                if (Destroyed.Count > 0)
                {
                    float now = Time.realtimeSinceStartup;
                    foreach (var record in Destroyed) { if (now - record.Value.Time > DestructionLifetime) { Expired.Add(record.Key); } }
                    foreach (ZDOID expired in Expired) { Destroyed.Remove(expired); Forwarded.Remove(expired); }
                    Expired.Clear();
                }
                ZDO data = ZDOMan.instance.GetZDO(uid);
                if (data != null && IsCreature(data)) { Destroyed[uid] = (data.GetOwner(), Time.realtimeSinceStartup); }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class EndSession
        {
            /// <summary>
            /// Clears all per-session state so ids and context from one session never reach the
            /// next.
            /// </summary>
            private static void Postfix()
            {
                Consumed.Clear();
                Forwarded.Clear();
                Destroyed.Clear();
                TickCharacter = null;
                ReceivingCharacter = null;
                ReceivingHit = null;
                TickingPlayer = 0;
            }
        }

        /// <summary>
        /// Resolves in order: a Player gives its id, a valid summon gives its summoner, a companion
        /// gives its leader's id, and anything else gives 0.
        /// </summary>
        private static long Credit(Character attacker)
        {
            if (!attacker) { return 0; }
            if (attacker is Player player) { return player.GetPlayerID(); }
            ZNetView summon = GameFields.CharacterView.Invoke(attacker);
            if (!summon || !summon.IsValid()) { return 0; }
            long summoner = SummonOwnership.SummonerId(attacker);
            if (summoner != 0) { return summoner; }
            Player leader = Companions.Leader(attacker);
            return leader ? leader.GetPlayerID() : 0;
        }

        private static (string, string) Keys(StatusEffect effect)
        {
            if (effect is SE_Poison) { return (PoisonPlayer, PoisonExpiry); }
            // Burning is split by name hash, with spirit keyed separately and every other burn
            // treated as fire.
            return effect.NameHash() == SEMan.s_statusEffectSpirit ? (SpiritPlayer, SpiritExpiry) : (BurningPlayer, BurningExpiry);
        }

        /// <summary>
        /// A null attacker is replaced by the local player, so the radius damage carries a Player
        /// that Credit can resolve.
        /// </summary>
        private static void Stormcaller(Player attacker, Vector3 center, float radius, HitData.DamageTypes damage) { DamageInRadius.DamageEnemiesInRadius(attacker ? attacker : Player.m_localPlayer, center, radius, damage); }

        /// <summary>
        /// Writes creature, player, center and position in that order; ReadEvent reads them back in
        /// the same order.
        /// </summary>
        private static ZPackage Event(ZDOID creature, long player, Vector3 center, Vector3 position)
        {
            var package = new ZPackage();
            package.Write(creature);
            package.Write(player);
            package.Write(center);
            package.Write(position);
            return package;
        }

        /// <summary>
        /// The credited local player bursts at once. The host hands a new package built from the
        /// written bytes to ReceiveDeath with a null sender, and other clients send the request to
        /// the server.
        /// </summary>
        private static void ReportDeath(ZDOID creature, long player, Vector3 center, Vector3 position)
        {
            Player local = Player.m_localPlayer;
            if (local && local.GetPlayerID() == player) { Burst(creature, player, center, position); return; }
            ZPackage package = Event(creature, player, center, position);
            if (ZNet.instance.IsServer()) { ReceiveDeath(null, new ZPackage(package.GetArray())); }
            else { ZNet.instance.GetServerPeer()?.m_rpc.Invoke(DeathRequest, package); }
        }

        private static bool ReadEvent(ZPackage package, out ZDOID creature, out long player, out Vector3 center, out Vector3 position)
        {
            creature = ZDOID.None; player = 0; center = position = Vector3.zero;
            try
            {
                creature = package.ReadZDOID(); player = package.ReadLong(); center = package.ReadVector3(); position = package.ReadVector3();
                // Rejects a missing creature, a zero player or non-finite vectors, and the catch
                // turns short or malformed packages into false.
                return creature != ZDOID.None && player != 0 && Finite(center) && Finite(position);
            }
            catch (Exception error) when (error is System.IO.EndOfStreamException || error is System.IO.IOException || error is ArgumentException) { return false; }
        }

        /// <summary>
        /// A NaN or infinite component makes sqrMagnitude NaN or infinite, so one check covers all
        /// three axes.
        /// </summary>
        private static bool Finite(Vector3 value) { return !float.IsNaN(value.sqrMagnitude) && !float.IsInfinity(value.sqrMagnitude); }

        private static void ReceiveDeath(ZNetPeer sender, ZPackage package)
        {
            if (!ZNet.instance.IsServer() || !ReadEvent(package, out ZDOID creature, out long player, out Vector3 center, out Vector3 position)) { return; }
            // A real sender must be ready, connected, not the server and not carrying the server's
            // own session id; a null sender is the host reporting itself.
            if (sender != null && (!sender.IsReady() || !sender.m_rpc.IsConnected() || sender.m_server || sender.m_uid == ZDOMan.GetSessionID())) { return; }
            long sessionId = sender?.m_uid ?? ZDOMan.GetSessionID();
            ZDO data = ZDOMan.instance.GetZDO(creature);
            // A live ZDO must be a creature owned by the reporting session, while a destroyed one
            // needs a recent Destroyed record with that owner.
            if (data != null) { if (data.GetOwner() != sessionId || !IsCreature(data)) { return; } }
            else if (!Destroyed.TryGetValue(creature, out var record) || record.Player != sessionId || Time.realtimeSinceStartup - record.Time > DestructionLifetime) { return; }
            // Forwarded lets each creature be relayed only once, even if several reports arrive.
            if (!Forwarded.Add(creature)) { return; }
            Player local = Player.m_localPlayer;
            if (local && local.GetPlayerID() == player) { Burst(creature, player, center, position); return; }
            // Sends to the first ready client peer whose character ZDO carries the credited player
            // id; if none matches, nothing is sent.
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (!peer.IsReady() || !peer.m_rpc.IsConnected() || peer.m_server) { continue; }
                if (ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0) != player) { continue; }
                peer.m_rpc.Invoke(DeathDelivery, Event(creature, player, center, position));
                return;
            }
        }

        private static bool IsCreature(ZDO data)
        {
            // Decides by the prefab's Character component, so only non-player characters count as
            // creatures.
            GameObject prefab = ZNetScene.instance.GetPrefab(data.GetPrefab());
            Character character = prefab ? prefab.GetComponent<Character>() : null;
            return character && !character.IsPlayer();
        }

        /// <summary>
        /// Client side of a delivery; malformed packages are dropped silently.
        /// </summary>
        private static void ReceiveDelivery(ZPackage package) { if (ReadEvent(package, out ZDOID creature, out long player, out Vector3 center, out Vector3 position)) { Burst(creature, player, center, position); } }

        private static void Burst(ZDOID creature, long playerId, Vector3 center, Vector3 position)
        {
            Player player = Player.m_localPlayer;
            // The creature is added to Consumed before the dead and cooldown checks, so a player
            // who is dead or cooling down loses that creature's burst for good.
            if (!player || player.GetPlayerID() != playerId || !player.HasActiveMagicEffect(MagicEffectType.CorpseRot, out float strength) || strength <= 0 || !Consumed.Add(creature) || player.IsDead() || player.GetSEMan().HaveStatusEffect(Cooldown)) { return; }
            ShowCooldown(player);
            Explosion(position);
            // With the default config and strength 3, this deals 3 × 20 = 60 poison within radius
            // 2 of the creature's center.
            DamageInRadius.DamageEnemiesInRadius(player, center, EffectConfig.Get(MagicEffectType.CorpseRot, "Radius", 2f), new HitData.DamageTypes { m_poison = strength * EffectConfig.Get(MagicEffectType.CorpseRot, "PoisonPerTier", 20f) });
        }
    }
}
