// Stand-in for the game (assembly_valheim): a burning fire.
using UnityEngine;

public class Fire : MonoBehaviour
{
    public HitData.DamageTypes m_damage;

    public void Awake()
    {
    }

    /// <summary>
    /// Empty here; the game's fire deals damage over time.
    /// </summary>
    public void Dot()
    {
    }

    public void DoDamage(IDestructible toHit)
    {
        HitData hit = new HitData();
        hit.m_damage = m_damage;
        hit.m_point = transform.position;
        toHit.Damage(hit);
    }

    public void HitTerrain()
    {
    }
}
