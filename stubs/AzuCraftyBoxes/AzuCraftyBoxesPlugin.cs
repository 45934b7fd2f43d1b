// Stand-in for the AzuCraftyBoxes plug-in (Azumatt.AzuCraftyBoxes): the plug-in class, its settings and its pulling toggle key.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using AzuCraftyBoxes.Patches;
using AzuCraftyBoxes.Util;

namespace AzuCraftyBoxes
{
    [BepInPlugin("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "1.8.28")]
    public class AzuCraftyBoxesPlugin : BaseUnityPlugin
    {
        public enum Toggle
        {
            Off,
            On
        }

        public static ConfigEntry<Toggle> preventPullingStatus;
        public static ConfigEntry<float> mRange;
        public static ConfigEntry<bool> leaveOne;
        public static ConfigEntry<KeyboardShortcut> fillAllModKey;
        public static ConfigEntry<KeyboardShortcut> pullingToggleKey;
        public static ConfigEntry<KeyboardShortcut> containerToggleKey;

        private void Awake()
        {
            preventPullingStatus = Config.Bind("1 - General", "Prevent Pulling Status", Toggle.On, "Shows a status effect while pulling from chests is off.");
            mRange = Config.Bind("2 - CraftyBoxes", "Container Range", 20f, "How far chests are searched for materials.");
            leaveOne = Config.Bind("2 - CraftyBoxes", "Leave One", false, "Leaves one of each item in a chest.");
            fillAllModKey = Config.Bind("3 - Keys", "Fill All Modifier", new KeyboardShortcut(KeyCode.LeftShift), "Held while filling a station, fills it from nearby chests.");
            pullingToggleKey = Config.Bind("3 - Keys", "Pulling Toggle Key", new KeyboardShortcut(KeyCode.P, KeyCode.LeftAlt), "Turns pulling from nearby chests on or off.");
            containerToggleKey = Config.Bind("3 - Keys", "Container Toggle Key", new KeyboardShortcut(KeyCode.G, KeyCode.LeftShift), "Turns a chest's supply on or off.");
            SE_ContainerPull.SE_ContainerPulling = ScriptableObject.CreateInstance<SE_ContainerPull>();
            SE_ContainerPull.SE_ContainerPulling.name = "SE_ContainerPulling";
            SE_ContainerPull.SE_ContainerPulling.m_name = "Pulling from containers: Off";
            SE_ContainerPull.SE_MineOnly = ScriptableObject.CreateInstance<SE_ContainerPull>();
            SE_ContainerPull.SE_MineOnly.name = "SE_MineOnly";
            SE_ContainerPull.SE_MineOnly.m_name = "Pulling from containers: Only mine";
            new Harmony("Azumatt.AzuCraftyBoxes").PatchAll(typeof(AzuCraftyBoxesPlugin).Assembly);
        }

        // The pulling toggle key turns pulling on or off and says so.
        private void Update()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !pullingToggleKey.Value.IsKeyDown())
                return;
            bool allowed = !player.IsPullingAllowed();
            player.SetPullMode(allowed ? 1 : 0);
            player.Message(MessageHud.MessageType.Center, string.Join(" ", "Pull from containers?", allowed ? "<color=green>Yes</color>" : "<color=red>No</color>"));
            player.ApplyPullingStatusEffect();
        }
    }

    public static class KeyboardExtensions
    {
        public static bool IsKeyDown(this KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
                return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier))
                    return false;
            return true;
        }
    }

    public static class API
    {
        public static bool CanItemBePulled(string container, string prefab)
        {
            return !Util.Functions.Boxes.Excluded.Contains(prefab) && !Util.Functions.Boxes.Excluded.Contains(container + ":" + prefab);
        }

        public static System.Collections.Generic.List<IContainers.IContainer> GetNearbyContainers<T>(T gameObject, float rangeToUse) where T : Component
        {
            return Util.Functions.Boxes.GetNearbyContainers(gameObject, rangeToUse);
        }
    }
}
