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
            // No more than m_maxSpawned of one prefab live at once, whoever raised them.
            if (m_maxSpawned > 0 && Character.GetAllCharacters().FindAll(character => Utils.GetPrefabName(character.gameObject) == prefab.name).Count >= m_maxSpawned)
            {
                yield break;
            }
            Vector2 offset = Random.insideUnitCircle * m_spawnRadius;
            Vector3 position = point + new Vector3(offset.x, 0f, offset.y);
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(position, out float ground, 1000))
            {
                position.y = ground;
            }
            position.y += m_spawnGroundOffset;
            GameObject spawned = Object.Instantiate(prefab, position, Quaternion.identity);
            // The caster's limit of these summons: the last level-up step its skill reaches gives it, or the weapon's level.
            LevelUpSettings reached = m_levelUpSettings.FindLast(setting => m_owner.GetSkillLevel(setting.m_skill) >= setting.m_skillLevel);
            int maxInstances = reached == null ? 0 : m_setMaxInstancesFromWeaponLevel && m_weapon != null ? m_weapon.m_quality : reached.m_maxSpawns;
            ZNetView view = spawned.GetComponent<ZNetView>();
            if (maxInstances > 0 && view != null && view.IsValid())
            {
                view.GetZDO().Set(ZDOVars.s_maxInstances, maxInstances);
                Tameable tame = spawned.GetComponent<Tameable>();
                if (tame != null)
                {
                    tame.UnsummonMaxInstances(maxInstances);
                }
            }
            SetupAoe(spawned.GetComponent<Character>(), position);
            yield return null;
        }
    }

    public bool FindTarget(out Vector3 point)
    {
        // This stub gives the ability's own position whenever there is an owner and ignores
        // m_targetType, m_spawnAtTarget and m_targetWhenPathfindingType; the game picks the point
        // by target type.
        point = transform.position;
        return m_owner != null;
    }

    // The area that comes with each spawned object, set up as that object's.
    public void SetupAoe(Character owner, Vector3 spawnPoint)
    {
        if (m_aoePrefab == null)
        {
            return;
        }
        Aoe aoe = Object.Instantiate(m_aoePrefab, spawnPoint, Quaternion.identity).GetComponent<Aoe>();
        if (aoe != null)
        {
            aoe.Setup(owner, Vector3.zero, -1f, null, null, null);
        }
    }
}
