// Stand-in for the game (assembly_valheim): burning damage over time.
using UnityEngine;

public class SE_Burning : StatusEffect
{
    public float m_fireDamageLeft;
    public float m_spiritDamageLeft;
    public float m_timer;

    public bool AddFireDamage(float damage)
    {
        m_fireDamageLeft += damage;
        return damage > 0f;
    }

    public bool AddSpiritDamage(float damage)
    {
        m_spiritDamageLeft += damage;
        return damage > 0f;
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f)
        {
            return;
        }
        // This stub deals all the stored damage in one hit each second, unlike the game, which
        // spreads it over the effect's remaining time.
        m_timer = 1f;
        HitData hit = new HitData { m_hitType = HitData.HitType.Burning };
        hit.m_damage.m_fire = m_fireDamageLeft;
        hit.m_damage.m_spirit = m_spiritDamageLeft;
        m_fireDamageLeft = 0f;
        m_spiritDamageLeft = 0f;
        m_character.ApplyDamage(hit, true, false, default);
    }
}
