// Stand-in for the NoSmokeStayLit plug-in: its plug-in class.
using BepInEx;
using HarmonyLib;
using NoSmokeStayLit.Patches;

namespace NoSmokeStayLit
{
    [BepInPlugin("TastyChickenLegs.NoSmokeStayLit", "NoSmokeStayLit", "2.4.4")]
    public class NoSmokeStayLitPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Configs.Bind(Config);
            new Harmony("TastyChickenLegs.NoSmokeStayLit").PatchAll(typeof(NoSmokeStayLitPlugin).Assembly);
        }
    }
}
