// Stand-in for the TameRidingOverhaul plug-in (uk.ainzworth.valheim.tameridingoverhaul): the plug-in and its settings.
using System.Runtime.CompilerServices;
using Ainzworth.TameRidingOverhaul.Runtime;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Ainzworth.TameRidingOverhaul
{
    [BepInPlugin("uk.ainzworth.valheim.tameridingoverhaul", "TameRidingOverhaul", "0.1.20")]
    public class TameRidingOverhaulPlugin : BaseUnityPlugin
    {
        public static TameRidingOverhaulPlugin Instance;
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> DebugLogging;
        public static ConfigEntry<bool> StaminaEnabled;
        public static ConfigEntry<float> MoveDrainPerSecond;
        public static ConfigEntry<float> SprintDrainPerSecond;
        public static ConfigEntry<float> RegenerationPerSecond;
        public static ConfigEntry<float> RegenerationDelaySeconds;
        public static ConfigEntry<bool> SitEnabled;
        public static ConfigEntry<KeyboardShortcut> SitKeybind;
        public static ConfigEntry<bool> SitOnDismount;
        public static ConfigEntry<float> MoveSpeedMultiplier;
        public static ConfigEntry<float> SprintSpeedMultiplier;
        public static ConfigEntry<float> AccelerationMultiplier;
        public static ConfigEntry<float> TurnSpeedMultiplier;
        public static ConfigEntry<bool> DirectSteering;
        public static ConfigEntry<float> SteeringDegreesPerSecond;
        public static ConfigEntry<bool> StationaryTurnAssist;
        private Harmony harmony;

        public void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("General", "Enabled", true, "Turn the overhaul on or off.");
            DebugLogging = Config.Bind("General", "DebugLogging", false, "Log what the mount does.");
            StaminaEnabled = Config.Bind("Stamina", "Enabled", true, "Mounts spend stamina.");
            MoveDrainPerSecond = Config.Bind("Stamina", "MoveDrainPerSecond", 0f, "Stamina spent a second while moving.");
            SprintDrainPerSecond = Config.Bind("Stamina", "SprintDrainPerSecond", 5f, "Stamina spent a second while running.");
            RegenerationPerSecond = Config.Bind("Stamina", "RegenerationPerSecond", 4f, "Stamina regained a second.");
            RegenerationDelaySeconds = Config.Bind("Stamina", "RegenerationDelaySeconds", 1f, "Seconds before stamina comes back.");
            SitEnabled = Config.Bind("Sit", "Enabled", true, "Tamed animals can sit.");
            SitKeybind = Config.Bind("Sit", "Keybind", new KeyboardShortcut(KeyCode.G), "Toggle sit on the animal you look at.");
            SitOnDismount = Config.Bind("Sit", "SitOnDismount", false, "Sit after dismounting.");
            MoveSpeedMultiplier = Config.Bind("Movement", "MoveSpeedMultiplier", 1f, "Mounted movement speed multiplier.");
            SprintSpeedMultiplier = Config.Bind("Movement", "SprintSpeedMultiplier", 1f, "Mounted running speed multiplier.");
            AccelerationMultiplier = Config.Bind("Movement", "AccelerationMultiplier", 1f, "Mounted acceleration multiplier.");
            TurnSpeedMultiplier = Config.Bind("Movement", "TurnSpeedMultiplier", 1f, "Mounted turn speed multiplier.");
            DirectSteering = Config.Bind("Movement", "DirectSteering", true, "Sideways keys steer the mount.");
            SteeringDegreesPerSecond = Config.Bind("Movement", "SteeringDegreesPerSecond", 90f, "How fast sideways keys turn the mount.");
            StationaryTurnAssist = Config.Bind("Movement", "StationaryTurnAssist", true, "Turn in place when standing.");
            harmony = new Harmony("uk.ainzworth.valheim.tameridingoverhaul");
            harmony.PatchAll(typeof(TameRidingOverhaulPlugin).Assembly);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            MountSteering.Clear();
            harmony?.UnpatchSelf();
        }
    }
}
