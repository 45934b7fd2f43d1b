/*
 * Checks that the ModifyMovementSpeed effect raises the player's equipment movement modifier
 * without touching stamina costs. With a bonus of either 0 or 20, a dodge uses 10 stamina and a
 * jump takes stamina from 50 down to 40.
 */
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class MovementStaminaTests
    {
        [Fact]
        public void SpeedBonusesLeaveStaminaCostsWhole()
        {
            _ = StartedPlugin.Plugin;
            GameObject body = new GameObject("Sprinter");
            try
            {
                Player player = body.AddComponent<Player>();
                foreach (float bonus in new[] { 0f, 20f })
                {
                    EquipmentEffectCache.Store(player, MagicEffectType.ModifyMovementSpeed, bonus);
                    // The bonus speeds the player up...
                    Assert.Equal(bonus / 100f, player.GetEquipmentMovementModifier(), 4);
                    // ...but a dodge and a jump cost their full stamina.
                    Assert.Equal(10f, player.GetDodgeStaminaUse(), 4);
                    // Starting from 50 makes the jump's cost read directly as 50 − 40 = 10.
                    player.m_stamina = 50f;
                    player.OnJump();
                    Assert.Equal(40f, player.m_stamina, 4);
                }
            }
            finally
            {
                Object.Destroy(body);
            }
        }
    }
}
