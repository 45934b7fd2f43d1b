// Stand-in for the game (assembly_valheim): a list of effect prefabs.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Create ignores its scale and variant arguments, which the game applies to the spawned effects.
/// </summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID creator = default)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab)
            {
                GameObject instance = Object.Instantiate(effect.m_prefab, basePos, baseRot);
                if (baseParent)
                {
                    instance.transform.SetParent(baseParent, true);
                }
                created.Add(instance);
            }
        }
        return created.ToArray();
    }
}
