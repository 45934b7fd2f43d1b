// Stand-in for the Sailing plug-in: its sailing skill, its settings for sail force, new ship
// health and exploration radius, and the ship bonus it writes into a placed ship's ZDO.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
// The game also has a type named SkillManager; here the name means this plug-in's namespace.
#pragma warning disable CS0435
using SkillManager;
#pragma warning restore CS0435
using UnityEngine;

namespace Sailing
{
    [BepInPlugin("org.bepinex.plugins.sailing", "Sailing", "1.1.12")]
    public class Sailing : BaseUnityPlugin
    {
        private static Skill sailing;
        private static ConfigEntry<float> shipHealthIncrease;
        private static ConfigEntry<float> explorationRadiusIncrease;
        private static readonly Dictionary<string, ConfigEntry<float>> shipSpeedIncrease = new();

        public void Awake()
        {
            sailing = new Skill("Sailing");
            shipHealthIncrease = Config.Bind("General", "Ship health increase at skill level 100", 0.5f, "Factor for the health of ships built.");
            explorationRadiusIncrease = Config.Bind("General", "Exploration radius increase at skill level 100", 1f, "Factor for the exploration radius while on a ship.");
            foreach (string ship in new[] { "$ship_raft", "$ship_karve", "$ship_longship" })
            {
                shipSpeedIncrease[ship] = Config.Bind("Sail force", ship.Substring(6) + " sail force increase at skill level 100", 0.5f, "Factor for the sail force of this ship.");
            }
            new Harmony("org.bepinex.plugins.sailing").PatchAll(typeof(Sailing).Assembly);
        }

        /// <summary>Stores the builder's sailing level in a new ship and raises its health by it.</summary>
        private static class AddZDO
        {
            private static void Postfix(WearNTear __instance)
            {
                ZDO zdo = __instance.GetComponent<ZNetView>()?.GetZDO();
                if (zdo == null || Player.m_localPlayer == null)
                {
                    return;
                }
                float level = Player.m_localPlayer.GetSkillFactor(sailing.skillDef.m_skill);
                zdo.Set("Sailing Skill Level", level);
                __instance.m_health *= 1f + level * sailing.SkillEffectFactor * shipHealthIncrease.Value;
            }
        }
    }
}
