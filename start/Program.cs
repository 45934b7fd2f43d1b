// Does what the host does at startup: BepInEx's preloader calls each patcher's Initialize.
using EpicLootProgressionFix.Preloader;

namespace EpicLootProgressionFix.Start
{
    public static class Program
    {
        public static void Main()
        {
            Preload();
        }

        public static void Preload()
        {
            DiscordConnectorFileLog.Initialize();
        }
    }
}
