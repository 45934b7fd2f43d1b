// Stand-in for the game (assembly_valheim): a finder that pings nearby things.
using UnityEngine;

public class SE_Finder : StatusEffect
{
    public EffectList m_pingEffectFar = new EffectList();
}
