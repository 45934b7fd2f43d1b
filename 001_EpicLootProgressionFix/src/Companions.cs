/*
 * Classifies creatures as companions and finds the player a companion follows. The companion kind
 * comes from SummonOwnership.CompanionOf. Followers resolve to their summoner; tames resolve to
 * their MonsterAI follow target, falling back to the player name saved in the creature's ZDO. The
 * ZDO overload recognises a tame without a live character: it needs the tamed flag and a MonsterAI
 * on the prefab, and the creature must be neither a player summon nor a summoned bat.
 */
using HarmonyLib;
using UnityEngine;

namespace EpicLootProgressionFix
{
    static class Companions
    {
        internal static bool IsCompanion(Character character) =>
            SummonOwnership.CompanionOf(character) != SummonOwnership.Companion.None;

        internal static bool IsTame(Character character) =>
            SummonOwnership.CompanionOf(character) == SummonOwnership.Companion.Tame;

        internal static bool IsTame(ZDO data) =>
            data != null &&
            data.GetBool(ZDOVars.s_tamed) &&
            !SummonOwnership.IsPlayerSummon(data) &&
            !SummonedBats.IsBat(data) &&
            ZNetScene.instance?.GetPrefab(data.GetPrefab())?.GetComponent<MonsterAI>();

        internal static Player Leader(Character character) =>
            Leader(character, SummonOwnership.CompanionOf(character));

        internal static Player Leader(Character character, SummonOwnership.Companion kind)
        {
            if (kind == SummonOwnership.Companion.Follower)
                return SummonOwnership.Summoner(character);
            if (kind != SummonOwnership.Companion.Tame)
                return null;
            var target = (character.GetBaseAI() as MonsterAI).GetFollowTarget();
            var player = target ? target.GetComponent<Player>() : null;
            if (!player)
            {
                // The ZDO is authoritative. If a world load temporarily omits the exact local-player
                // object, recover the owner by its unique character name without affecting Follower auth.
                var savedLeader = GameFields.CharacterView(character).GetZDO().GetString(ZDOVars.s_follow);
                // An empty saved name skips the search. A name shared by two players clears the
                // match and stops the loop, so an ambiguous owner gives no leader.
                if (savedLeader.Length > 0)
                    foreach (var candidate in Player.GetAllPlayers())
                        if (candidate.GetPlayerName() == savedLeader)
                        {
                            if (player)
                            {
                                player = null;
                                break;
                            }
                            player = candidate;
                        }
            }
            // A dead leader counts as no leader for both followers and tames.
            return player && !player.IsDead() ? player : null;
        }
    }
}
