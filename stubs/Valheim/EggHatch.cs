// Stand-in for the game (assembly_valheim): an egg that hatches.
using UnityEngine;

public class EggHatch : MonoBehaviour
{
    public GameObject m_spawnPrefab;

    public void Start()
    {
        InvokeRepeating("CheckSpawn", 1f, 1f);
    }

    public void CheckSpawn()
    {
    }

    public void Hatch()
    {
    }
}
