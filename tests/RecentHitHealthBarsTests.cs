/*
 * Tests that the enemy HUD keeps a health bar for a creature the local player has just damaged,
 * even where TestShow would otherwise refuse one. An unhurt creature gets no bar, and every such
 * bar is dropped once the player dies. The test stands up a minimal networked world from ZNet,
 * ZNetScene, ZDOMan, ZRoutedRpc, ZoneSystem and EnemyHud. It saves every static instance it
 * replaces and restores them all in the finally block.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RecentHitHealthBarsTests
    {
        [Fact]
        public void CreaturesTheLocalPlayerHitKeepTheirBarUntilThePlayerDies()
        {
            _ = StartedPlugin.Plugin;
            (ZNet net, ZNetScene scene, ZDOMan objects, ZRoutedRpc routes, ZoneSystem zones, EnemyHud bars, Player local) =
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ZoneSystem.instance, EnemyHud.instance, Player.m_localPlayer);
            // Declared outside the try so the finally block can destroy whatever was created;
            // objects still null are skipped there.
            GameObject world = new GameObject("BarsWorld"), me = null, boar = null, deer = null;
            try
            {
                // These constructions are kept for their effect on ZDOMan.instance and
                // ZRoutedRpc.instance, which the finally block puts back.
                new ZDOMan(64);
                new ZRoutedRpc(false);
                world.AddComponent<ZNet>();
                world.AddComponent<ZNetScene>();
                world.AddComponent<ZoneSystem>();
                EnemyHud hud = world.AddComponent<EnemyHud>();
                (me, boar, deer) = (new GameObject("BarsPlayer", typeof(ZNetView)), new GameObject("Boar", typeof(ZNetView)), new GameObject("Deer", typeof(ZNetView)));
                // Making this player local lets the blow below count as a hit by the local player.
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                Character hit = boar.AddComponent<Character>(), unhurt = deer.AddComponent<Character>();
                (hit.m_health, hit.m_maxHealth) = (100f, 100f);
                // A frame loads the zones around the player.
                Frames.Step();
                // A 10-point slash against the boar's 100 health leaves it alive, so only the bar
                // is under test and not death.
                HitData blow = new HitData();
                blow.m_damage.m_slash = 10f;
                blow.SetAttacker(player);
                hit.Damage(blow);
                // Out of sight, the boar just hit keeps its bar; the deer doesn't get one.
                Assert.True(hud.TestShow(hit, false));
                // Both creatures get the same false argument, so only the recent hit separates the
                // two results.
                Assert.False(hud.TestShow(unhurt, false));
                // The player's death forgets every recent hit.
                player.OnDeath();
                // The same call as before the death, now expected to refuse the bar.
                Assert.False(hud.TestShow(hit, false));
            }
            finally
            {
                // Unity's null check skips objects that were never created when setup failed
                // early.
                foreach (GameObject gameObject in new[] { world, me, boar, deer }) if (gameObject) Object.Destroy(gameObject);
                (ZNet.instance, ZNetScene.instance, ZDOMan.instance, ZRoutedRpc.instance, ZoneSystem.instance, EnemyHud.instance, Player.m_localPlayer) = (net, scene, objects, routes, zones, bars, local);
            }
        }
    }
}
