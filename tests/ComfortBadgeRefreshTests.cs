/*
 * Checks that the older ComfortMe build badges are redrawn only when the comfort snapshot changes.
 * It first confirms a ComfortBadgeRefresh prefix is patched onto BuildHudBadge.Refresh. Then it
 * registers one chip for a bench and uses the Redrawn helper from ComfortChipRefreshTests to see
 * whether Refresh rewrote it.
 */
using ComfortMe;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ComfortBadgeRefreshTests
    {
        [Fact]
        public void OldComfortMeBadgesAreRedrawnOnlyWhenTheSnapshotChanges()
        {
            _ = StartedPlugin.Plugin;
            Assert.Contains("ComfortBadgeRefresh", ComfortChipRefreshTests.RefreshGuards());
            Hud previous = Hud.instance;
            GameObject world = new GameObject("ComfortBadgeWorld");
            try
            {
                Hud hud = world.AddComponent<Hud>();
                Piece bench = world.AddComponent<Piece>();
                (bench.m_name, bench.m_comfort) = ("$piece_bench", 1);
                TMP_Text chip = BuildHudBadge.Chips[bench] = Ui.Child<TextMeshProUGUI>(world, "Chip");
                ComfortSnapshot snapshot = new ComfortSnapshot();
                Assert.True(ComfortChipRefreshTests.Redrawn(hud, snapshot, chip));
                // Passing the same snapshot object a second time leaves the marked text untouched.
                Assert.False(ComfortChipRefreshTests.Redrawn(hud, snapshot, chip));
                // Hiding the badges forgets what was drawn.
                BuildHudBadge.HideAll(hud);
                Assert.True(ComfortChipRefreshTests.Redrawn(hud, snapshot, chip));
            }
            finally
            {
                // Chips is static, so it is cleared to keep the destroyed bench out of later
                // tests.
                BuildHudBadge.Chips.Clear();
                Object.Destroy(world);
                Hud.instance = previous;
            }
        }
    }
}
