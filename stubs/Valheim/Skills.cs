// Stand-in for the game (assembly_valheim): a character's skills.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Dodge,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows,
        Jump,
        Sneak,
        Run,
        Swim,
        Fishing,
        Cooking,
        Farming,
        Crafting,
        Ride,
        All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info)
        {
            m_info = info;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill(m_skills.Find(def => def.m_skill == skillType) ?? new SkillDef { m_skill = skillType });
            m_skillData.Add(skillType, skill);
        }
        return skill;
    }

    public float GetSkillLevel(SkillType skillType)
    {
        return skillType == SkillType.None ? 0f : GetSkill(skillType).m_level;
    }

    public float GetSkillFactor(SkillType skillType)
    {
        return Mathf.Clamp01(GetSkillLevel(skillType) / 100f);
    }

    public void GetRandomSkillRange(out float min, out float max, SkillType skillType)
    {
        float factor = GetSkillFactor(skillType);
        min = factor * 0.4f;
        max = factor;
    }

    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None)
        {
            return;
        }
        Skill skill = GetSkill(skillType);
        skill.m_accumulator += skill.m_info.m_increseStep * factor;
        bool leveled = false;
        // The game levels a skill at most once per raise and then zeroes the accumulator; this
        // loop can level several times in one call and keeps what is left over.
        while (skill.m_level < 100f && skill.m_accumulator >= skill.m_level + 1f)
        {
            skill.m_accumulator -= skill.m_level + 1f;
            skill.m_level += 1f;
            leveled = true;
        }
        if (leveled && m_player != null)
        {
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup " + skillType + ": " + (int)skill.m_level);
        }
    }

    public void OnDeath()
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level *= 0.95f;
            skill.m_accumulator = 0f;
        }
    }

    public List<Skill> GetSkillList()
    {
        return new List<Skill>(m_skillData.Values);
    }
}
