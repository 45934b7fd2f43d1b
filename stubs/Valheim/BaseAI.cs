// Stand-in for the game (assembly_valheim): a creature's base AI.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public float m_viewRange = 50f;
    public Pathfinding.AgentType m_pathAgentType;
    public Character m_character;
    public ZNetView m_nview;
    public Tameable m_tamable;
    public bool m_alerted;
    public bool m_serpentMovement;
    public bool m_lastFindPathResult;
    public float m_lastFindPathTime = -1000f;
    public Vector3 m_lastFindPathTarget;
    public float m_jumpTimer;
    public float m_timeSinceHurt = 99999f;
    private float m_regenTimer;
    public Vector3 m_spawnPoint;
    public Vector3 m_patrolPoint;
    public bool m_patrol;
    public List<Vector3> m_path = new List<Vector3>();
    public float m_jumpInterval;
    public string m_spawnMessage = "";
    public string m_alertedMessage = "";
    public bool m_sleeping;
    public bool m_huntPlayer;
    public string m_deathMessage = "";
    public float m_timeSinceSpawned;

    public virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_tamable = GetComponent<Tameable>();
        BaseAIInstances.Add(this);
    }

    public virtual void OnDestroy()
    {
        BaseAIInstances.Remove(this);
    }

    public virtual bool UpdateAI(float dt)
    {
        UpdateRegeneration(dt);
        return true;
    }

    public void UpdateRegeneration(float dt)
    {
        // Health comes back in ticks two seconds apart; the timer is 0 right after a tick.
        m_regenTimer += dt;
        if (m_regenTimer < 2f)
        {
            return;
        }
        m_regenTimer = 0f;
        if (m_timeSinceHurt > 10f && m_character.GetHealth() < m_character.GetMaxHealth())
        {
            m_character.Heal(m_character.GetMaxHealth() * 0.02f, false);
        }
    }

    public static bool IsEnemy(Character a, Character b)
    {
        return a != b && a.m_faction != b.m_faction && !(a.IsTamed() && b.IsTamed());
    }

    public Character FindEnemy()
    {
        foreach (Character character in Character.GetAllCharacters())
        {
            if (IsEnemy(m_character, character) && !character.IsDead() && CanSenseTarget(character, false))
            {
                return character;
            }
        }
        return null;
    }

    public bool CanSenseTarget(Character target, bool passiveAggresive)
    {
        if (Vector3.Distance(target.transform.position, transform.position) > m_viewRange)
        {
            return false;
        }
        return passiveAggresive || CanSeeTarget(target);
    }

    /// <summary>
    /// Checks distance only in this stub, with no line-of-sight raycast, unlike the game.
    /// </summary>
    public bool CanSeeTarget(Character target)
    {
        return Vector3.Distance(target.GetCenterPoint(), transform.position) <= m_viewRange && InStealthRange(target);
    }

    public static bool CanSeeTarget(Transform me, Vector3 eyePoint, float viewRange, float viewAngle, bool alerted, bool mistVision, Character target)
    {
        Vector3 direction = target.GetCenterPoint() - eyePoint;
        return direction.magnitude <= viewRange && (alerted || Vector3.Angle(direction, me.forward) <= viewAngle * 0.5f);
    }

    public bool CanSeeTarget(StaticTarget target)
    {
        if (target == null)
        {
            return false;
        }
        Vector3 direction = target.transform.position - transform.position;
        return direction.magnitude <= m_viewRange && Raycast(transform.position, direction, m_viewRange, 0.1f) >= direction.magnitude;
    }

    /// <summary>
    /// Only tests that m_viewRange is positive in this stub; the target's stealth is ignored,
    /// unlike the game.
    /// </summary>
    public bool InStealthRange(Character target)
    {
        return m_viewRange > 0f;
    }

    public StaticTarget FindClosestStaticPriorityTarget()
    {
        StaticTarget closest = null;
        float closestDistance = m_viewRange;
        foreach (StaticTarget target in Object.FindObjectsByType<StaticTarget>(FindObjectsSortMode.None))
        {
            float distance = Vector3.Distance(target.transform.position, transform.position);
            if (distance <= m_viewRange && distance <= closestDistance && CanSeeTarget(target))
            {
                closest = target;
                closestDistance = distance;
            }
        }
        return closest;
    }

    public bool IsAlerted()
    {
        return m_alerted;
    }

    public virtual void SetAlerted(bool alert)
    {
        m_alerted = alert;
    }

    public void SetTargetInfo(ZDOID targetID)
    {
    }

    public void SetPatrolPoint()
    {
        SetPatrolPoint(m_spawnPoint);
    }

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void ResetPatrolPoint()
    {
        m_patrol = false;
    }

    public bool GetPatrolPoint(out Vector3 point)
    {
        point = m_patrolPoint;
        return m_patrol;
    }

    public void ResetRandomMovement()
    {
    }

    public bool IsValidRandomMovePoint(Vector3 point)
    {
        return true;
    }

    public bool IsTakingOff()
    {
        return false;
    }

    // Whether a sphere of the given radius can travel the distance along dir from the body's centre without meeting a solid.
    public bool CanMove(Vector3 dir, float checkRadius, float distance)
    {
        int solids = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        return !Physics.SphereCast(m_character.GetCenterPoint(), checkRadius, dir, out _, distance, solids);
    }

    // A search is asked again only a second after the last one, or five seconds after it while the
    // target has moved less than a metre; between those the last result stands.
    public bool FindPath(Vector3 target)
    {
        float elapsed = Time.time - m_lastFindPathTime;
        if (elapsed < 1f || elapsed < 5f && Vector3.Distance(target, m_lastFindPathTarget) < 1f)
        {
            return m_lastFindPathResult;
        }
        m_lastFindPathTarget = target;
        m_lastFindPathTime = Time.time;
        // With no navigation in the scene the creature heads straight for the target.
        m_lastFindPathResult = !Pathfinding.instance || Pathfinding.instance.GetPath(transform.position, target, m_path, m_pathAgentType);
        return m_lastFindPathResult;
    }

    // Whether a complete path leads to the target; with no navigation in the scene every target is reached.
    public bool HavePath(Vector3 target)
    {
        return !Pathfinding.instance || Pathfinding.instance.HavePath(transform.position, target, m_pathAgentType);
    }

    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        if (Utils.DistanceXZ(point, transform.position) < Mathf.Max(dist, 0.5f))
        {
            StopMoving();
            return true;
        }
        // No path to the point: the move is given up, and reported as done.
        if (!FindPath(point))
        {
            StopMoving();
            return true;
        }
        while (m_path.Count > 0 && Utils.DistanceXZ(m_path[0], transform.position) < 0.5f)
        {
            m_path.RemoveAt(0);
        }
        Vector3 waypoint = m_path.Count > 0 ? m_path[0] : point;
        MoveTowards(waypoint - transform.position, run);
        return false;
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.m_moveDir = dir;
        m_character.m_running = run;
    }

    // Runs to a point away from the danger.
    public bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from;
        away.y = 0f;
        return MoveTo(dt, transform.position + away.normalized * 25f, 0f, true);
    }

    /// <summary>
    /// Empty in this stub, so the creature does not move toward the object, unlike the game.
    /// </summary>
    public void Follow(GameObject go, float dt)
    {
    }

    public bool IsSleeping()
    {
        return m_sleeping;
    }

    public void SetHuntPlayer(bool hunt)
    {
        m_huntPlayer = hunt;
    }

    public bool HuntPlayer()
    {
        return m_huntPlayer;
    }

    public void StopMoving()
    {
        m_character.m_moveDir = default;
    }

    /// <summary>
    /// Casts nothing in this stub and always returns the full distance, so every static target
    /// within view range counts as visible.
    /// </summary>
    public float Raycast(Vector3 p, Vector3 dir, float distance, float radius)
    {
        return distance;
    }

    public virtual Character GetTargetCreature()
    {
        return null;
    }

    public float GetTimeSinceSpawned()
    {
        return m_timeSinceSpawned;
    }
}
