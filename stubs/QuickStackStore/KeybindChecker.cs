// Stand-in for the Quick Stack - Store - Sort plug-in (goldenrevolver.quick_stack_store): its key handling on the player's update.
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QuickStackStore
{
    public static class KeybindChecker
    {
        public static bool IsKeyDown(KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
        }

        // Shortcuts are ignored while the player holds a build tool.
        public static bool IgnoreKeyPressesDueToPlayer(Player player)
        {
            return player == null || player.InPlaceMode();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        public static class Player_Update_Patch
        {
            public static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                HandleGenericKeys(__instance);
            }

            public static void HandleGenericKeys(Player player)
            {
                if (IgnoreKeyPressesDueToPlayer(player)) return;
                if (IsKeyDown(QSSConfig.QuickStackConfig.QuickStackKeybind.Value))
                    QuickStackModule.DoQuickStack(player);
            }
        }
    }
}
