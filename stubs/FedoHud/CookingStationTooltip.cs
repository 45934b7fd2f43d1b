// Stand-in for the FedoHud plug-in: the cooking timers it adds to a cooking station's hover text.
using System.Text;
using HarmonyLib;

namespace FedoHud
{
    public static class GameLocalization
    {
        public static string LocalizeOrRaw(string token)
        {
            string text = Localization.instance == null ? token : Localization.instance.Localize(token);
            return string.IsNullOrEmpty(text) ? token : text;
        }
    }

    public static class CookingStationTooltip
    {
        public static string BuildLines(CookingStation station)
        {
            ZNetView view = station.GetComponent<ZNetView>();
            ZDO zdo = view ? view.GetZDO() : null;
            if (zdo == null)
                return "";
            StringBuilder lines = new StringBuilder();
            for (int slot = 0; slot < station.m_slots.Length; slot++)
            {
                string item = zdo.GetString("slot" + slot);
                if (item.Length == 0)
                    continue;
                float cooked = zdo.GetFloat("slot" + slot, 0f);
                lines.Append('\n').Append(GameLocalization.LocalizeOrRaw(item)).Append(' ').Append(cooked.ToString("0")).Append('s');
            }
            return lines.ToString();
        }

        public static void AppendToSwitch(CookingStation station, ref string text)
        {
            text += BuildLines(station);
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
        private static class CookingStation_GetHoverText_Patch
        {
            private static void Postfix(CookingStation __instance, ref string __result)
            {
                AppendToSwitch(__instance, ref __result);
            }
        }
    }
}
