// Stand-in for the Sailing plug-in: its skill manager, which adds a skill of its own to the game and
// keeps that skill's level through death, losing only its own share of it.
using System.Collections.Generic;
using HarmonyLib;

namespace SkillManager
{
    public class Skill
    {
        private static readonly List<Skill> skills = new();
        private static Harmony harmony;

        public Skills.SkillDef skillDef;
        public float SkillEffectFactor { get; set; } = 1f;
        /// <summary>Percent of this skill's level lost on death.</summary>
        public int SkillLoss { get; set; }

        /// <summary>
        /// This constructor takes only a name and sets no icon on the skill definition, unlike the
        /// SkillManager's Skill, whose constructors also take an icon.
        /// </summary>
        public Skill(string name)
        {
            skillDef = new Skills.SkillDef { m_skill = (Skills.SkillType)System.Math.Abs(name.GetStableHashCode()), m_description = "$skilldesc_" + name.ToLower() };
            skills.Add(this);
            if (harmony == null)
            {
                harmony = new Harmony("org.bepinex.helpers.skillmanager");
                harmony.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.OnDeath)),
                    prefix: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Skill), nameof(Patch_Skills_OnDeath_Prefix))),
                    finalizer: new HarmonyMethod(AccessTools.DeclaredMethod(typeof(Skill), nameof(Patch_Skills_OnDeath_Finalizer))));
            }
        }

        private static Dictionary<Skills.SkillType, float> kept;

        private static void Patch_Skills_OnDeath_Prefix(Skills __instance)
        {
            kept = new Dictionary<Skills.SkillType, float>();
            foreach (Skill skill in skills)
            {
                if (__instance.m_skillData.TryGetValue(skill.skillDef.m_skill, out Skills.Skill data))
                {
                    kept[skill.skillDef.m_skill] = data.m_level * (1f - skill.SkillLoss / 100f);
                }
            }
        }

        private static void Patch_Skills_OnDeath_Finalizer(Skills __instance)
        {
            if (kept == null)
            {
                return;
            }
            foreach (KeyValuePair<Skills.SkillType, float> level in kept)
            {
                if (__instance.m_skillData.TryGetValue(level.Key, out Skills.Skill data))
                {
                    data.m_level = level.Value;
                }
            }
            kept = null;
        }
    }
}
