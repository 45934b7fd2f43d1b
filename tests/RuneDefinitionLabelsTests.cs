/*
 * Checks that a rune's badge code follows the effect definitions after they are reloaded through
 * MagicItemEffectDefinitions.Initialize. The same rune is drawn in an inventory grid before and
 * after a reload that changes its display text, and the badge changes from PD to SD.
 */
using System.Linq;
using EpicLoot;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class RuneDefinitionLabelsTests
    {
        [Fact]
        public void LoadedDefinitionsRenameTheRuneCodes()
        {
            _ = StartedPlugin.Plugin;
            // A snapshot of the loaded definitions, used both to build the reloaded set and to
            // restore it in the finally block.
            var loaded = MagicItemEffectDefinitions.AllDefinitions.Values.ToList();
            MagicItemEffectDefinitions.AllDefinitions["RuneReloadTest"] = new MagicItemEffectDefinition { Type = "RuneReloadTest", DisplayText = "+{0} Poison Damage" };
            Inventory bag = new Inventory("bag", null, 1, 1);
            bag.GetAllItems().Add(RuneIcons.Rune("RuneReloadTest", 1));
            GameObject before = RuneIcons.DrawInventory(bag), after = null;
            try
            {
                Assert.Equal("PD", before.GetComponentInChildren<RuneIconBadge>().Label.text);
                // The reload passes the snapshot plus a new definition of the same type, which
                // replaces the one added directly above.
                MagicItemEffectDefinitions.Initialize(loaded.Append(new MagicItemEffectDefinition { Type = "RuneReloadTest", DisplayText = "+{0} Spirit Damage" }).ToList());
                after = RuneIcons.DrawInventory(bag);
                Assert.Equal("SD", after.GetComponentInChildren<RuneIconBadge>().Label.text);
            }
            finally
            {
                // Reinitializing from the snapshot also drops the test's own definition.
                MagicItemEffectDefinitions.Initialize(loaded);
                Object.Destroy(before);
                if (after) Object.Destroy(after);
            }
        }
    }
}
