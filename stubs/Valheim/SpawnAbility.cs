// Stand-in for the game (assembly_valheim): an ability that spawns objects.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpawnAbility : MonoBehaviour
{
    public enum TargetType
    {
        RandomPathfindablePosition = 4
    }

    public class LevelUpSettings
    {
        public Skills.SkillType m_skill;
        public int m_skillLevel;
        public int m_setLevel;
        public int m_maxSpawns;
    }

    public TargetType m_targetType;
    public Pathfinding.AgentType m_targetWhenPathfindingType;
    public GameObject[] m_spawnPrefab = new GameObject[0];
    public Character m_owner;
    public ItemDrop.ItemData m_weapon;
    public int m_minToSpawn = 1;
    public int m_maxToSpawn = 1;
    public int m_maxSpawned = 3;
    public float m_spawnRadius = 3f;
    public float m_spawnGroundOffset;
    public bool m_spawnAtTarget = true;
    public bool m_commandOnSpawn;
    public bool m_setMaxInstancesFromWeaponLevel;
    public Skills.SkillType m_copySkill;
    public float m_copySkillToRandomFactor;
    public GameObject m_aoePrefab;
    public List<LevelUpSettings> m_levelUpSettings = new List<LevelUpSettings>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_weapon = item;
        StartCoroutine(Spawn());
    }

    public IEnumerator Spawn()
    {
        if (!FindTarget(out Vector3 point) || m_spawnPrefab.Length == 0)
        {
            yield break;
        }
        int count = Random.Range(m_minToSpawn, m_maxToSpawn + 1);
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = m_spawnPrefab[Random.Range(0, m_spawnPrefab.Length)];
            Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
            Vector3 position = point + new Vector3(offset.x, 0f, offset.y);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out float ground, 1000))
            {
                position.y = ground;
            }
            position.y += m_spawnGroundOffset;
            GameObject spawned = Object.Instantiate(prefab, position, Quaternion.identity);
            Aoe aoe = spawned.GetComponent<Aoe>();
            if (aoe != null)
            {
                SetupAoe(m_owner, Vector3.zero, aoe);
            }
            yield return null;
        }
    }

    public bool FindTarget(out Vector3 point)
    {
        point = default;
        return m_owner != null;
    }

    public void SetupAoe(Character owner, Vector3 velocity, Aoe aoe)
    {
        aoe.Setup(owner, velocity, 0f, null, m_weapon, null);
    }
}
