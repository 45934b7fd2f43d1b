// Stand-in for the game (assembly_valheim): a dead character's ragdoll.
using UnityEngine;

public class Ragdoll : MonoBehaviour
{
    public bool m_dropItems = true;
    public GameObject m_lootSpawnJoint;

    public void DestroyNow()
    {
        SpawnLoot(GetAverageBodyPosition());
    }

    public void SpawnLoot(Vector3 center)
    {
    }

    public Vector3 GetAverageBodyPosition()
    {
        return transform.position;
    }
}
