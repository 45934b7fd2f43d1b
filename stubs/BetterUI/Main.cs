// Stand-in for the BetterUI plug-in (assembly BetterUI): its plug-in class and settings.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BetterUI
{
    [BepInPlugin("MK_BetterUI", "BetterUI", "2.5.14")]
    public class Main : BaseUnityPlugin
    {
        public static ManualLogSource log;
        public static ConfigEntry<float> iconScaleSize;
        public static ConfigEntry<bool> timeLeftHoverTextPlant;

        private void Awake()
        {
            log = Logger;
            iconScaleSize = Config.Bind("Inventory", "iconScaleSize", 1f, "Scale of the inventory item icons.");
            timeLeftHoverTextPlant = Config.Bind("HoverText", "timeLeftHoverTextPlant", true, "Show the time left on growing plants.");
        }
    }
}
