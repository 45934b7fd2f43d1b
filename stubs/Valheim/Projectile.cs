// Stand-in for the game (assembly_valheim): a projectile.
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public HitData m_originalHitData;
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_aoe;
    public float m_attackForce;
    public bool m_didHit;
    public ZNetView m_nview;
    public Vector3 m_vel;
    public bool m_onlyStopOnTerrain;
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public GameObject m_spawnOnHit;
    public float m_spawnOnHitChance = 1f;

    public void Awake()
    {
    }

    // Flies along its velocity; what it meets on the way is hit, and a hit projectile stops.
    public void FixedUpdate()
    {
        // This stub never destroys a projectile after a hit or when its time runs out, unlike the
        // game, which removes it.
        if (m_didHit || m_vel == Vector3.zero)
        {
            return;
        }
        if (ShieldGenerator.CheckProjectile(this))
        {
            // A shield's dome stops it where it stands.
            m_didHit = true;
            return;
        }
        // No gravity bends the path in this stub, unlike the game, where a projectile drops along
        // its flight.
        Vector3 step = m_vel * Time.fixedDeltaTime;
        if (Physics.Raycast(transform.position, step.normalized, out RaycastHit hit, step.magnitude) && FindHitObject(hit.collider) != m_owner?.gameObject)
        {
            OnHit(hit.collider, hit.point, false, hit.normal);
        }
        if (!m_didHit)
        {
            transform.position += step;
        }
    }

    public void LateUpdate()
    {
    }

    /// <summary>
    /// hitNoise is ignored in this stub; the game keeps it for the noise the hit makes.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null)
        {
            m_damage = hitData.m_damage;
            m_skill = hitData.m_skill;
            m_attackForce = hitData.m_pushForce;
        }
    }

    public static GameObject FindHitObject(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }
        if (collider.GetComponentInParent<IDestructible>() is Component destructible)
        {
            return destructible.gameObject;
        }
        return collider.attachedRigidbody != null ? collider.attachedRigidbody.gameObject : collider.gameObject;
    }

    public bool IsValidTarget(IDestructible destr)
    {
        Character character = destr as Character;
        if (character == null)
        {
            return destr != null;
        }
        if (character == m_owner)
        {
            return false;
        }
        if (m_owner != null && !BaseAI.IsEnemy(m_owner, character) && (!m_owner.IsPlayer() || !m_owner.IsPVPEnabled()))
        {
            return false;
        }
        return true;
    }

    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        IDestructible destructible = FindHitObject(collider)?.GetComponent<IDestructible>();
        if (destructible != null && IsValidTarget(destructible))
        {
            HitData hit = new HitData { m_damage = m_damage, m_skill = m_skill, m_point = hitPoint, m_ranged = true, m_pushForce = m_attackForce, m_dir = m_vel.normalized };
            hit.SetAttacker(m_owner);
            destructible.Damage(hit);
            if (m_owner != null)
            {
                m_owner.RaiseSkill(m_skill);
                m_owner.AddAdrenaline(1f);
                if (destructible is Character && m_weapon != null && m_weapon.m_shared.m_attack.m_attackHealthPercentage < 0f)
                {
                    m_owner.Heal(-m_weapon.m_shared.m_attack.m_attackHealthPercentage * hit.GetTotalDamage() / 100f);
                }
            }
        }
        if (m_aoe > 0f)
        {
            bool hitCharacter = false;
            bool didDamage = false;
            DoAOE(hitPoint, ref hitCharacter, ref didDamage);
        }
        if (m_spawnOnHit != null && Random.value <= m_spawnOnHitChance)
        {
            SpawnOnHit(FindHitObject(collider), collider, normal);
        }
    }

    public void DoAOE(Vector3 hitPoint, ref bool hitCharacter, ref bool didDamage)
    {
        foreach (Collider collider in Physics.OverlapSphere(hitPoint, m_aoe))
        {
            GameObject target = FindHitObject(collider);
            IDestructible destructible = target != null ? target.GetComponent<IDestructible>() : null;
            if (destructible == null || !IsValidTarget(destructible))
            {
                continue;
            }
            HitData hit = new HitData { m_damage = m_damage, m_skill = m_skill, m_point = collider.transform.position, m_ranged = true, m_pushForce = m_attackForce, m_dir = m_vel.normalized };
            hit.SetAttacker(m_owner);
            destructible.Damage(hit);
            didDamage = true;
            hitCharacter |= destructible is Character;
        }
    }

    // What the projectile bursts into where it hit, fired on by the same owner with the same hit.
    public void SpawnOnHit(GameObject go, Collider collider, Vector3 normal)
    {
        SetupSpawned(Object.Instantiate(m_spawnOnHit, transform.position, Quaternion.identity), m_owner, m_vel, m_originalHitData, m_weapon, m_ammo);
    }

    // Sets up what a shot or a hit makes, a projectile, an area or a spawn ability, as fired by the owner with the hit.
    internal static void SetupSpawned(GameObject spawned, Character owner, Vector3 velocity, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        if (spawned.TryGetComponent(out Projectile projectile))
        {
            projectile.Setup(owner, velocity, -1f, hitData, item, ammo);
        }
        else if (spawned.TryGetComponent(out Aoe aoe))
        {
            aoe.Setup(owner, velocity, -1f, hitData, item, ammo);
        }
        else if (spawned.TryGetComponent(out SpawnAbility ability))
        {
            ability.Setup(owner, velocity, -1f, hitData, item, ammo);
        }
    }
}
