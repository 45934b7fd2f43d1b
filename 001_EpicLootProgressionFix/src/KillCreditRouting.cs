/*
 * Kill credit is decided on the server. The transpiler replaces Character.OnDeath's single
 * GetPlayerList call with Route. Route builds a Credit from the dead creature's ZDO and either
 * hands it to Deliver on the server or sends it through the Request RPC. The server reads the
 * fields in the same order and calls Deliver. Deliver registers the kill for each ready, connected
 * peer whose name hash is among the creature's attacker flags, and for a hosting player. Route
 * returns an empty list, so the native loop registers nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    /// Kill credit is decided on the server: every connected peer whose
    /// player name is recorded among the dead creature's attackers receives
    /// the kill. A client sends the credit to the server instead of
    /// registering it with single recipients.
    [HarmonyPatch]
    internal static class KillCreditRouting
    {
        /// <summary>
        /// Both client and server must use this exact RPC name.
        /// </summary>
        private const string Request = "valheim.epiclootprogressionfix.kill-credit.1";
        /// <summary>
        /// ZDOExtraData's static map of integer values, read by reflection and keyed by ZDO id.
        /// </summary>
        private static readonly FieldInfo Integers = AccessTools.Field(typeof(ZDOExtraData), "s_ints");
        /// <summary>
        /// Shared empty result; nothing is ever added to it here.
        /// </summary>
        private static readonly List<ZNet.PlayerInfo> NoRecipients = new List<ZNet.PlayerInfo>();

        private sealed class Credit
        {
            internal string Enemy;
            internal int Boss;
            internal int Modifiers;
            internal int Attackers;
            internal bool Cheated;
            /// <summary>
            /// Keys from the creature's integer map whose value is nonzero; Participated looks up
            /// attacker names among them.
            /// </summary>
            internal HashSet<int> Flags;
        }

        // The server accepts kill credits from each newly connected peer.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection)), HarmonyPostfix]
        private static void Register(ZNet __instance, ZNetPeer peer)
        {
            if (!__instance.IsServer())
            {
                return;
            }

            // A handler is registered on each new peer's RPC, and the captured peer is checked for
            // readiness on every call.
            peer.m_rpc.Register<ZPackage>(Request, (rpc, package) =>
            {
                // Only ready, connected peers are credited, and oversized
                // packages are refused.
                if (!peer.IsReady() || !rpc.IsConnected() || package.Size() > 65536)
                {
                    return;
                }

                try
                {
                    // Fields are read in the same order Route writes them.
                    var credit = new Credit
                    {
                        Enemy = package.ReadString(),
                        Boss = package.ReadInt(),
                        Modifiers = package.ReadInt(),
                        Attackers = package.ReadInt(),
                        Cheated = package.ReadBool(),
                        Flags = new HashSet<int>()
                    };
                    var count = package.ReadInt();
                    // Caps the flag count, so a package can't demand an unbounded loop.
                    if (count < 0 || count > 4096)
                    {
                        return;
                    }

                    for (var index = 0; index < count; ++index)
                    {
                        // Duplicate flags collapse in the set.
                        credit.Flags.Add(package.ReadInt());
                    }
                    Deliver(credit);
                }
                catch (EndOfStreamException)
                {
                    // Malformed packages are ignored.
                }
            });
        }

        private static bool Participated(Credit credit, string name)
        {
            // The key is the decimal text of s_attackers followed by the player name, hashed the
            // same way as the keys in the creature's integer map.
            return credit.Flags.Contains((ZDOVars.s_attackers.ToString() + name).GetStableHashCode());
        }

        private static void Deliver(Credit credit)
        {
            var network = ZNet.instance;
            // Only the server registers credit.
            if (!network || !network.IsServer())
            {
                return;
            }

            // Prevent a duplicate hostname and player name pair from double-crediting.
            var credited = new HashSet<(string host, string name)>();
            // Peers are visited in reverse order, so among peers sharing a host name and player
            // name, the last one listed is the one credited.
            foreach (var peer in network.GetPeers().AsEnumerable().Reverse())
            {
                if (peer.IsReady() && peer.m_rpc.IsConnected() && Participated(credit, peer.m_playerName) &&
                    credited.Add((peer.m_socket.GetHostName(), peer.m_playerName)))
                {
                    Game.instance.RegisterKill(peer.m_uid, credit.Enemy, credit.Boss,
                        (KillModifiers)credit.Modifiers, credit.Attackers, credit.Cheated);
                }
            }

            // A hosting player is credited locally; a dedicated server has none.
            if (!network.IsDedicated() && Participated(credit, Game.instance.GetPlayerProfile().GetName()))
            {
                // The hosting player's own kill is registered directly, with sender 0.
                Game.instance.RPC_RegisterKill(0L, credit.Enemy, credit.Boss, credit.Modifiers,
                    credit.Attackers, credit.Cheated);
            }
        }

        private static List<ZNet.PlayerInfo> Route(ZNet network, Character creature, bool cheated)
        {
            var zdo = GameFields.CharacterView(creature).GetZDO();
            var integers = (System.Collections.IDictionary)Integers.GetValue(null);
            // A creature with no integer entry gives null here, which leaves the flags empty.
            var signers = integers[zdo.m_uid] as IEnumerable<KeyValuePair<int, int>>;
            var credit = new Credit
            {
                Enemy = creature.m_name,
                Boss = creature.BossOrder(),
                Modifiers = zdo.GetInt(ZDOVars.s_modifiers, 0),
                Attackers = zdo.GetInt(ZDOVars.s_attackers, 0),
                Cheated = cheated,
                Flags = signers == null ? new HashSet<int>() :
                    new HashSet<int>(signers.Where(pair => pair.Value != 0).Select(pair => pair.Key))
            };
            // On the server the credit is delivered at once.
            if (network.IsServer())
            {
                Deliver(credit);
                return NoRecipients;
            }

            // A client with no ready, connected server peer drops the credit.
            var server = network.GetServerPeer();
            if (server == null || !server.IsReady() || !server.m_rpc.IsConnected())
            {
                return NoRecipients;
            }

            // Written in the order the server's handler reads.
            var package = new ZPackage();
            package.Write(credit.Enemy);
            package.Write(credit.Boss);
            package.Write(credit.Modifiers);
            package.Write(credit.Attackers);
            package.Write(credit.Cheated);
            package.Write(credit.Flags.Count);
            foreach (var flag in credit.Flags)
            {
                package.Write(flag);
            }
            // The client registers nothing itself; the server decides who is credited.
            server.m_rpc.Invoke(Request, package);
            return NoRecipients;
        }

        // The native recipient list is replaced by Route, which returns no
        // recipients after handling the credit itself.
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath)), HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Recipients(IEnumerable<CodeInstruction> instructions)
        {
            var source = instructions.ToList();
            var list = AccessTools.Method(typeof(ZNet), nameof(ZNet.GetPlayerList));
            var register = AccessTools.Method(typeof(Game), nameof(Game.RegisterKill));
            var start = source.FindIndex(value => value.Calls(list));
            var send = source.FindIndex(value => value.Calls(register));
            // Exactly one GetPlayerList call and one RegisterKill call must exist, and a local
            // must be loaded just before RegisterKill; that local is RegisterKill's last argument,
            // the cheat flag.
            if (start < 0 || start != source.FindLastIndex(value => value.Calls(list)) ||
                send < 1 || send != source.FindLastIndex(value => value.Calls(register)) ||
                !source[send - 1].IsLdloc())
            {
                throw new InvalidOperationException("The native death-credit recipient loop changed.");
            }

            // Labels on the replaced call move to the first inserted instruction.
            var current = new CodeInstruction(OpCodes.Ldarg_0);
            current.labels.AddRange(source[start].labels);
            source[start].labels.Clear();
            // A copy of that load passes the cheat flag to Route as its third argument.
            var delivery = new CodeInstruction(source[send - 1].opcode, source[send - 1].operand);
            // The ZNet instance already on the stack for GetPlayerList becomes Route's first
            // argument.
            source[start].opcode = OpCodes.Call;
            source[start].operand = AccessTools.Method(typeof(KillCreditRouting), nameof(Route));
            // This inserts ldarg_0 for the dying character and then the cheat flag, ahead of the
            // call to Route.
            source.InsertRange(start, new[] { current, delivery });
            return source;
        }
    }
}
