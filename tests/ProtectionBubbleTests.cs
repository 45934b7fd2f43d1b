/*
 * Hits a fire-immune Character wearing a 200-point Staff_shield and measures how much each hit
 * adds to the shield's damage counter. Only the parts the holder's modifiers would let through
 * should count, and the holder's health must stay whole.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ProtectionBubbleTests
    {
        [Fact]
        public void BubbleAbsorbsOnlyDamageItsHolderWouldTake()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("BubbleHolder"), wolf = new GameObject("BubbleAttacker");
            try
            {
                Character holder = body.AddComponent<Character>(), attacker = wolf.AddComponent<Character>();
                (holder.m_health, holder.m_maxHealth) = (100f, 100f);
                // Fire immunity means that in a 30 fire + 20 blunt hit, only the 20 blunt should
                // wear the bubble.
                holder.m_damageModifiers.m_fire = HitData.DamageModifier.Immune;
                SE_Shield prefab = ScriptableObject.CreateInstance<SE_Shield>();
                (prefab.name, prefab.m_absorbDamage) = ("Staff_shield", 200f);
                SE_Shield shield = (SE_Shield)holder.GetSEMan().AddStatusEffect(prefab);
                // Returns how much shield.m_damage grows across one enemy hit from the attacker.
                float Hit(float fire, float blunt)
                {
                    HitData hit = new HitData { m_hitType = HitData.HitType.EnemyHit };
                    (hit.m_damage.m_fire, hit.m_damage.m_blunt) = (fire, blunt);
                    hit.SetAttacker(attacker);
                    float before = shield.m_damage;
                    holder.Damage(hit);
                    return shield.m_damage - before;
                }
                // Fire the holder is immune to doesn't wear the bubble down; the blunt part does.
                Assert.Equal(20f, Hit(30f, 20f), 3);
                Assert.Equal(15f, Hit(0f, 15f), 3);
                // 20 + 15 = 35 of 200 leaves the bubble unbroken, so all damage was absorbed and
                // health stays at 100.
                Assert.Equal(100f, holder.GetHealth());
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(wolf);
            }
        }
    }
}
