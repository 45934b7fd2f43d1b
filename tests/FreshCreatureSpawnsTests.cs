/*
 * Checks that a creature just spawned through SpawnScene stays invisible, has its AI decline to
 * update and gets no enemy health bar until one frame has passed. After that frame it can be shown
 * and its bar may appear. The test adds its own EnemyHud and restores the earlier instance.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class FreshCreatureSpawnsTests
    {
        [Fact]
        public void AFreshCreatureStaysHiddenIdleAndBarlessUntilReleased()
        {
            _ = StartedPlugin.Plugin;
            using SpawnScene scene = new SpawnScene();
            EnemyHud huds = EnemyHud.instance;
            GameObject hudObject = new GameObject("FreshHud");
            try
            {
                EnemyHud hud = hudObject.AddComponent<EnemyHud>();
                Character troll = scene.Spawn(new Vector3(5, 0, 5));
                MonsterAI ai = troll.GetComponent<MonsterAI>();
                // While its setup and placement run, it can't be shown, think or get a bar.
                troll.SetVisible(true);
                // SetVisible(true) was just called, so a false m_visible shows the call was held
                // back, not merely never made.
                Assert.Equal((false, false, false), (troll.m_visible, ai.UpdateAI(0.1f), hud.TestShow(troll, true)));
                // One frame is enough to release the creature.
                Frames.Step();
                // Released, it shows, and its bar may appear.
                troll.SetVisible(true);
                Assert.Equal((true, true), (troll.m_visible, hud.TestShow(troll, true)));
            }
            finally
            {
                Object.Destroy(hudObject);
                EnemyHud.instance = huds;
            }
        }
    }
}
