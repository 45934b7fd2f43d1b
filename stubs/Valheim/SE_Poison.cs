// Stand-in for the game (assembly_valheim): poison damage over time.
using UnityEngine;

public class SE_Poison : StatusEffect
{
    public float m_damageLeft;
    public float m_damagePerHit;
    public float m_timer;
    public float m_damageInterval = 1f;

    public void AddDamage(float damage)
    {
        if (damage >= m_damageLeft)
        {
            m_damageLeft = damage;
            m_damagePerHit = damage / 10f;
            ResetTime();
        }
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer -= dt;
        if (m_timer > 0f || m_damageLeft <= 0f)
        {
            return;
        }
        // This stub ticks every second and ignores m_damageInterval, unlike the game, which ticks
        // at that interval.
        m_timer = 1f;
        HitData hit = new HitData { m_hitType = HitData.HitType.Poisoned };
        hit.m_damage.m_poison = System.Math.Min(m_damagePerHit, m_damageLeft);
        m_damageLeft -= hit.m_damage.m_poison;
        m_character.ApplyDamage(hit, true, false, default);
    }
}
