/*
 * Checks that a bounty target flagged as a boss keeps its enemy health bar while it is within the
 * boss show distance, even when not drawn on screen, and loses the bar one unit beyond that
 * distance. Each creature gets a Character and a BountyTarget that is reinitialized after the boss
 * flag is set.
 */
using EpicLoot.Adventure;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BountyHealthBarsTests
    {
        [Fact]
        public void BossBountyTargetKeepsItsBarWithinBossDistance()
        {
            _ = StartedPlugin.Plugin;
            // EnemyHud.instance is static, so the old value is kept here for the finally block to
            // put back.
            EnemyHud hudInstance = EnemyHud.instance;
            GameObject hudObject = new GameObject("BountyBarHud"), boss = new GameObject("BountyBarBoss"), troll = new GameObject("BountyBarTroll");
            try
            {
                EnemyHud hud = hudObject.AddComponent<EnemyHud>();
                Character Target(GameObject body, bool isBoss)
                {
                    Character character = body.AddComponent<Character>();
                    character.m_boss = isBoss;
                    // Reinitialize runs after m_boss is set, so the m_dontHideBossHud flag
                    // asserted below can follow the boss flag: true for the boss, false for the
                    // troll.
                    body.AddComponent<BountyTarget>().Reinitialize();
                    return character;
                }
                Character bossTarget = Target(boss, true), trollTarget = Target(troll, false);
                Assert.True(bossTarget.m_dontHideBossHud);
                Assert.False(trollTarget.m_dontHideBossHud);
                // Even while not drawn on screen, the boss's bar shows within boss distance.
                Assert.True(hud.TestShow(bossTarget, false));
                // Moving the boss to m_maxShowDistanceBoss + 1 on the x axis puts it one unit past
                // the boss distance from the origin, where the hud object stays.
                boss.transform.position = new Vector3(hud.m_maxShowDistanceBoss + 1f, 0f, 0f);
                Assert.False(hud.TestShow(bossTarget, false));
            }
            finally
            {
                foreach (GameObject gameObject in new[] { hudObject, boss, troll }) Object.Destroy(gameObject);
                EnemyHud.instance = hudInstance;
            }
        }
    }
}
