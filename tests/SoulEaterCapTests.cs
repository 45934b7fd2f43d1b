/*
 * Checks that soul-eating growth of a creature's damage multiplier, stored in its ZDO under
 * SLS_DAMAGE_MODIFIER, stops at 1 plus Plugin.SoulEaterDamageCap. It also checks that
 * DetermineDamageFactor clamps a stored value above that limit to the current cap. ZDOMan.instance
 * and the cap are saved first and restored in the finally.
 */
using UnityEngine;
using Xunit;
using DamageModifications = global::StarLevelSystem.modules.Damage.DamageModifications;
using DamageFactor = global::StarLevelSystem.modules.Damage.DamagePatches.ModifyDamagePerLevel;

namespace EpicLootProgressionFix.Tests
{
    public class SoulEaterCapTests
    {
        [Fact]
        public void SoulEatersStopGrowingAtTheCap()
        {
            _ = StartedPlugin.Plugin;
            (ZDOMan objects, float cap) = (ZDOMan.instance, Plugin.SoulEaterDamageCap.Value);
            GameObject body = null;
            try
            {
                // A fresh ZDOMan is created before the ZNetView below asks for its ZDO; the
                // previous instance was saved above.
                new ZDOMan(64);
                Plugin.SoulEaterDamageCap.Value = 1f;
                body = new GameObject("Greydwarf", typeof(ZNetView));
                Character eater = body.AddComponent<Character>();
                ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
                // Base damage 1 plus a cap of 1: souls raise the multiplier from 1 to 2 and no further.
                DamageModifications.ForceUpdateDamageMod(eater, 0.6f);
                // Starting from 1, one call adds 0.6 to give 1.6; the final 3 is the number of
                // decimal places compared.
                Assert.Equal(1.6f, zdo.GetFloat("SLS_DAMAGE_MODIFIER", 1f), 3);
                // 1.6 + 0.6 = 2.2 is above 1 + cap = 2, so this call and the next both leave 2.
                DamageModifications.ForceUpdateDamageMod(eater, 0.6f);
                DamageModifications.ForceUpdateDamageMod(eater, 0.6f);
                Assert.Equal(2f, zdo.GetFloat("SLS_DAMAGE_MODIFIER", 1f), 3);
                Assert.Equal(2f, DamageFactor.DetermineDamageFactor(eater), 3);
                // A multiplier saved above the cap deals only the capped damage.
                zdo.Set("SLS_DAMAGE_MODIFIER", 3f);
                Assert.Equal(2f, DamageFactor.DetermineDamageFactor(eater), 3);
                // Lowering the cap changes the factor without touching the stored 3, which is
                // clamped to 1 + 0.5 = 1.5 when read.
                Plugin.SoulEaterDamageCap.Value = 0.5f;
                Assert.Equal(1.5f, DamageFactor.DetermineDamageFactor(eater), 3);
            }
            finally
            {
                // body stays null if setup threw before it was made; otherwise the ZDO's extra
                // data is released and DestroyImmediate removes the object at once.
                if (body)
                {
                    ZDOExtraData.Release(body.GetComponent<ZNetView>().GetZDO().m_uid);
                    Object.DestroyImmediate(body);
                }
                (ZDOMan.instance, Plugin.SoulEaterDamageCap.Value) = (objects, cap);
            }
        }
    }
}
