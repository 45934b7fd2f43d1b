// Stand-in for the game (assembly_valheim): a wisp that clears mist.
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballInstance;

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
    }
}
