// Stand-in for the game (assembly_valheim): spawns an object when damaged.
using UnityEngine;

public class SpawnOnDamaged : MonoBehaviour
{
    public GameObject m_spawnOnDamage;

    public void Start()
    {
    }

    public void OnDamaged()
    {
    }
}
