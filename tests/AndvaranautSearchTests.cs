/*
 * Exercises SE_CustomFinder, the ring's status effect, for the local player and for another
 * character. Ring builds a fresh finder with a 100-second lifetime that seeks TreasureMapChest.
 * Pings are counted as RingPing clones under the player. With no purchased map the icon shows its
 * time and no ping. A purchased map inside AndvaranautSearchRadius gives Near and a ping; beyond
 * the radius it gives Far and pings only while the player faces it. The radius setting, local
 * player and map list are restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EpicLoot;
using EpicLoot.Adventure;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace EpicLootProgressionFix.Tests
{
    public class AndvaranautSearchTests
    {
        [Fact]
        public void TheRingPingsTowardTheNearestChestAndLabelsItNearOrFar()
        {
            _ = StartedPlugin.Plugin;
            (Player local, float radius) = (Player.m_localPlayer, Plugin.AndvaranautSearchRadius.Value);
            Player player = new GameObject("RingPlayer").AddComponent<Player>();
            GameObject ping = new GameObject("RingPing");
            SE_CustomFinder Ring(Character wearer)
            {
                SE_CustomFinder ring = ScriptableObject.CreateInstance<SE_CustomFinder>();
                (ring.m_character, ring.m_ttl, ring.RequiredComponentTypes) = (wearer, 100f, new List<Type> { typeof(TreasureMapChest) });
                ring.m_pingEffectFar.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ping } };
                return ring;
            }
            // Counts the ping clones currently under the player. Earlier pings are not removed, so
            // the count adds up across the steps below.
            int Pings() => player.transform.Cast<Transform>().Count(child => child.name == "RingPing(Clone)");
            try
            {
                Player.m_localPlayer = player;
                (player.m_playerID, player.m_lookDir) = (9120, Vector3.forward);
                // No chest to seek: the ring keeps its own time label and stays silent.
                SE_CustomFinder ring = Ring(player);
                ring.UpdateStatusEffect(1f);
                Assert.Equal((0, "100"), (Pings(), ring.GetIconText()));
                // A bought map 100 m ahead, inside the search radius: a ping and "Near".
                player.GetAdventureSaveData().TreasureMaps.Add(new TreasureMapChestInfo { PlayerID = 9120, Interval = 1, Position = new Vector3(0f, 0f, 100f), State = TreasureMapState.Purchased });
                ring = Ring(player);
                ring.UpdateStatusEffect(1f);
                Assert.Equal((1, "Near"), (Pings(), ring.GetIconText()));
                // Beyond a 50 m search radius it is "Far", and pings only while the player faces it.
                Plugin.AndvaranautSearchRadius.Value = 50f;
                player.m_lookDir = Vector3.back;
                ring = Ring(player);
                ring.UpdateStatusEffect(1f);
                // The count stays at 1. The ping from the Near case remains, and facing away
                // (Vector3.back) adds none.
                Assert.Equal((1, "Far"), (Pings(), ring.GetIconText()));
                player.m_lookDir = Vector3.forward;
                ring.UpdateStatusEffect(1f);
                // Facing the chest again on the same finder adds the second ping.
                Assert.Equal(2, Pings());
                // Another character's ring runs the game's own update.
                SE_CustomFinder other = Ring(new GameObject("RingOther").AddComponent<Player>());
                other.UpdateStatusEffect(1f);
                // The one-second update advances m_time to 1, and the label shows 100 − 1 = 99.
                Assert.Equal((1f, "99"), (other.m_time, other.GetIconText()));
                Object.Destroy(other.m_character.gameObject);
            }
            finally
            {
                (Player.m_localPlayer, Plugin.AndvaranautSearchRadius.Value) = (local, radius);
                player.GetAdventureSaveData().TreasureMaps.Clear();
                Object.Destroy(player.gameObject);
                Object.Destroy(ping);
            }
        }
    }
}
