/*
 * Checks that a Jotun warrior's charge is cut short at its target. Step places the MonsterAI's
 * target, sets root motion to 1 down and 4 forward, and returns the velocity that ApplyRootMotion
 * produces. With the target 3.5 ahead and 0.5 to the side, the forward part is removed and only
 * the fall remains. A target 10 ahead, or any attack other than attack_charge, keeps the full
 * motion.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class KrigenChargeTests
    {
        private static Vector3 Step(Humanoid krigen, Vector3 targetAt)
        {
            krigen.GetComponent<MonsterAI>().m_targetCreature.transform.position = targetAt;
            krigen.m_rootMotion = new Vector3(0f, -1f, 4f);
            Vector3 velocity = Vector3.zero;
            krigen.ApplyRootMotion(ref velocity);
            return velocity;
        }

        [Fact]
        public void ChargeStopsAtItsTarget()
        {
            _ = StartedPlugin.Plugin;
            // The body is named like a spawned JotunWarrior instance.
            GameObject body = new GameObject("JotunWarrior(Clone)"), prey = new GameObject("Player");
            try
            {
                Humanoid krigen = body.AddComponent<Humanoid>();
                body.AddComponent<MonsterAI>().m_targetCreature = prey.AddComponent<Character>();
                krigen.m_currentAttack = new Attack { m_attackAnimation = "attack_charge", m_attackRange = 3f, m_attackRayWidth = 2f };
                // The target stands at the charge's landing point: only the fall remains.
                Assert.Equal(new Vector3(0f, -1f, 0f), Step(krigen, new Vector3(0.5f, 0f, 3.5f)));
                // A target far off lets the charge run on.
                Assert.Equal(new Vector3(0f, -1f, 4f), Step(krigen, new Vector3(0f, 0f, 10f)));
                // Another attack is not stopped.
                krigen.m_currentAttack.m_attackAnimation = "attack_slam";
                Assert.Equal(new Vector3(0f, -1f, 4f), Step(krigen, new Vector3(0f, 0f, 3f)));
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(prey);
            }
        }
    }
}
