/*
 * Checks the healing BaseAI.UpdateRegeneration gives in one 2-second step to a character with 100
 * max health. A wild one gains 2 and a tamed one gains 20. A tamed one whose ZDO holds an
 * "el-spirit" value gains 100/180. Regenerate resets health to 50 before each step and returns the
 * amount gained.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TamedRegenerationTests
    {
        /// <summary>
        /// Starting from 50 every time keeps each case independent of the previous call.
        /// </summary>
        private static float Regenerate(Character creature)
        {
            creature.m_health = 50f;
            creature.GetComponent<BaseAI>().UpdateRegeneration(2f);
            return creature.m_health - 50f;
        }

        [Fact]
        public void TamedCreaturesHealTenfoldAndFollowersByTheirShare()
        {
            _ = StartedPlugin.Plugin;
            ZDOMan objects = ZDOMan.instance;
            new ZDOMan(64);
            GameObject body = new GameObject("Boar", typeof(ZNetView));
            ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
            try
            {
                Character boar = body.AddComponent<Character>();
                (boar.m_nview, boar.m_maxHealth) = (body.GetComponent<ZNetView>(), 100f);
                body.AddComponent<BaseAI>();
                // A wild boar heals 2% a tick; tamed, ten times that.
                Assert.Equal(2f, Regenerate(boar), 3);
                boar.m_tamed = true;
                Assert.Equal(20f, Regenerate(boar), 3);
                // A spirit follower heals its whole health over 360 seconds instead.
                boar.m_nview.GetZDO().Set("el-spirit".GetStableHashCode(), 1L);
                // 100 health over 360 s is 100/360 per second; with the 2 s step that is 100/180,
                // about 0.556.
                Assert.Equal(100f / 180f, Regenerate(boar), 3);
            }
            finally
            {
                Object.Destroy(body);
                // The ZDO was created for the body's ZNetView in the temporary ZDOMan, so its
                // extra data is released by its id before the old manager is restored.
                ZDOExtraData.Release(zdo.m_uid);
                ZDOMan.instance = objects;
            }
        }
    }
}
