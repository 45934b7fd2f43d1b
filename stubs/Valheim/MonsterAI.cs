// Stand-in for the game (assembly_valheim): a monster's AI.
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public Character m_targetCreature;
    public ItemDrop m_consumeTarget;
    public GameObject m_follow;
    public float m_timeSinceAttacking;
    public float m_timeSinceSensedTargetCreature;
    public float m_updateTargetTimer;
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_circleTargetInterval;
    public bool m_mistVision;
    public bool m_despawnInDay;
    public bool m_eventCreature;
    public bool m_aggravatable;
    public bool m_charging;
    public bool m_avoidLand;

    public override void Awake()
    {
        base.Awake();
    }

    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt))
        {
            return false;
        }
        Humanoid humanoid = m_character as Humanoid;
        if (humanoid == null || UpdateConsumeItem(humanoid, dt))
        {
            return true;
        }
        UpdateTarget(humanoid, dt, out bool canHearTarget, out bool canSeeTarget);
        ItemDrop.ItemData weapon = m_targetCreature != null ? SelectBestAttack(humanoid, dt) : null;
        if (weapon == null)
        {
            return true;
        }
        Vector3 target = m_targetCreature.transform.position;
        float distance = Vector3.Distance(target, transform.position);
        if (!canSeeTarget && !canHearTarget && distance > m_viewRange)
        {
            return true;
        }
        // A flyer needs no walkable path, so only the option's own judgement decides whether it can reach.
        if ((m_character.IsFlying() || !HavePath(target)) && m_fleeIfHurtWhenTargetCantBeReached && m_timeSinceHurt < 20f)
        {
            Flee(dt, target);
            return true;
        }
        if (distance > weapon.m_shared.m_aiAttackRange)
        {
            bool run = distance > m_alertRange || IsAlerted() && distance < m_viewRange;
            MoveTo(dt, target, weapon.m_shared.m_aiAttackRange * 0.5f, run);
            return true;
        }
        StopMoving();
        if (distance <= weapon.m_shared.m_aiAttackRange && distance <= m_alertRange)
        {
            DoAttack(m_targetCreature, false);
        }
        return true;
    }

    public void UpdateTarget(Humanoid humanoid, float dt, out bool canHearTarget, out bool canSeeTarget)
    {
        m_timeSinceSensedTargetCreature += dt;
        canHearTarget = false;
        canSeeTarget = false;
        Character enemy = FindEnemy();
        if (enemy != null)
        {
            SetTarget(enemy);
        }
        if (m_targetCreature == null)
        {
            return;
        }
        float distance = Vector3.Distance(m_targetCreature.transform.position, transform.position);
        canSeeTarget = distance < m_alertRange && CanSeeTarget(m_targetCreature);
        canHearTarget = distance < m_alertRange && CanSenseTarget(m_targetCreature, false);
        if (canSeeTarget || canHearTarget)
        {
            m_timeSinceSensedTargetCreature = 0f;
        }
        // A target unsensed for 30 s, or not attacked for 60 s, is forgotten.
        if (m_timeSinceSensedTargetCreature > 30f || m_timeSinceAttacking > 60f)
        {
            SetTarget(null);
        }
    }

    public void SetTarget(Character attacker)
    {
        m_targetCreature = attacker;
    }

    public override void SetAlerted(bool alert)
    {
        base.SetAlerted(alert);
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        if (m_targetCreature != null && Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_viewRange)
        {
            return null;
        }
        // The game also weighs attack timing and health limits here; this stub only equips the
        // best weapon and returns it.
        humanoid.EquipBestWeapon(m_targetCreature, null, null, null);
        return humanoid.GetCurrentWeapon();
    }

    public bool DoAttack(Character target, bool isFriend)
    {
        return ((Humanoid)m_character).StartAttack(target, false);
    }

    public bool PheromoneFleeCheck(Character target)
    {
        if (target == null)
        {
            return false;
        }
        foreach (StatusEffect effect in target.GetSEMan().GetStatusEffects())
        {
            if (effect.m_category == "pheromones")
            {
                return true;
            }
        }
        return false;
    }

    // A creature with food it likes in range asks for the item, walks to it and eats it.
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0)
        {
            return false;
        }
        m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        if (m_consumeTarget == null)
        {
            return false;
        }
        m_consumeTarget.RequestOwn();
        if (MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false) && m_consumeTarget.RemoveOne())
        {
            m_consumeTarget = null;
        }
        return true;
    }

    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        // The game searches for nearby dropped items this creature can eat; this stub always
        // returns null, so UpdateConsumeItem always returns false.
        return null;
    }

    public bool CanConsume(ItemDrop.ItemData item)
    {
        foreach (ItemDrop food in m_consumeItems)
        {
            if (food != null && food.m_itemData.m_shared.m_name == item.m_shared.m_name)
            {
                return true;
            }
        }
        return false;
    }

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public GameObject GetFollowTarget()
    {
        return m_follow;
    }

    public bool CanUseAttack(ItemDrop.ItemData item)
    {
        // The game also checks attack intervals and health limits; this stub accepts any item that
        // is not null.
        return item != null;
    }

    public bool IsCharging()
    {
        return m_charging;
    }

    public bool IsAggravatable()
    {
        return m_aggravatable;
    }

    public bool DespawnInDay()
    {
        return m_despawnInDay;
    }

    public void SetDespawnInDay(bool despawn)
    {
        m_despawnInDay = despawn;
    }

    public bool IsEventCreature()
    {
        return m_eventCreature;
    }

    public void SetEventCreature(bool despawn)
    {
        m_eventCreature = despawn;
    }
}
