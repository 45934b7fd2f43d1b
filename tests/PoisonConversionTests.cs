/*
 * Hits a troll with 30 poison from a player whose cached equipment holds PoisonToTrueDamage at 1,
 * and checks where ModifyOutgoingHit moves the poison. With the troll immune to blunt, the poison
 * should go to slash. Once the troll's star-level received modifier for slash is set to 0.5, it
 * should go to pierce instead. The troll's lazy-cache entry is removed afterwards.
 */
using EpicLoot;
using EpicLoot.MagicItemEffects.Shards;
using StarLevelSystem.Data;
using UnityEngine;
using Xunit;
using DamageType = StarLevelSystem.common.DataObjects.DamageType;

namespace EpicLootProgressionFix.Tests
{
    public class PoisonConversionTests
    {
        [Fact]
        public void PoisonGoesToTheLeastResistedTypeCountingStarResistances()
        {
            _ = StartedPlugin.Plugin;
            GameObject hunter = new GameObject("Stinger"), prey = new GameObject("Troll");
            try
            {
                Player player = hunter.AddComponent<Player>();
                EquipmentEffectCache.Store(player, MagicEffectType.PoisonToTrueDamage, 1f);
                Character troll = prey.AddComponent<Character>();
                troll.m_damageModifiers.m_blunt = HitData.DamageModifier.Immune;
                // Each sting builds a fresh HitData with 30 poison, so the second result does not
                // inherit the first conversion.
                HitData Sting()
                {
                    HitData hit = new HitData();
                    hit.m_damage.m_poison = 30f;
                    PoisonToTrueDamage.ModifyOutgoingHit(troll, hit, player);
                    return hit;
                }

                // Immune to blunt: the poison turns to slash.
                HitData first = Sting();
                Assert.Equal(0f, first.m_damage.m_blunt);
                Assert.Equal(30f, first.m_damage.m_slash);

                // Its star level halves slash taken as well: the poison turns to pierce.
                CompositeLazyCache.GetAndSetLocalCache(troll).DamageRecievedModifiers[DamageType.Slash] = 0.5f;
                // The cache entry for this troll has its slash modifier changed in place just
                // before this second hit.
                HitData second = Sting();
                Assert.Equal(0f, second.m_damage.m_slash);
                Assert.Equal(30f, second.m_damage.m_pierce);
            }
            finally
            {
                // The entry is keyed by this Character; removing it keeps the static cache from
                // holding the destroyed troll.
                CompositeLazyCache.Entries.Remove(prey.GetComponent<Character>());
                Object.Destroy(hunter);
                Object.Destroy(prey);
            }
        }
    }
}
