// Stand-in for the game (assembly_valheim): a weapon attack.
using System.Collections.Generic;
using UnityEngine;

public class Attack
{
    public enum AttackType
    {
        Horizontal,
        Vertical,
        Projectile
    }

    public static readonly List<RaycastHit> s_hitList = new List<RaycastHit>();

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public string m_attackOriginJoint = "";
    public int m_attackChainLevels;
    public float m_damageMultiplier = 1f;
    public bool m_harvest;
    public float m_harvestRadius;
    public float m_harvestRadiusMaxLevel;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public float m_reloadStaminaDrain;
    public float m_reloadEitrDrain;
    public GameObject m_attackProjectile;
    public int m_projectiles = 1;
    public float m_projectileAccuracy = 10f;
    public float m_projectileVel = 10f;
    public Skills.SkillType m_specialHitSkill;
    public DestructibleType m_skillHitType;
    public GameObject m_spawnOnTrigger;
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_time;
    public bool m_attackDone;

    // Takes one piece of the weapon's ammunition from the attacker's inventory.
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        Inventory inventory = m_character != null ? m_character.GetInventory() : null;
        if (inventory == null || m_weapon == null || string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType))
        {
            return true;
        }
        ammoItem = inventory.GetAllItems().Find(item => item.m_shared.m_ammoType == m_weapon.m_shared.m_ammoType && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo);
        if (ammoItem == null)
        {
            return false;
        }
        inventory.RemoveItem(ammoItem, 1);
        return true;
    }
    public bool m_hitTerrain = true;
    public bool m_loopingAttack;
    public float m_maxYAngle;
    public int m_projectileBursts = 1;
    public bool m_perBurstResourceUsage;

    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_weapon = weapon;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina))
        {
            return false;
        }
        character.UseStamina(stamina);
        return true;
    }

    /// <summary>
    /// Returns m_attackStamina unchanged in this stub, unlike the game, which lowers the cost with
    /// the attacker's skill.
    /// </summary>
    public float GetAttackStamina()
    {
        return m_attackStamina;
    }

    public float GetAttackHealth()
    {
        return m_attackHealth + m_character.GetMaxHealth() * m_attackHealthPercentage / 100f;
    }

    public void Update(float dt)
    {
        bool starting = m_time <= 0f;
        m_time += dt;
        if (starting && GetAttackHealth() > 0f)
        {
            m_character.UseHealth(GetAttackHealth());
        }
    }

    public bool IsDone()
    {
        return m_attackDone;
    }

    public void OnAttackTrigger()
    {
        switch (m_attackType)
        {
            case AttackType.Projectile:
                FireProjectileBurst();
                break;
            default:
                DoMeleeAttack();
                break;
        }
        m_attackDone = true;
    }

    /// <summary>
    /// Always the character's own transform in this stub; m_attackOriginJoint is ignored, while the
    /// game looks up that joint.
    /// </summary>
    public Transform GetAttackOrigin()
    {
        return m_character.transform;
    }

    public void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = GetAttackOrigin();
        attackDir = m_character.m_moveDir;
    }

    public void DoMeleeAttack()
    {
        GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir);
        Vector3 origin = originJoint.position + Vector3.up * m_attackHeight;
        s_hitList.Clear();
        s_hitList.AddRange(Physics.SphereCastAll(origin, m_attackRayWidth, attackDir, m_attackRange));
        s_hitList.Sort((a, b) => a.distance.CompareTo(b.distance));
        HashSet<Skills.SkillType> skills = new HashSet<Skills.SkillType>();
        foreach (RaycastHit hit in s_hitList)
        {
            IDestructible destructible = hit.collider != null ? hit.collider.GetComponentInParent<IDestructible>() : null;
            if (destructible == null || ReferenceEquals(destructible, m_character))
            {
                continue;
            }
            Character character = destructible as Character;
            if (character != null && !BaseAI.IsEnemy(m_character, character) && !(character.IsPlayer() && character.IsPVPEnabled()))
            {
                continue;
            }
            destructible.Damage(CreateHit(hit.point, attackDir));
            if (character != null)
            {
                skills.Add(m_weapon.m_shared.m_skillType);
            }
            else if ((destructible.GetDestructibleType() & m_skillHitType) != 0)
            {
                skills.Add(m_specialHitSkill);
            }
        }
        foreach (Skills.SkillType skill in skills)
        {
            m_character.RaiseSkill(skill, 1f);
        }
    }

    public void DoAreaAttack()
    {
        Vector3 center = m_character.transform.position + m_character.transform.forward * m_attackRange;
        bool hitAny = false;
        checkHits(Physics.OverlapSphere(center, m_attackRayWidth));
        if (hitAny)
        {
            m_character.RaiseSkill(m_weapon.m_shared.m_skillType, 1f);
        }

        void checkHits(Collider[] colliders)
        {
            foreach (Collider collider in colliders)
            {
                IDestructible destructible = collider.GetComponentInParent<IDestructible>();
                if (destructible == null || ReferenceEquals(destructible, m_character))
                {
                    continue;
                }
                Character character = destructible as Character;
                if (character != null && !BaseAI.IsEnemy(m_character, character) && !(character.IsPlayer() && character.IsPVPEnabled()))
                {
                    continue;
                }
                destructible.Damage(CreateHit(collider.transform.position, collider.transform.position - center));
                hitAny = true;
            }
        }
    }

    private HitData CreateHit(Vector3 point, Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.GetDamage();
        hit.m_point = point;
        hit.m_dir = dir;
        hit.m_skill = m_weapon.m_shared.m_skillType;
        hit.SetAttacker(m_character);
        ModifyDamage(hit, 1f);
        return hit;
    }

    // Fires m_projectiles projectiles along the attacker's aim, each turned by up to m_projectileAccuracy degrees.
    public void FireProjectileBurst()
    {
        if (m_attackProjectile == null)
        {
            return;
        }
        Transform origin = GetAttackOrigin();
        Vector3 position = origin.position + Vector3.up * m_attackHeight;
        Vector3 aim = m_character.m_lookDir != Vector3.zero ? m_character.m_lookDir.normalized : origin.forward;
        for (int i = 0; i < m_projectiles; i++)
        {
            Vector3 dir = Quaternion.Euler(Random.Range(-m_projectileAccuracy, m_projectileAccuracy), Random.Range(-m_projectileAccuracy, m_projectileAccuracy), 0f) * aim;
            GameObject spawned = Object.Instantiate(m_attackProjectile, position, Quaternion.identity);
            HitData hitData = new HitData();
            if (m_weapon != null)
            {
                hitData.m_damage = m_weapon.GetDamage();
                hitData.m_skill = m_weapon.m_shared.m_skillType;
            }
            hitData.SetAttacker(m_character);
            ModifyDamage(hitData, 1f);
            Projectile.SetupSpawned(spawned, m_character, dir * m_projectileVel, hitData, m_weapon, null);
        }
    }

    public void ModifyDamage(HitData hitData, float damageFactor)
    {
        hitData.m_damage.Modify(m_damageMultiplier * damageFactor);
    }

    /// <summary>
    /// Always null in this stub, unlike the game, which looks for matching ammunition in the
    /// character's inventory.
    /// </summary>
    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        return null;
    }

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    public ItemDrop.ItemData GetWeapon()
    {
        return m_weapon;
    }

    /// <summary>
    /// Returns m_attackEitr unchanged in this stub; the character and weapon arguments are ignored.
    /// </summary>
    public float GetAttackEitr(Humanoid character, ItemDrop.ItemData weapon)
    {
        return m_attackEitr;
    }

    public void Stop()
    {
        m_attackDone = true;
    }

    public void Abort()
    {
        m_attackDone = true;
    }
}
