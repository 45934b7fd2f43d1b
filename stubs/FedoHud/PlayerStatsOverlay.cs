// Stand-in for the FedoHud plug-in: the player stats overlay.
using TMPro;

namespace FedoHud
{
    public static class PlayerStatsOverlay
    {
        private static TMP_Text _deathText;
        // The deaths this overlay has counted itself.
        public static int Deaths;

        public static void Refresh(bool deaths, bool kills, bool skills)
        {
            if (deaths)
                RefreshDeath();
        }

        private static void RefreshDeath()
        {
            if (_deathText != null)
                _deathText.text = Deaths.ToString();
        }
    }
}
