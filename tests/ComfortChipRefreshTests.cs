/*
 * Checks that ComfortMe chips are redrawn only when the comfort snapshot changes, and supplies two
 * helpers that the badge refresh test reuses. Redrawn overwrites a chip's text with a marker,
 * calls BuildHudBadge.Refresh, and reports whether the marker was replaced. RefreshGuards asks
 * Harmony for the prefixes patched onto Refresh and returns the names of their declaring classes.
 * That lets a test confirm its own guard is in place before relying on it.
 */
using System.Linq;
using ComfortMe;
using TMPro;
using UnityEngine;
using Xunit;

namespace EpicLootProgressionFix.Tests
{
    public class ComfortChipRefreshTests
    {
        // Draws once, marks the chip, and tells whether the next Refresh drew over the mark.
        internal static bool Redrawn(Hud hud, ComfortSnapshot snapshot, TMP_Text label)
        {
            label.text = "marked";
            BuildHudBadge.Refresh(hud, snapshot);
            // Any text other than the marker means Refresh wrote the chip, whatever value it drew.
            return label.text != "marked";
        }

        // The owner classes of the prefixes on ComfortMe's badge refresh.
        internal static string[] RefreshGuards() =>
            HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(BuildHudBadge), nameof(BuildHudBadge.Refresh)))
                .Prefixes.Select(patch => patch.PatchMethod.DeclaringType.Name).ToArray();

        [Fact]
        public void ChipsAreRedrawnOnlyWhenTheSnapshotChanges()
        {
            _ = StartedPlugin.Plugin;
            Assert.Contains("ComfortChipRefresh", RefreshGuards());
            Hud previous = Hud.instance;
            GameObject world = new GameObject("ComfortRefreshWorld");
            try
            {
                Hud hud = world.AddComponent<Hud>();
                BuildUi buildUi = world.AddComponent<BuildUi>();
                Piece bed = world.AddComponent<Piece>();
                (bed.m_name, bed.m_comfort) = ("$piece_bed", 2);
                BuildHudBadge.Chips[bed] = Ui.Child<TextMeshProUGUI>(world, "Chip");
                ComfortSnapshot snapshot = new ComfortSnapshot();
                Assert.True(Redrawn(hud, snapshot, BuildHudBadge.Chips[bed]));
                // The same snapshot object again produces no redraw.
                Assert.False(Redrawn(hud, snapshot, BuildHudBadge.Chips[bed]));
                // A new snapshot instance counts as a change even though its contents are just as
                // empty.
                Assert.True(Redrawn(hud, new ComfortSnapshot(), BuildHudBadge.Chips[bed]));
                // Rebuilding the piece buttons forgets what was drawn.
                snapshot = new ComfortSnapshot();
                // This first Refresh with the new snapshot draws, so the next check shows the
                // effect of rebuilding the buttons alone.
                Assert.True(Redrawn(hud, snapshot, BuildHudBadge.Chips[bed]));
                buildUi.UpdatePieceButtons();
                Assert.True(Redrawn(hud, snapshot, BuildHudBadge.Chips[bed]));
            }
            finally
            {
                // Chips is static, so it is cleared so the destroyed bed does not reach later
                // tests.
                BuildHudBadge.Chips.Clear();
                Object.Destroy(world);
                Hud.instance = previous;
            }
        }
    }
}
