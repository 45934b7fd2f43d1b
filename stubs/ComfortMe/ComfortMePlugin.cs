// Stand-in for the ComfortMe plug-in: its plug-in class.
using BepInEx;

namespace ComfortMe
{
    [BepInPlugin("hardwire99.comfortme", "ComfortMe", "1.3.1")]
    public class ComfortMePlugin : BaseUnityPlugin
    {
    }

    // An older build of the same plug-in, published under its first author's id.
    [BepInPlugin("modauthor_a.comfortme", "ComfortMe", "1.2.2")]
    public class ComfortMeLegacyPlugin : BaseUnityPlugin
    {
    }
}
