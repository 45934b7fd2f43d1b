// Stand-in for the SkilledCarryWeight plug-in: per skill, a setting that turns its carry bonus on,
// a coefficient and a power; the bonus, coefficient times level to the power, is added to the
// player's maximum carry weight.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SkilledCarryWeight
{
    [BepInPlugin("Searica.Valheim.SkilledCarryWeight", "SkilledCarryWeight", "1.6.1")]
    public class SkilledCarryWeight : BaseUnityPlugin
    {
        internal class SkillConfig
        {
            public ConfigEntry<bool> enabledConfig;
            public ConfigEntry<float> coeffConfig;
            public ConfigEntry<float> powConfig;
        }

        internal static readonly Dictionary<Skills.SkillType, SkillConfig> SkillConfigsMap = new();

        public void Awake()
        {
            foreach (Skills.SkillType skill in new[] { Skills.SkillType.Run, Skills.SkillType.Swim, Skills.SkillType.Blocking })
            {
                SkillConfigsMap[skill] = new SkillConfig
                {
                    enabledConfig = Config.Bind(skill.ToString(), "Enabled", skill == Skills.SkillType.Run, "Whether this skill raises carry weight."),
                    coeffConfig = Config.Bind(skill.ToString(), "Coefficient", 0.25f, "Carry weight per level, before the power."),
                    powConfig = Config.Bind(skill.ToString(), "Power", 1f, "Power the skill level is raised to."),
                };
            }
            new Harmony("Searica.Valheim.SkilledCarryWeight").PatchAll(typeof(SkilledCarryWeight).Assembly);
        }
    }
}

namespace SkilledCarryWeight.Patches
{
    [HarmonyPatch(typeof(Player))]
    internal static class PlayerPatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(nameof(Player.GetMaxCarryWeight))]
        private static void GetMaxCarryWeightPostfix(Player __instance, ref float __result)
        {
            GetMaxCarryWeight(__instance, ref __result);
        }

        internal static void GetMaxCarryWeight(Player player, ref float carryWeight)
        {
            foreach (KeyValuePair<Skills.SkillType, SkilledCarryWeight.SkillConfig> skill in SkilledCarryWeight.SkillConfigsMap)
            {
                if (skill.Value.enabledConfig.Value)
                {
                    carryWeight += skill.Value.coeffConfig.Value * Mathf.Pow(player.GetSkillLevel(skill.Key), skill.Value.powConfig.Value);
                }
            }
        }
    }
}
