// Stand-in for the FortifySkillsReborn plug-in: each skill has a fortified level that trails the
// trained one; below it, the skill learns faster, and the fortified level rises by its own share of
// the experience, with a message when it goes up.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace FortifySkillsReborn
{
    [BepInPlugin("dethkube.Valheim.FortifySkillsReborn", "FortifySkillsReborn", "1.7.1")]
    public class FortifySkillsRebornPlugin : BaseUnityPlugin
    {
        internal static ConfigEntry<float> ActiveSkillXPMult;
        internal static ConfigEntry<float> FortifyXPRate;

        public void Awake()
        {
            ActiveSkillXPMult = Config.Bind("General", "ActiveSkillXPMult", 2f, "Experience multiplier while a skill is below its fortified level.");
            FortifyXPRate = Config.Bind("General", "FortifyXPRate", 0.5f, "Share of experience that goes to the fortified level.");
            new Harmony("dethkube.Valheim.FortifySkillsReborn").PatchAll(typeof(FortifySkillsRebornPlugin).Assembly);
        }

        public float GetActiveSkillXPMult(Skills.Skill skill)
        {
            return FortifySkillData.s_FortifySkills.TryGetValue(skill.m_info.m_skill, out FortifySkillData data)
                && skill.m_level < data.FortifyLevel ? ActiveSkillXPMult.Value : 1f;
        }
    }

    public class FortifySkillData
    {
        public static Dictionary<Skills.SkillType, FortifySkillData> s_FortifySkills = new();

        public Skills.SkillDef Info;
        public float FortifyLevel;
        public float FortifyAccumulator;

        public FortifySkillData(Skills.SkillDef info)
        {
            Info = info;
        }
    }
}

namespace FortifySkillsReborn.Patches
{
    [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
    public static class SkillPatch
    {
        private static void Postfix(Skills __instance, Skills.SkillType skillType, float factor)
        {
            if (skillType == Skills.SkillType.None)
            {
                return;
            }
            Skills.Skill skill = __instance.GetSkill(skillType);
            if (!FortifySkillData.s_FortifySkills.TryGetValue(skillType, out FortifySkillData data))
            {
                data = new FortifySkillData(skill.m_info);
                FortifySkillData.s_FortifySkills.Add(skillType, data);
            }
            data.FortifyAccumulator += skill.m_info.m_increseStep * factor * FortifySkillsRebornPlugin.FortifyXPRate.Value;
            while (data.FortifyLevel < 100f && data.FortifyAccumulator >= data.FortifyLevel + 1f)
            {
                LevelUpFortifySkill(data, __instance.m_player);
            }
        }

        public static void LevelUpFortifySkill(FortifySkillData data, Player player)
        {
            data.FortifyAccumulator -= data.FortifyLevel + 1f;
            data.FortifyLevel += 1f;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, "Fortified " + data.Info.m_skill + ": " + (int)data.FortifyLevel);
            }
        }
    }
}
