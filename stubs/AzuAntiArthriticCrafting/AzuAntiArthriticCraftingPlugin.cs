// Stand-in for the AzuAntiArthriticCrafting plug-in: its plug-in class, which installs its Harmony
// patch classes.
using BepInEx;
using HarmonyLib;

namespace AzuAntiArthriticCrafting
{
    [BepInPlugin("Azumatt.AzuAntiArthriticCrafting", "AzuAntiArthriticCrafting", "2.1.12")]
    public class AzuAntiArthriticCraftingPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            new Harmony("Azumatt.AzuAntiArthriticCrafting").PatchAll(typeof(AzuAntiArthriticCraftingPlugin).Assembly);
        }
    }
}
