using EpicLoot;
using EpicLoot.Config;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class EliteRunestonesTests
    {
        [Fact]
        public void EpicLootsOwnEliteRunestoneTablesStayOut()
        {
            _ = StartedPlugin.Plugin;
            Assert.True(Plugin.Ready);
            bool drops = ELConfig.EliteRunestoneDrops.Value;
            try
            {
                foreach (bool enabled in new[] { true, false })
                {
                    ELConfig.EliteRunestoneDrops.Value = enabled;
                    EliteRunestoneTables.Refresh();
                    Assert.Empty(LootRoller.GetLootTable("EliteRunestoneMagic"));
                    Assert.Empty(LootRoller.GetLootTable("EliteRunestoneMythic"));
                }
            }
            finally
            {
                ELConfig.EliteRunestoneDrops.Value = drops;
            }
        }
    }
}
