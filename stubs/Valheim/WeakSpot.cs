// Stand-in for the game (assembly_valheim): a weak spot collider.
using UnityEngine;

public class WeakSpot : MonoBehaviour
{
    public HitData.DamageModifiers m_damageModifiers;
}
