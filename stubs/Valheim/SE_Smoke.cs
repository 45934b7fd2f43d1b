// Stand-in for the game (assembly_valheim): smoke damage.
using UnityEngine;

public class SE_Smoke : StatusEffect
{
    private float m_timer;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        m_timer += dt;
        if (m_timer < 1f)
        {
            return;
        }
        m_timer = 0f;
        HitData hit = new HitData { m_hitType = HitData.HitType.Smoke };
        // This stub deals a fixed amount; in the game, smoke damage is set per effect.
        hit.m_damage.m_damage = 1f;
        m_character.ApplyDamage(hit, true, false, default);
    }
}
