// Stand-in for the game (assembly_valheim): effects and damage on collision.
using UnityEngine;

public class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;

    /// <summary>
    /// Plays no hit effects here, unlike the game's impact effect, which plays effects on impact.
    /// </summary>
    public void OnCollisionEnter(Collision collision)
    {
        if (collision.collider == null)
        {
            return;
        }
        float speed = GetComponent<Rigidbody>() is Rigidbody body ? body.linearVelocity.magnitude : 0f;
        IDestructible destructible = collision.collider.GetComponentInParent<IDestructible>();
        if (destructible != null)
        {
            HitData hit = new HitData { m_damage = m_damages, m_point = transform.position, m_hitType = HitData.HitType.Impact };
            hit.m_damage.Modify(speed);
            destructible.Damage(hit);
        }
        IDestructible self = GetComponent<IDestructible>();
        if (self != null)
        {
            HitData hit = new HitData { m_damage = m_damages, m_point = transform.position, m_hitType = HitData.HitType.Impact };
            hit.m_damage.Modify(speed * 0.5f);
            self.Damage(hit);
        }
    }
}
