// Stand-in for the game (assembly_valheim): an object that a location keeps or drops at random.
using System.Collections.Generic;
using UnityEngine;

public class RandomSpawn : MonoBehaviour
{
    public float m_chanceToSpawn = 50f;
    private ZNetView m_nview;
    private List<ZNetView> m_childNetViews;

    public void Prepare()
    {
        m_nview = GetComponent<ZNetView>();
        m_childNetViews = new List<ZNetView>(Utils.GetEnabledComponentsInChildren<ZNetView>(gameObject));
    }

    public void Randomize(Vector3 pos, Location loc, DungeonGenerator dg) => gameObject.SetActive(Random.Range(0f, 100f) <= m_chanceToSpawn);

    public void Reset() => gameObject.SetActive(true);
}
