// Stand-in for the ComfortMe plug-in: the comfort chips on the build menu's buttons.
using System.Collections.Generic;
using TMPro;

namespace ComfortMe
{
    // The comfort around the player, by comfort group.
    public class ComfortSnapshot
    {
        public readonly Dictionary<string, int> Levels = new Dictionary<string, int>();
    }

    // How a piece stands against the comfort already around the player.
    public struct ComfortClassification
    {
        public ComfortClassification(Piece piece, ComfortSnapshot snapshot)
        {
            snapshot.Levels.TryGetValue(piece.m_name, out int had);
            Delta = piece.m_comfort - had;
        }

        public int Delta { get; }
    }

    public static class BuildHudBadge
    {
        // The chip label of each piece on the build menu.
        public static readonly Dictionary<Piece, TMP_Text> Chips = new Dictionary<Piece, TMP_Text>();

        public static void Refresh(Hud hud, ComfortSnapshot snapshot)
        {
            RefreshBuildUi(hud, snapshot);
        }

        public static void RefreshBuildUi(Hud hud, ComfortSnapshot snapshot)
        {
            foreach (KeyValuePair<Piece, TMP_Text> chip in Chips)
                Apply(chip.Value, chip.Key, snapshot);
        }

        public static void Apply(TMP_Text label, Piece piece, ComfortSnapshot snapshot)
        {
            ComfortClassification classification = new ComfortClassification(piece, snapshot);
            label.text = piece.m_comfort.ToString();
            label.gameObject.SetActive(classification.Delta != 0 || piece.m_comfort > 0);
        }

        public static void HideAll(Hud hud)
        {
            foreach (TMP_Text label in Chips.Values)
                label.gameObject.SetActive(false);
        }
    }
}
