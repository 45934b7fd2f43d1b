// Stand-in for the BetterUI plug-in (assembly BetterUI): the display helpers that other plug-ins reach.
using System;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

namespace BetterUI.Patches
{
    public static class Helpers
    {
        public static string TimeString(double seconds)
        {
            var time = TimeSpan.FromSeconds(Math.Max(0, seconds));
            return time.TotalHours >= 1 ? $"{(int)time.TotalHours}h {time.Minutes}m" : time.TotalMinutes >= 1 ? $"{time.Minutes}m {time.Seconds}s" : $"{time.Seconds}s";
        }
    }

    public static class XP
    {
        public static float UpdateLevelProgressPercentage(Skills.Skill skill)
        {
            float percentage = (skill.m_level - (int)skill.m_level) * 100f;
            Main.log.LogDebug("Level progress of " + skill.m_info.m_skill + ": " + percentage);
            return percentage;
        }
    }

    public static class XPNotification
    {
        public static void Show(Skills.Skill skill, float levelPercentage)
        {
            if (MessageHud.instance == null) return;
            string text = skill.m_info.m_skill + " " + (int)skill.m_level + " (" + levelPercentage.ToString("0") + "%)";
            MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, false);
        }
    }

    public static class CharacterStats
    {
        public static void Show(FejdStartup startup, string note)
        {
            if (startup.m_csName != null)
                startup.m_csName.text += "   <size=14>" + note + "</size>";
        }
    }

    public static class HoverText
    {
        public class SlotStatus
        {
            public int status;
        }

        public static void PatchCookingStation(CookingStation __instance, ref string __result)
        {
            if (!__instance.GetComponent<ZNetView>().IsOwner()) return;
            var text = new StringBuilder(__result);
            var slotStatus = new SlotStatus();
            for (int slot = 0; slot < __instance.m_slots.Length; slot++)
            {
                __instance.GetSlot(slot, out string itemName, out float cookedTime, out slotStatus.status);
                if (!string.IsNullOrEmpty(itemName))
                    text.Append('\n').Append(itemName).Append(": ").Append(Helpers.TimeString(cookedTime));
            }
            __result = text.ToString();
        }
    }

    public class ItemIconUpdater : MonoBehaviour
    {
        public void Setup()
        {
            Main.iconScaleSize.SettingChanged += OnIconScaleSizeChanged;
            IconScaleSize_SettingChanged();
        }

        private void OnIconScaleSizeChanged(object sender, EventArgs arguments) => IconScaleSize_SettingChanged();

        public void IconScaleSize_SettingChanged()
        {
            float scale = Main.iconScaleSize.Value;
            transform.localScale = new Vector3(scale, scale, 1f);
        }
    }
}

namespace BetterUI.GameClasses
{
    public static class BetterInventoryGui
    {
        public static void PatchArmor(TMP_Text label, float armor)
        {
            label.text = armor.ToString();
        }
    }
}
