/*
 * Measures one second of stamina regeneration from 10 stamina with one and then two status
 * effects, each multiplying stamina regen by 1.5, while blocking and while not. It then compares a
 * plain Character's combined multiplier from SEMan.ModifyStaminaRegen. Players are expected to add
 * the bonuses, creatures to multiply them.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PlayerRegenerationTests
    {
        [Fact]
        public void PlayersAddRegenerationBonusesAndLoseAFlatFifthWhileBlocking()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("RegenPlayer"), wolf = new GameObject("RegenWolf");
            try
            {
                SE_Stats Mead(string name)
                {
                    SE_Stats mead = ScriptableObject.CreateInstance<SE_Stats>();
                    (mead.name, mead.m_staminaRegenMultiplier) = (name, 1.5f);
                    return mead;
                }
                Player player = body.AddComponent<Player>();
                // Stamina, the regen timer and the blocking flag are reset before each one-second
                // update, and the gain over 10 is returned.
                float Recover(bool blocking)
                {
                    (player.m_stamina, player.m_staminaRegenTimer, player.m_blocking) = (10f, 0f, blocking);
                    player.UpdateStats(1f);
                    return player.m_stamina - 10f;
                }
                // One effect of 1.5: blocking takes 0.2 off rather than a fifth, 6 × 1.3 a second.
                player.GetSEMan().AddStatusEffect(Mead("MeadStaminaMinor"));
                Assert.Equal(6f * 1.3f, Recover(true), 3);
                // Two such effects add up to 2 rather than multiply to 2.25.
                player.GetSEMan().AddStatusEffect(Mead("Rested"));
                Assert.Equal(12f, Recover(false), 3);
                // A creature keeps the game's product.
                Character creature = wolf.AddComponent<Character>();
                creature.GetSEMan().AddStatusEffect(Mead("MeadStaminaMinor"));
                creature.GetSEMan().AddStatusEffect(Mead("Rested"));
                // The factor starts at 1, so after the call it is exactly the product 1.5 × 1.5.
                float factor = 1f;
                creature.GetSEMan().ModifyStaminaRegen(ref factor);
                Assert.Equal(2.25f, factor, 3);
            }
            finally
            {
                Object.Destroy(body);
                Object.Destroy(wolf);
            }
        }
    }
}
