/*
 * Checks the size module's maximum-scale multiplier for a cache entry: a set maximum of 1.5 comes
 * back unchanged, while a maximum of 0 or no creature settings at all both give positive infinity,
 * so no cap applies.
 */
using Xunit;
using CacheEntry = global::StarLevelSystem.Data.CharacterCacheEntry;
using SizeModifications = global::StarLevelSystem.modules.Sizes.SizeModifications;

namespace EpicLootProgressionFix.Tests
{
    public class CreatureSizeCompatibilityTests
    {
        [Fact]
        public void OnlyCreaturesWithAMaximumSizeAreCapped()
        {
            _ = StartedPlugin.Plugin;
            CacheEntry entry = new CacheEntry();
            entry.CreatureSettings.MaxSizeScale = 1.5f;
            Assert.Equal(1.5f, SizeModifications.MaxScaleMultiplier(entry));
            // A creature with no maximum set keeps its global sizing: no cap at all.
            entry.CreatureSettings.MaxSizeScale = 0f;
            Assert.Equal(float.PositiveInfinity, SizeModifications.MaxScaleMultiplier(entry));
            // Null settings must not throw; they fall back to the same uncapped infinity as a zero
            // maximum.
            entry.CreatureSettings = null;
            Assert.Equal(float.PositiveInfinity, SizeModifications.MaxScaleMultiplier(entry));
        }
    }
}
