/*
 * Checks that a jump is allowed when stamina covers its cost after status-effect modifiers. With 8
 * stamina and a cost of 10 nothing happens. A Feather effect with a -0.5 jump-stamina modifier
 * makes the cost 5, so the jump goes ahead and leaves 3.
 */
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class JumpStaminaEligibilityTests
    {
        [Fact]
        public void AJumpNeedsOnlyTheStaminaItWillCost()
        {
            _ = StartedPlugin.Plugin;
            Player player = new GameObject("Jumper").AddComponent<Player>();
            try
            {
                (player.m_stamina, player.m_jumpStaminaUsage) = (8f, 10f);
                // 8 stamina is short of a full 10-stamina jump.
                player.Jump();
                Assert.Equal(8f, player.m_stamina);
                // Halved by a status effect, the jump costs 5 and goes ahead.
                SE_Stats light = ScriptableObject.CreateInstance<SE_Stats>();
                (light.name, light.m_jumpStaminaUseModifier) = ("Feather", -0.5f);
                player.GetSEMan().AddStatusEffect(light);
                player.Jump();
                Assert.Equal(3f, player.m_stamina);
            }
            finally
            {
                Object.Destroy(player.gameObject);
            }
        }
    }
}
