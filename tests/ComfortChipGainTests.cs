/*
 * Checks the number BuildHudBadge.Apply writes on a piece's chip, which is the comfort it would
 * add over the level the snapshot records for its name. A bed with comfort 3 is applied against
 * recorded levels of 1, none and 5.
 */
using ComfortMe;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ComfortChipGainTests
    {
        [Fact]
        public void ChipShowsTheComfortAPieceWouldAdd()
        {
            _ = StartedPlugin.Plugin;
            GameObject world = new GameObject("ComfortChipWorld");
            try
            {
                TMP_Text label = Ui.Child<TextMeshProUGUI>(world, "Chip");
                Piece bed = world.AddComponent<Piece>();
                (bed.m_name, bed.m_comfort) = ("$piece_bed", 3);
                ComfortSnapshot snapshot = new ComfortSnapshot();
                snapshot.Levels["$piece_bed"] = 1;
                BuildHudBadge.Apply(label, bed, snapshot);
                // Comfort 3 minus the recorded level 1 gives 2.
                Assert.Equal("2", label.text);
                snapshot.Levels.Remove("$piece_bed");
                BuildHudBadge.Apply(label, bed, snapshot);
                // With no level recorded for the name, the full comfort of 3 is shown.
                Assert.Equal("3", label.text);
                // A piece worse than the one around shows no gain rather than a loss.
                snapshot.Levels["$piece_bed"] = 5;
                BuildHudBadge.Apply(label, bed, snapshot);
                Assert.Equal("0", label.text);
            }
            finally
            {
                Object.Destroy(world);
            }
        }
    }
}
