// Stand-in for the game (assembly_valheim): a creature's drops on death.
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier = true;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;
    public bool m_dropsEnabled = true;
    public bool m_cheated;

    public void Start()
    {
        m_character = GetComponent<Character>();
    }

    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        DropItems(GenerateDropList(), m_character.GetCenterPoint(), 0.5f);
    }

    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> drops = new List<KeyValuePair<GameObject, int>>();
        int levelMultiplier = m_character != null ? Mathf.Max(1, (int)Mathf.Pow(2f, m_character.GetLevel() - 1)) : 1;
        foreach (Drop drop in m_drops)
        {
            float chance = drop.m_chance;
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            // Each star multiplies the amount, or with pseudo drops off only the chance.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPseudoDrops))
            {
                if (drop.m_levelMultiplier)
                {
                    chance *= levelMultiplier;
                }
            }
            else if (drop.m_levelMultiplier)
            {
                amount *= levelMultiplier;
            }
            if (drop.m_prefab == null || Random.value > chance)
            {
                continue;
            }
            if (drop.m_onePerPlayer && ZNet.instance != null)
            {
                amount = ZNet.instance.GetPlayerList().Count;
            }
            if (amount > 0)
            {
                drops.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return drops;
    }

    // Each drop lands near the center, in stacks no larger than its item allows.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            int left = drop.Value;
            while (left > 0)
            {
                Vector3 offset = new Vector3(Random.Range(-dropArea, dropArea), 0f, Random.Range(-dropArea, dropArea));
                GameObject spawned = Instantiate(drop.Key, centerPos + offset, Quaternion.identity);
                ItemDrop item = spawned.GetComponent<ItemDrop>();
                int stack = item != null ? Mathf.Min(left, Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize)) : 1;
                if (item != null) item.m_itemData.m_stack = stack;
                left -= stack;
            }
        }
    }
}
