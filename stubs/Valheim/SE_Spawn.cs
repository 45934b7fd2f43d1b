// Stand-in for the game (assembly_valheim): spawns an object after a delay.
using UnityEngine;

public class SE_Spawn : StatusEffect
{
    public float m_delay = 10f;
    public GameObject m_prefab;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }
}
