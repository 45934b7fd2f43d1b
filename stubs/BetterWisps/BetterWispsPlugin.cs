// Stand-in for the BetterWisps plug-in: its plug-in class and range settings.
using BepInEx;
using BepInEx.Configuration;

namespace Digitalroot.Valheim.BetterWisps
{
    [BepInPlugin("digitalroot.betterwisps", "Better Wisps", "1.0.46")]
    public class Main : BaseUnityPlugin
    {
        public static ConfigEntry<float> BaseRange;
        public static ConfigEntry<float> IncreasedRangePerLevel;

        private void Awake()
        {
            BaseRange = Config.Bind("General", "Base Range", 10f, "Mist-clearing range of a wisp light of the first level.");
            IncreasedRangePerLevel = Config.Bind("General", "Increased Range Per Level", 2.5f, "Range added for each level above the first.");
        }
    }
}
