// Stand-in for the FedoHud plug-in: its plug-in class and settings.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace FedoHud
{
    [BepInPlugin("fedo.hud", "FedoHud", "1.1.2")]
    public class FedoHudPlugin : BaseUnityPlugin
    {
        private ConfigEntry<bool> _showPlayerStats;
        private ConfigEntry<bool> _showCookingTooltip;
        private ConfigEntry<float> _playerStatsPositionX;
        private ConfigEntry<float> _playerStatsPositionY;
        private ConfigEntry<float> _compassPositionY;
        private ConfigEntry<string> _shownSkills;

        public bool ShowCookingTooltip => _showCookingTooltip.Value;

        private void Awake()
        {
            _showPlayerStats = Config.Bind("Overlay", "Show player stats", true, "Shows the player stats overlay.");
            _showCookingTooltip = Config.Bind("Tooltips", "Show cooking tooltip", true, "Shows cooking timers on cooking stations.");
            _playerStatsPositionX = Config.Bind("Overlay", "Player stats position X", 0f, "Horizontal position of the player stats overlay.");
            _playerStatsPositionY = Config.Bind("Overlay", "Player stats position Y", 0f, "Vertical position of the player stats overlay.");
            _compassPositionY = Config.Bind("Compass", "Compass position Y", 0f, "Vertical position of the compass.");
            _shownSkills = Config.Bind("Skills", "Shown skills", "Swords,Bows", "Skills shown on the skill overlay.");
            new Harmony("fedo.hud").PatchAll(typeof(FedoHudPlugin).Assembly);
        }
    }
}
