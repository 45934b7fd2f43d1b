// Stand-in for the game (assembly_valheim): the cozy effect that leads to rested.
using UnityEngine;

public class SE_Cozy : SE_Stats
{
    public float m_delay = 10f;
    public string m_statusEffect = "";

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (m_time > m_delay)
        {
            m_character.GetSEMan().AddStatusEffect(m_statusEffect.GetStableHashCode(), true);
        }
    }
}
