// Stand-in for the CombatStats plug-in (obsatia.CombatStats): the plug-in and its settings.
using BepInEx;
using BepInEx.Configuration;

namespace CombatStats
{
    [BepInPlugin("obsatia.CombatStats", "CombatStats", "1.0.0")]
    public class CombatStatsPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> WindowSeconds;
        public static ConfigEntry<bool> ShowMeter;

        public void Awake()
        {
            WindowSeconds = Config.Bind("Meter", "WindowSeconds", 30, "Seconds of combat the meter sums.");
            ShowMeter = Config.Bind("Meter", "Show", true, "Show the damage meter.");
        }
    }
}
