// Stand-in for the NoSmokeStayLit plug-in: its settings.
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace NoSmokeStayLit.Patches
{
    public static class Configs
    {
        public static ConfigEntry<string> keepLitPieces;
        public static ConfigEntry<KeyCode> stationToggleKey;

        internal static void Bind(ConfigFile config)
        {
            keepLitPieces = config.Bind("General", "KeepLitPieces", "piece_groundtorch,piece_walltorch", "Fireplaces that never run out of fuel.");
            stationToggleKey = config.Bind("General", "StationToggleKey", KeyCode.None, "Key that turns keeping a fire lit on or off.");
        }

        // True when the fireplace's prefab is listed to stay lit.
        public static bool ConfigCheck(string name)
        {
            string prefab = name.Replace("(Clone)", "").Trim();
            foreach (string listed in keepLitPieces.Value.Split(','))
                if (listed.Trim().Equals(prefab, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
