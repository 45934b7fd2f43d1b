/*
 * Checks that star-level health updates keep EpicLoot's summon-health bonus only in full for magic
 * summons. The caster is made the local player with a 25 ModifySummonHealth effect cached. Summon
 * builds a tamed creature with 100 health and a given owner skill, then runs the star-level health
 * modifications with the creature's local cache. The finally removes each creature's cache entry
 * and releases its extra ZDO data before destroying it, then restores the saved globals.
 */
using EpicLoot;
using StarLevelSystem.Data;
using StarLevelSystem.modules.Health;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class SummonHealthTests
    {
        [Fact]
        public void StarHealthUpdatesKeepTheSummonBonusOnMagicSummonsOnly()
        {
            _ = StartedPlugin.Plugin;
            Player local = Player.m_localPlayer;
            ZDOMan objects = ZDOMan.instance;
            // The ZDOMan is replaced before the try; the finally puts the saved one back.
            new ZDOMan(64);
            GameObject caster = new GameObject("Caster");
            GameObject skeleton = new GameObject("Skeleton_Friendly", typeof(ZNetView));
            GameObject wolf = new GameObject("Wolf", typeof(ZNetView));
            try
            {
                Player.m_localPlayer = caster.AddComponent<Player>();
                // A 25 bonus on 100 health gives 100 × 1.25 = 125.
                EquipmentEffectCache.Store(Player.m_localPlayer, MagicEffectType.ModifySummonHealth, 25f);
                Character Summon(GameObject body, Skills.SkillType skill)
                {
                    Character creature = body.AddComponent<Character>();
                    (creature.m_nview, creature.m_health, creature.m_tamed) = (body.GetComponent<ZNetView>(), 100f, true);
                    body.AddComponent<Tameable>().m_levelUpOwnerSkill = skill;
                    HealthModifications.ApplyHealthModifications(creature, CompositeLazyCache.GetAndSetLocalCache(creature));
                    return creature;
                }

                // A Blood Magic summon: 25% more health, and it starts full.
                Character magic = Summon(skeleton, Skills.SkillType.BloodMagic);
                Assert.Equal(125f, magic.GetMaxHealth(), 3);
                Assert.Equal(125f, magic.GetHealth(), 3);
                // The force-update flag must be false again after the health has been applied.
                Assert.False(HealthModifications.ForceUpdateHealth);

                // A tamed wolf takes EpicLoot's own bonus on its maximum only.
                Character tamed = Summon(wolf, Skills.SkillType.None);
                Assert.Equal(125f, tamed.GetMaxHealth(), 3);
                // The wolf's maximum is raised to 125, but its current health stays at 100.
                Assert.Equal(100f, tamed.GetHealth(), 3);
            }
            finally
            {
                Player.m_localPlayer = local;
                foreach (GameObject body in new[] { skeleton, wolf })
                {
                    // Removing the cache entry and releasing the ZDO's extra data keeps these
                    // shared stores from holding the destroyed creatures.
                    CompositeLazyCache.Entries.Remove(body.GetComponent<Character>());
                    ZDOExtraData.Release(body.GetComponent<ZNetView>().GetZDO().m_uid);
                    Object.Destroy(body);
                }
                Object.Destroy(caster);
                ZDOMan.instance = objects;
            }
        }
    }
}
