// Stand-in for the AmmoCount plug-in: the ammunition count badge on the hotkey bar's weapons.
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace AmmoCount
{
    [BepInPlugin("aedenthorn.AmmoCount", "Ammo Count", "0.5.1")]
    public class BepInExPlugin : BaseUnityPlugin
    {
        // Set when a setting changes, so the next bar refresh rebuilds every badge.
        public static bool reset;
        public static ConfigEntry<float> badgeScale;

        private void Awake()
        {
            badgeScale = Config.Bind("Options", "BadgeScale", 0.8f, "Scale of the ammunition badge.");
            Config.SettingChanged += (_, _) => reset = true;
            new Harmony("aedenthorn.AmmoCount").PatchAll(typeof(BepInExPlugin).Assembly);
        }

        [HarmonyPatch(typeof(HotkeyBar), "UpdateIcons")]
        public static class HotkeyBar_Update_Patch
        {
            public static void Postfix(HotkeyBar __instance, List<ItemDrop.ItemData> ___m_items)
            {
                IList elements = (IList)AccessTools.Field(typeof(HotkeyBar), "m_elements").GetValue(__instance);
                foreach (ItemDrop.ItemData item in ___m_items)
                {
                    GameObject slot = Traverse.Create(elements[item.m_gridPos.x]).Field<GameObject>("m_go").Value;
                    Transform badge = slot.transform.Find("AmmoCount");
                    if (badge == null)
                        badge = Badge(slot.transform);
                    CheckAmmo(item, badge.gameObject);
                }
                reset = false;
            }

            private static Transform Badge(Transform slot)
            {
                GameObject badge = new GameObject("AmmoCount", typeof(RectTransform));
                badge.transform.SetParent(slot, false);
                GameObject text = new GameObject("Text", typeof(RectTransform));
                text.transform.SetParent(badge.transform, false);
                text.AddComponent<TextMeshProUGUI>();
                GameObject icon = new GameObject("Icon", typeof(RectTransform));
                icon.transform.SetParent(badge.transform, false);
                return badge.transform;
            }

            // Shows the size of the ammunition stack that a weapon would shoot.
            public static void CheckAmmo(ItemDrop.ItemData item, GameObject badge)
            {
                Player player = Player.m_localPlayer;
                ItemDrop.ItemData ammo = player == null || item.m_shared.m_ammoType.Length == 0 ? null
                    : player.GetInventory().GetAmmoItem(item.m_shared.m_ammoType);
                if (ammo == null)
                {
                    badge.SetActive(false);
                    return;
                }
                badge.SetActive(true);
                badge.transform.localScale = Vector3.one * badgeScale.Value;
                badge.transform.Find("Text").GetComponent<TMP_Text>().text = ammo.m_stack.ToString();
            }
        }
    }
}
