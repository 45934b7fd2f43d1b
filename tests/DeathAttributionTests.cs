/*
 * Checks the local player's OnDeath broadcast. A handler on the player's network view records the
 * four ints sent. After a deadly boar bite they are the DeathAttribution marker, the Boar prefab's
 * stable hash, the enemy-hit type and a nonzero damage-kinds value. A fall death sends the marker
 * with prefab 0 and the fall type. Fresh network instances are used during the test, and the old
 * ones are restored afterward.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class DeathAttributionTests
    {
        [Fact]
        public void LocalPlayersDeathBroadcastNamesWhatKilledThem()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, Player local) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer);
            GameObject world = new GameObject("AttributionWorld");
            Player player = null;
            Character boar = null;
            try
            {
                new ZDOMan(64);
                new ZRoutedRpc(true);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                player = Player.m_localPlayer = new GameObject("AttributionPlayer", typeof(ZNetView)).AddComponent<Player>();
                boar = new GameObject("Boar", typeof(ZNetView)).AddComponent<Character>();
                (int Marker, int Prefab, int Type, int Kinds) heard = default;
                // The handler overwrites heard on each call, so each assertion sees only the
                // latest broadcast.
                player.m_nview.Register<int, int, int, int>("OnDeath", (sender, marker, prefab, type, kinds) => heard = (marker, prefab, type, kinds));
                // Bitten to death by a boar: the broadcast carries the boar's prefab, an enemy hit and a slash.
                player.m_health = 100f;
                HitData bite = new HitData { m_damage = { m_slash = 150f }, m_hitType = HitData.HitType.EnemyHit };
                bite.SetAttacker(boar);
                player.Damage(bite);
                // The broadcast is checked only after a frame step, not directly after Damage
                // returns.
                Frames.Step();
                Assert.Equal((DeathAttribution.Marker, "Boar".GetStableHashCode(), (int)HitData.HitType.EnemyHit), (heard.Marker, heard.Prefab, heard.Type));
                Assert.NotEqual(0, heard.Kinds);
                // A fall names no creature, only how it happened.
                (player.m_dead, player.m_health) = (false, 100f);
                player.ApplyDamage(new HitData { m_damage = { m_damage = 200f }, m_hitType = HitData.HitType.Fall }, false, false, default);
                Frames.Step();
                Assert.Equal((DeathAttribution.Marker, 0, (int)HitData.HitType.Fall), (heard.Marker, heard.Prefab, heard.Type));
            }
            finally
            {
                // Player and boar stay null if setup throws before they are made; the Unity object
                // check skips them.
                foreach (Character character in new[] { player, boar }) if (character) Object.Destroy(character.gameObject);
                Object.Destroy(world);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, Player.m_localPlayer) = (net, scene, objects, routes, local);
            }
        }
    }
}
