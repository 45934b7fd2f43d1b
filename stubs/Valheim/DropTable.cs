// Stand-in for the game (assembly_valheim): a list of items an object drops when destroyed.
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
    }

    public List<DropData> m_drops = new List<DropData>();

    // Each listed item, as many times as its stack rolls.
    public List<GameObject> GetDropList()
    {
        List<GameObject> drops = new List<GameObject>();
        foreach (DropData drop in m_drops)
        {
            int stack = Random.Range(drop.m_stackMin, drop.m_stackMax + 1);
            for (int i = 0; i < stack && drop.m_item; i++)
            {
                drops.Add(drop.m_item);
            }
        }
        return drops;
    }
}
