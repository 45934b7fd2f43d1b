/*
 * Checks that re-adding a Forsaken Power named GP_Eikthyr with a timer reset plays its start
 * effects again. Re-adding without a reset, or resetting a non-power such as Rested, does not
 * replay them. Each start effect puts a copy of PowerGlow under the player, which Glows counts.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ForsakenPowerRefreshTests
    {
        /// <summary>
        /// Subtracts one for the player's own transform, which GetComponentsInChildren includes, so
        /// only spawned effect objects are counted.
        /// </summary>
        private static int Glows(Player player) => player.GetComponentsInChildren<Transform>().Length - 1;

        [Fact]
        public void ARenewedPowerReplaysItsStartEffects()
        {
            _ = StartedPlugin.Plugin;
            GameObject glow = new GameObject("PowerGlow");
            Player player = new GameObject("PowerPlayer").AddComponent<Player>();
            try
            {
                // Builds a status effect of the given name whose start effect is the glow, and
                // adds it, which plays the glow once.
                StatusEffect Power(string name)
                {
                    StatusEffect power = ScriptableObject.CreateInstance<StatusEffect>();
                    power.name = name;
                    power.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = glow } };
                    player.GetSEMan().AddStatusEffect(power);
                    return power;
                }
                // The hash is kept so the same effect can be re-added by hash below.
                int eikthyr = Power("GP_Eikthyr").NameHash();
                Assert.Equal(1, Glows(player));
                // Renewed with a reset timer, a Forsaken Power plays its start effects again.
                player.GetSEMan().AddStatusEffect(eikthyr, true);
                Assert.Equal(2, Glows(player));
                // Without a reset, or for another effect, nothing replays.
                player.GetSEMan().AddStatusEffect(eikthyr);
                int rested = Power("Rested").NameHash();
                player.GetSEMan().AddStatusEffect(rested, true);
                // The count reaches 3 only through adding Rested; neither the plain re-add of the
                // power nor the reset of Rested added a glow.
                Assert.Equal(3, Glows(player));
            }
            finally
            {
                Object.Destroy(player.gameObject);
                Object.Destroy(glow);
            }
        }
    }
}
