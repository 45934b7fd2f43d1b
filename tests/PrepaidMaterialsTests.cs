using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class PrepaidMaterialsTests : ConversionTable
    {
        [Fact]
        public void MaterialsPaidAheadStillCountForTheActionThatPaidThem()
        {
            // The player carries exactly the cost of two conversions, and all of it is paid ahead.
            player.m_inventory.AddItem(Item(dust, 6));
            row.SelectQuantity(2, true);
            panel.OnMainButtonClicked();
            Frames.Step(1f);
            // Outside the action that paid it, the reserved dust isn't counted as carried ...
            Assert.Equal(0, Count(dust));
            // ... but the conversion counts it as the player's: it takes that dust and gives both essences.
            Frames.Step();
            Assert.Equal((0, 2), (Count(dust), Count(essence)));
        }
    }
}
