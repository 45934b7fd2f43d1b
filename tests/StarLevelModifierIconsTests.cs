using Xunit;
using ModifiersData = global::StarLevelSystem.Data.CreatureModifiersData;

namespace EpicLootProgressionFix.Tests
{
    public class StarLevelModifierIconsTests
    {
        [Fact]
        public void EitrDrainersShowTheEitrIcon()
        {
            _ = StartedPlugin.Plugin;
            // After the start the EitrDrain modifier points at the bundled Eitr icon, which is loaded;
            // the other modifiers keep theirs.
            Assert.Equal("eitreater", ModifiersData.ModifierDefinitions["EitrDrain"].StarVisual);
            Assert.Equal("eitreater", ModifiersData.LoadedModifierSprites["eitreater"].name);
            Assert.Equal("souleater", ModifiersData.ModifierDefinitions["SoulEater"].StarVisual);
        }
    }
}
