// Stand-in for the game (assembly_valheim): an area of effect.
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public float m_chainChance;
    public int m_statusEffectHash;
    public bool m_gaveSkill;
    public Character m_owner;
    public ItemDrop.ItemData m_itemData;
    public HitData m_hitData;
    public ZNetView m_nview;
    public List<GameObject> m_hitList = new List<GameObject>();
    public bool m_useAttackSettings = true;
    public bool m_useTriggers;
    public bool m_useCollider = true;
    public bool m_canRaiseSkill = true;
    public bool m_blockable;
    public bool m_dodgeable;
    public float m_attackForce;
    public float m_backstabBonus = 4f;
    public int m_toolTier;
    public float m_radius = 4f;
    public float m_hitInterval = 1f;
    public string m_statusEffect = "";
    public string m_statusEffectIfPlayer = "";
    public float m_chainStartChance;
    public float m_chainStartChanceFalloff = 0.8f;
    public int m_chainMaxTargets;
    public GameObject m_chainObj;

    public void Awake()
    {
    }

    /// <summary>
    /// Only stores the owner, hit data and item in this stub; the velocity, hit noise and ammo
    /// arguments are ignored.
    /// </summary>
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
        m_itemData = item;
    }

    public void OnDisable()
    {
        m_gaveSkill = false;
    }

    /// <summary>
    /// Empty in this stub, so hits come only through the trigger callbacks, while the game's area
    /// of effect checks its radius here every m_hitInterval.
    /// </summary>
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
    }

    public void Update()
    {
    }

    public void Initiate()
    {
        m_hitList.Clear();
    }

    public HitData.DamageTypes GetDamage()
    {
        return m_damage;
    }

    /// <summary>
    /// Only a null check in this stub, unlike the game, which also skips the owner and objects
    /// already in m_hitList.
    /// </summary>
    public bool ShouldHit(Collider collider)
    {
        return collider != null;
    }

    public void OnTriggerEnter(Collider collider)
    {
        OnHit(collider, default);
    }

    public void OnTriggerStay(Collider collider)
    {
        OnHit(collider, default);
    }

    public bool OnHit(Collider collider, Vector3 hitPoint)
    {
        if (!ShouldHit(collider))
        {
            return false;
        }
        IDestructible destructible = Projectile.FindHitObject(collider)?.GetComponent<IDestructible>();
        if (destructible == null)
        {
            return false;
        }
        HitData hit = new HitData { m_damage = GetDamage(), m_skill = m_skill, m_point = hitPoint };
        hit.SetAttacker(m_owner);
        Skills skills = m_owner != null ? m_owner.GetSkills() : null;
        if (skills != null && m_skill != Skills.SkillType.None)
        {
            // The owner's skill rolls the area's damage, as an attack's hit does.
            skills.GetRandomSkillRange(out float min, out float max, m_skill);
            hit.m_damage.Modify(Random.Range(min, max));
        }
        Character character = destructible as Character;
        if (character != null && character.IsPlayer() && m_statusEffectIfPlayer.Length > 0)
        {
            hit.m_statusEffectHash = m_statusEffectIfPlayer.GetStableHashCode();
            destructible.Damage(hit);
        }
        else
        {
            hit.m_statusEffectHash = m_statusEffectHash;
            destructible.Damage(hit);
        }
        if (!m_gaveSkill && m_canRaiseSkill && m_owner != null)
        {
            m_owner.RaiseSkill(m_skill);
            m_gaveSkill = true;
        }
        return true;
    }
}
