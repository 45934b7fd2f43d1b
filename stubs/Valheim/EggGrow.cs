// Stand-in for the game (assembly_valheim): an egg that grows.
using UnityEngine;

public class EggGrow : MonoBehaviour
{
    public GameObject m_grownPrefab;
    public bool m_tamed;
    public float m_growTime = 60f;

    public void Start()
    {
        InvokeRepeating("GrowUpdate", 1f, 1f);
    }

    public void GrowUpdate()
    {
    }
}
