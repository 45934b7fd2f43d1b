/*
 * Checks that the Eikthyr shocking charge hurts a bystander standing one unit beside the target by
 * the hit's damage as it was before the crit and double-damage multipliers. Charge stores both
 * chances, runs both outgoing-hit modifiers on a 100-slash hit, then calls the charge's
 * OnDamageDealt by reflection and returns the bystander's health loss. Whether both multipliers,
 * one or none applied, that loss must be 100.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects;
using EpicLoot.MagicItemEffects.Shards;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class BonusHitsTests
    {
        [Fact]
        public void TheShockingChargeHitsWithTheDamageBeforeCritAndDoubleDamage()
        {
            _ = StartedPlugin.Plugin;
            Player previous = Player.m_localPlayer;
            GameObject me = new GameObject("BonusHitsPlayer"), boar = new GameObject("BonusHitsBoar"), deer = new GameObject("BonusHitsDeer");
            try
            {
                Player player = Player.m_localPlayer = me.AddComponent<Player>();
                Character target = boar.AddComponent<Character>(), bystander = deer.AddComponent<Character>();
                (bystander.m_health, bystander.m_maxHealth) = (1000f, 1000f);
                (boar.transform.position, deer.transform.position) = (new Vector3(0f, 0f, 2f), new Vector3(1f, 0f, 2f));
                // With chances of 100 the multipliers are expected to apply and with 0 not to, so
                // the expected hit total is exact: 100 × 1.5 × 2 = 300 for the first call.
                float Charge(float crit, float twice)
                {
                    EquipmentEffectCache.Store(player, MagicEffectType.ChanceToCritOnHit, crit);
                    EquipmentEffectCache.Store(player, MagicEffectType.ChanceDoubleDamage, twice);
                    HitData hit = new HitData();
                    hit.m_damage.m_slash = 100f;
                    hit.SetAttacker(player);
                    ChanceToCritOnHit.ModifyOutgoingHit(target, hit, player);
                    ChanceDoubleDamage.ModifyOutgoingHit(target, hit, player);
                    float health = bystander.GetHealth();
                    // AccessTools finds the method by name whatever its access, and passing null
                    // as the instance works only because the method is static.
                    AccessTools.Method(typeof(EikthyrShockingCharge), "OnDamageDealt").Invoke(null, new object[] { target, hit });
                    // The hit itself keeps its multiplied damage.
                    Assert.Equal(100f * (crit > 0f ? 1.5f : 1f) * (twice > 0f ? 2f : 1f), hit.GetTotalDamage(), 3);
                    return health - bystander.GetHealth();
                }
                Assert.Equal(100f, Charge(100f, 100f), 3);
                Assert.Equal(100f, Charge(0f, 100f), 3);
                Assert.Equal(100f, Charge(0f, 0f), 3);
            }
            finally
            {
                foreach (GameObject gameObject in new[] { me, boar, deer }) Object.Destroy(gameObject);
                Player.m_localPlayer = previous;
            }
        }
    }
}
