// Stand-in for the StoreAndCraft plug-in (com.morda.storeandcraft): the plug-in class.
using BepInEx;

namespace StoreAndCraft
{
    [BepInPlugin("com.morda.storeandcraft", "StoreAndCraft", "1.6.0")]
    public class StoreAndCraftPlugin : BaseUnityPlugin
    {
    }
}
