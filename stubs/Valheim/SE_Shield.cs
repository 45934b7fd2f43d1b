// Stand-in for the game (assembly_valheim): a shield that absorbs damage.
using UnityEngine;

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_totalAbsorbDamage;
    public float m_damage;
    public Skills.SkillType m_levelUpSkillOnBreak;
    public float m_levelUpSkillFactor = 1f;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public bool m_hidden;

    public override void Setup(Character character)
    {
        // Skill and world-level bonuses are not added in this stub, unlike the game, where they
        // raise the total absorbed.
        m_totalAbsorbDamage = m_absorbDamage;
        base.Setup(character);
    }

    public override bool IsDone() => m_damage > m_totalAbsorbDamage && (m_levelUpSkillOnBreak == Skills.SkillType.None || LevelUpOnBreak()) || base.IsDone();

    private bool LevelUpOnBreak()
    {
        m_character.RaiseSkill(m_levelUpSkillOnBreak, m_levelUpSkillFactor);
        return true;
    }

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float damage = hit.GetTotalDamage();
        m_damage += damage;
        hit.m_damage.Modify(0f);
    }
}
