/*
 * Checks how Sadle.FixedUpdate applies the pack's "Tame riding movement" MoveSpeedMultiplier,
 * which is forwarded to the riding mod's own setting. While a rider is present, walking speed is
 * the mount's base speed times the multiplier. Run speed is left alone, repeated steps do not
 * compound, and the base speed comes back when the rider leaves. A change made while mounted
 * applies on the next step. Each test resets the entry to its default in the finally block.
 */
using Ainzworth.TameRidingOverhaul;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class TameRidingTests
    {
        [Fact]
        public void ARiddenMountMovesAtTheSharedSpeedMultiplierAndGetsItsOwnSpeedBack()
        {
            _ = StartedPlugin.Plugin;
            GameObject lox = new GameObject("RidingLox"), rider = new GameObject("RidingViking");
            ConfigEntry<float> shared = null;
            try
            {
                // If the entry is missing the assertion fails, shared stays null, and the guard in
                // finally skips the reset.
                Assert.True(StartedPlugin.Plugin.Config.TryGetEntry("Tame riding movement", "MoveSpeedMultiplier", out shared));
                Character mount = lox.AddComponent<Character>();
                (mount.m_speed, mount.m_runSpeed) = (4f, 8f);
                Sadle saddle = lox.AddComponent<Sadle>();
                saddle.m_character = mount;
                // The pack's shared setting reaches the riding mod's own.
                shared.Value = 1.5f;
                Assert.Equal(1.5f, TameRidingOverhaulPlugin.MoveSpeedMultiplier.Value);
                saddle.FixedUpdate();
                // With no rider the speeds stay at their own values.
                Assert.Equal((4f, 8f), (mount.m_speed, mount.m_runSpeed));
                mount.m_rider = rider.AddComponent<Player>();
                saddle.FixedUpdate();
                // 4 × 1.5 = 6, while run speed keeps 8.
                Assert.Equal((6f, 8f), (mount.m_speed, mount.m_runSpeed));
                saddle.FixedUpdate();
                // A second step keeps 6 instead of scaling again to 9.
                Assert.Equal(6f, mount.m_speed);
                mount.m_rider = null;
                saddle.FixedUpdate();
                // Without a rider the mount returns to its base speed of 4.
                Assert.Equal(4f, mount.m_speed);
            }
            finally
            {
                if (shared != null) shared.Value = (float)shared.DefaultValue;
                Object.Destroy(lox);
                Object.Destroy(rider);
            }
        }

        [Fact]
        public void AMultiplierChangedWhileMountedAppliesOnTheNextStep()
        {
            _ = StartedPlugin.Plugin;
            GameObject lox = new GameObject("RidingLox"), rider = new GameObject("RidingViking");
            Assert.True(StartedPlugin.Plugin.Config.TryGetEntry("Tame riding movement", "MoveSpeedMultiplier", out ConfigEntry<float> shared));
            try
            {
                Character mount = lox.AddComponent<Character>();
                mount.m_speed = 4f;
                Sadle saddle = lox.AddComponent<Sadle>();
                saddle.m_character = mount;
                mount.m_rider = rider.AddComponent<Player>();
                shared.Value = 1.5f;
                saddle.FixedUpdate();
                shared.Value = 2f;
                saddle.FixedUpdate();
                // The new multiplier applies to the base speed: 4 × 2 = 8, not 6 × 2 = 12.
                Assert.Equal(8f, mount.m_speed);
            }
            finally
            {
                // No null check is needed here because the entry lookup is asserted before the
                // try.
                shared.Value = (float)shared.DefaultValue;
                Object.Destroy(lox);
                Object.Destroy(rider);
            }
        }
    }
}
