// Stand-in for the MultiUserChest plug-in: its plug-in class, which installs its Harmony patch
// classes.
using BepInEx;
using HarmonyLib;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "0.6.2")]
    public class MultiUserChestPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            new Harmony("com.maxsch.valheim.MultiUserChest").PatchAll(typeof(MultiUserChestPlugin).Assembly);
        }
    }
}
